using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Hardware.Info;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Aldavo.Labs.Beehive.ApiaryEntities;
using Aldavo.Labs.Beehive.ApiaryEntities.Entities;
using Aldavo.Labs.Beehive.GroundControl.Hub.Messages;
using Aldavo.Labs.Beehive.QueenBee.Abstractions;
using Aldavo.Labs.Beehive.QueenBee.Helpers;
using Aldavo.Labs.Beehive.QueenBee.Interfaces;
using Aldavo.Labs.Beehive.QueenBee.Logger;
using Aldavo.Labs.Beehive.QueenBee.Models;
using Aldavo.Labs.Beehive.QueenBee.Notifier.MicrosoftTeams;
using Serilog;
using BeehiveInstanceHostIdentityMessage = Aldavo.Labs.Beehive.GroundControl.Hub.Messages.BeehiveInstanceHostIdentityMessage;
using BeehiveInstanceMetricsMessage = Aldavo.Labs.Beehive.GroundControl.Hub.Messages.BeehiveInstanceMetricsMessage;
// ReSharper disable InconsistentNaming

namespace Aldavo.Labs.Beehive.QueenBee.Services;

/// <summary>
/// This class implements the connection between the current instance and the Ground Control
/// We leverage on SignalR WebSocket protocol to Achieve this goal
/// </summary>
public sealed class GroundControlConnector : AsyncInitializingService, IAsyncDisposable
{
    /// <summary>
    /// Number of consecutive failed connection attempts between two "impossible connection" cards.
    /// </summary>
    private const int DefaultUnsuccessfulConnectionCountLimit = 50;
    /// <summary>
    /// Running-task count at or above which this instance asks to reassign or postpone a new task.
    /// </summary>
    private const int DefaultOverWorkloadLimit                = 3;
    private       int _unsuccessfulConnectionCountLimit;
    // Injectable Services
    private readonly IServiceProvider _serviceProvider;
    private readonly BeehiveLoggerProvider _loggerProvider;
    private readonly IBeehiveCurrentRun _beehiveCurrentRun;
    private readonly IBeehiveIdentity _beehiveIdentity;
    private          ILogger           _logger;
    
    // Current Connection details management
    private readonly HubConnection _hubConnection;
    private bool                   _notifiedConnectionLost;
    private readonly Process       _currentProcess;

    /// <summary>
    /// Default Class constructor
    /// </summary>
    public GroundControlConnector(IServiceProvider serviceProvider)
    {
        _serviceProvider   = serviceProvider;
        _loggerProvider    = serviceProvider.GetRequiredService<BeehiveLoggerProvider>();
        _beehiveCurrentRun = serviceProvider.GetRequiredService<IBeehiveCurrentRun>();
        _beehiveIdentity   = serviceProvider.GetRequiredService<IBeehiveIdentity>();
        // This logger is used before any connection exists and is swapped after a successful
        // connect.
        _logger            = _loggerProvider.CreateLogger(Assembly.GetEntryAssembly()?.GetType() ?? typeof(GroundControlConnector), nameof(GroundControlConnector), this);
        _currentProcess    = Process.GetCurrentProcess();

        // Build Connection to HUB
        _hubConnection = new HubConnectionBuilder()
                        .WithUrl($"{Constants.BeehiveConnectorGroundControl}{Constants.GroundControlHubEntryPoint}?{GroundControlHubQueryNames.Assembly}={_beehiveIdentity.Assembly}")
                        .AddJsonProtocol(options => options.PayloadSerializerOptions.PropertyNamingPolicy = null)
                        .WithAutomaticReconnect()
                        .Build();
        
        // Register Connection Events & Messages
        _hubConnection.Closed                    += OnConnectionLostAsync;
        // After an automatic reconnect, the host identity is sent again so the hub has it for the
        // new connection.
        _hubConnection.Reconnected               += OnReconnectedAsync;
        // Registered before StartAsync, so no assignment sent right after connecting is missed.
        _hubConnection.On<RunEnqueuedAssignmentMessage>(Constants.GroundControlHubActions.RunEnqueuedAssignment, OnRunEnqueuedAssignmentMessageHandler);
    }
    
    /// <summary>
    /// Is Current Instance Connected to Ground Control HUB?
    /// </summary>
    [MemberNotNullWhen(true, nameof(ConnectionId))]
    public bool IsConnected => _hubConnection.State == HubConnectionState.Connected;
    
    /// <summary>
    /// Current Connection Id Assigned to Current Instance
    /// </summary>
    public string? ConnectionId => _hubConnection.ConnectionId;

    /// <summary>
    /// This is the best moment to connect to GroundControl
    /// </summary>
    protected override async Task InitializeAsync()
    {
        // Start current connection only is current instance is running as Service
        if (_beehiveCurrentRun.IsService)
            await ConnectAsync();
    }

    /// <summary>
    /// Connect to Ground Control HUB
    /// </summary>
    public async Task ConnectAsync()
    {
        // Prevents calling StartAsync on a connection that is already up, including from the retry
        // loops.
        if (IsConnected)
            return;
        try
        {
            // Start Connection
            _logger.Debug($"Starting connection to GroundControl at {Constants.BeehiveConnectorGroundControl}");
            await _hubConnection.StartAsync();
            if (_hubConnection.State == HubConnectionState.Connected)
            {
                // Reload Logger
                _logger = _loggerProvider.CreateLogger<GroundControlConnector>();
                _logger.Information($"Successfully Connected to GroundControl");
            
                // Then register current instance
                await SendBeehiveInstancesArchitectureAsync();
            }
        }
        catch (Exception e)
        {
            // ConnectAsync and OnUnsuccessfulConnection call each other, so a failed start keeps
            // retrying until the connection is up. Each attempt waits 5 to 9 seconds first.
            await OnUnsuccessfulConnection(e);
        }
    }

    /// <summary>
    /// This method is called when the connection with the GroundControl HUB is lost (graceful or not)
    /// </summary>
    private async Task OnConnectionLostAsync(Exception? exception)
    {
        // Send Connection is lost only once
        if (!_notifiedConnectionLost)
        {
            await SendCardAsync(() => MicrosoftTeamsConnector.SendConnectionToHubLostCardAsync(_beehiveIdentity.Assembly, exception));
            // Nothing in this class sets the flag back to false, so the lost-connection card is
            // sent at most once per instance lifetime.
            _notifiedConnectionLost = true;
        }
        _logger.Error(exception, "Connection to SignalR Hub has been lost");
        // Then retry
        await Task.Delay(new Random().Next(5, 10) * 1000);
        // Closed fires when automatic reconnect gives up or the connection stops. A fresh
        // StartAsync is then needed, and its failures enter the counted retry loop.
        await ConnectAsync();
    }

    /// <summary>
    /// This method is called when the connection with the GroundControl HUB returns alive
    /// </summary>
    private Task OnReconnectedAsync(string? connectionId)
        => SendBeehiveInstancesArchitectureAsync();
    
    /// <summary>
    /// This method is called whenever it fails to connect to GroundControl endpoint (initial step)
    /// </summary>
    /// <param name="exception">Encountered Exception</param>
    private async Task OnUnsuccessfulConnection(Exception? exception)
    {
        // A retry chain can overlap a connection started elsewhere. This stops it once connected.
        if (IsConnected)
            return;
        // If has reached the unsuccessful connection limit, notify it and reset the counter
        if (_unsuccessfulConnectionCountLimit <= 0)
        {
            await SendCardAsync(() => MicrosoftTeamsConnector.SendImpossibleHubConnectionCardAsync(_beehiveIdentity.Assembly, exception));
            _logger.Error(exception, "Impossible to establish a valid connection to requested SignalR Hub");
            _unsuccessfulConnectionCountLimit = DefaultUnsuccessfulConnectionCountLimit;
        }
        // The counter starts at 0, so the very first failure sends a card and resets it to 50.
        // After that, a card goes out once every 50 consecutive failures.
        _unsuccessfulConnectionCountLimit--;
        // Random.Next upper bound is exclusive, so the delay is 5000 to 9000 ms. The spread keeps
        // many instances from retrying at the same moment.
        await Task.Delay(new Random().Next(5, 10) * 1000);
        await ConnectAsync();
    }
    
    /// <summary>
    /// Send to Hub Current Instance Architecture.
    /// These details will never change so, we will send them once and forget it.
    /// </summary>
    public async Task SendBeehiveInstancesArchitectureAsync()
    {
        if (!IsConnected)
            return;
        // Refresh Hardware Info
        var hardwareInfo = _serviceProvider.GetRequiredService<IHardwareInfo>();
        // Only memory status is refreshed, because only TotalPhysical is read from hardwareInfo.
        hardwareInfo.RefreshMemoryStatus();
        
        // Map the Message and Send to Hub
        var message = new BeehiveInstanceHostIdentityMessage()
        {
            HostingMachineName           = _beehiveIdentity.ApiaryName,
            HostingOs                    = _beehiveIdentity.ApiaryOs,
            HostingOsArchitecture        = _beehiveIdentity.ApiaryArchitecture,
            HostingMachineNetFramework   = _beehiveIdentity.NetFramework,
            HostingMachineTotalPhysicalMemory  = (long)hardwareInfo.MemoryStatus.TotalPhysical,
            AvailableTasks               = DiscoveryHelper.AllBeeTaskTypes().Select(t => t.FullName ?? string.Empty)
        };
        await _hubConnection.SendAsync(Constants.GroundControlHubActions.BeehiveInstanceHosting, message);
    }

    /// <summary>
    /// Send current Beehive instance Heartbeat
    /// </summary>
    public async Task SendHeartBeatAsync()
    {
        if (!IsConnected)
            return;
        await _hubConnection.SendAsync(Constants.GroundControlHubActions.BeehiveInstanceHeartBeat);
    }
    
    /// <summary>
    /// Send current instance metrics
    /// </summary>
    public async Task SendMetricsAsync()
    {
        var hardwareInfo = _serviceProvider.GetRequiredService<IHardwareInfo>();
        // AvailablePhysical and the process' WorkingSet64 must be refreshed on every call, since they change between samples.
        hardwareInfo.RefreshMemoryStatus();
        _currentProcess.Refresh();
        
        var messageToSend = new BeehiveInstanceMetricsMessage()
        {
            TimeStamp           = DateTime.UtcNow,
            FreePhysicalMemory  = (long) hardwareInfo.MemoryStatus.AvailablePhysical,
            PhysicalMemoryUsage = _currentProcess.WorkingSet64,
            CpuUsage            = await GetCurrentProcessUsage()
        };
        if (IsConnected)
            await _hubConnection.SendAsync(Constants.GroundControlHubActions.BeehiveInstanceMetrics, messageToSend);
    }

    /// <summary>
    /// This method is called whenever Ground control sends a message that requests to run a BeeTask
    /// </summary>
    private async Task OnRunEnqueuedAssignmentMessageHandler(RunEnqueuedAssignmentMessage assignmentMessage)
    {
        // Retrieve the EnqueuedInstructions by Id defined in the assigned run message
        await using var innerScope = _serviceProvider.CreateAsyncScope();
        var context = innerScope.ServiceProvider.GetRequiredService<ApiaryContext>();
        var instruction = await context.EnqueuedInstructions
                                       .Include(i => i.Instructions)
                                       .FirstOrDefaultAsync(i => i.Id == assignmentMessage.QueuedElementId);
        // Rejects both a missing row and a row whose Instructions did not load. The pattern also
        // lets the compiler treat Instructions as non-null below.
        if (instruction is not { Instructions: not null })
        {
            _logger.Fatal($"Received invalid EnqueuedInstructions Id {assignmentMessage.QueuedElementId}");
            return;
        }

        // Retrieve the WorkerBee Type by name
        var workerBeeType = DiscoveryHelper.WorkerBeeTypeByTaskName(instruction.Instructions.Source, _logger);
        if (workerBeeType is null)
        {
            _logger.Fatal($"WorkerBee Type for {instruction.Instructions.Source} could not be found, have you checked the attribute [TaskFor(typeof(WorkerBee))] exists?");
            return;
        }
        // Ask for instance and check if instance is IWorkerBee
        var requestedInstance = _serviceProvider.GetService(workerBeeType);
        // Resolved from the root provider rather than innerScope. The worker instance is then not
        // disposed when this handler's scope ends.
        if (requestedInstance is null)
        {
            _logger.Fatal($"{workerBeeType.FullName} could not be found in current ServiceProvider Scope");
            return;
        }
        if (requestedInstance is not IWorkerBee workerBeeInstance)
        {
            _logger.Fatal($"Requested WorkerBee {requestedInstance.GetType().FullName} is not an instance of {nameof(IWorkerBee)} type");
            return;
        }

        // Check now if reassignment or postpone could be performed
        if (await HasRequestReassignmentAsync(assignmentMessage, workerBeeInstance.GetRunningTasksCount()))
            return;
        // Then prepare to run the task Plan 
        var plan = new BeeTaskPlan(instruction.Instructions, instruction);
        // Acceptance is sent only once the plan runs. If TryToExecutePlan returns false, no
        // message reaches the hub.
        if (!workerBeeInstance.TryToExecutePlan(plan))
            return;
        _logger.Information($"{workerBeeType.Name} is executing the requested Plan {plan}");
        await _hubConnection.SendAsync(Constants.GroundControlHubActions.AssignmentAccepted,
                                       new AssignmentAcceptedMessage { QueuedElementId = assignmentMessage.QueuedElementId });
    }

    /// <summary>
    /// Execute the given Action and notify if something bad happened.
    /// This method guarantee that no exception should be thrown back
    /// </summary>
    private async Task SendCardAsync(Func<Task> action)
    {
        // Teams failures are only logged, so notification errors never break the reconnect flow.
        try { await action.Invoke(); }
        catch (Exception e) { _logger.Error(e, "Error while sending Microsoft Teams card"); }
    }
    
    /// <summary>
    /// Calculate Current CPU Usage percentage of current process
    /// </summary>
    /// <param name="delayMonitor">Delay value to calculate percentage</param>
    private async Task<double> GetCurrentProcessUsage(int delayMonitor = 500)
    {
        var startTime = DateTime.UtcNow;
        var startCpuUsage = _currentProcess.TotalProcessorTime;
        await Task.Delay(delayMonitor);

        var endTime = DateTime.UtcNow;
        var endCpuUsage = _currentProcess.TotalProcessorTime;

        var cpuUsedMs = (endCpuUsage - startCpuUsage).TotalMilliseconds;
        var totalMsPassed = (endTime - startTime).TotalMilliseconds;
        // Share of total machine capacity over the sampled window. For example, 250 ms of CPU time
        // over a 500 ms window on 4 cores gives 250 / (4 * 500) * 100 = 12.5%. A single busy
        // thread can therefore never report more than 100 / ProcessorCount percent.
        return cpuUsedMs / (Environment.ProcessorCount * totalMsPassed) * 100;
    }
    

    /// <summary>
    /// Check if it has requested to reassign the received execution or to postpone it later
    /// </summary>
    /// <param name="assignmentMessage">The received message</param>
    /// <param name="currentWorkload">Current workload on current instance</param>
    /// <returns><b>true</b> when assignment has been requested, otherwise <b>false</b></returns>
    private async Task<bool> HasRequestReassignmentAsync(RunEnqueuedAssignmentMessage? assignmentMessage, int currentWorkload)
    {
        // If EnqueuedInstruction doesn't allow both reassignment and postpone, return immediately
        if (assignmentMessage is { CouldBePostponed: false, CouldBeReassigned: false })
            return false;
        // Verify if CPU is after the Threshold
        var currentCpuUsage = await GetCurrentProcessUsage(1_000);
        // Both CPU and workload must be under their limits to run locally. For example, three
        // running tasks trigger a request even at 0% CPU.
        if (currentCpuUsage < _beehiveCurrentRun.CpuPercentageThresholdToRequestReassign && currentWorkload < DefaultOverWorkloadLimit)
            return false;
        
        _logger.Warning((currentWorkload >= DefaultOverWorkloadLimit ? "Workload " : "CPU Usage") + " is over the Threshold. Request reassignment or postpone...");
        // A refused reassignment falls through to the postpone attempt instead of returning.
        if (assignmentMessage.CouldBeReassigned)
        {
            // Ask for reassignment
            var reassignResult = await _hubConnection.InvokeAsync<bool>(Constants.GroundControlHubActions.RequestAssignmentReassign,
                                                                        new RequestAssignmentReassignMessage { QueuedElementId = assignmentMessage.QueuedElementId });
            if (reassignResult)
            {
                _logger.Information($"Successfully reassigned execution for EnqueuedInstruction {assignmentMessage.QueuedElementId}");
                return true;
            }
        }

        // If execution cannot be postponed, return
        if (!assignmentMessage.CouldBePostponed)
            return false;
        // Then ask for a postpone schedule
        var postponeResult = await _hubConnection.InvokeAsync<bool>(Constants.GroundControlHubActions.RequestAssignmentPostpone,
                                                                    new RequestAssignmentPostponeMessage { QueuedElementId = assignmentMessage.QueuedElementId });
        if (postponeResult)
            _logger.Information($"Successfully postponed execution for EnqueuedInstruction {assignmentMessage.QueuedElementId}");
        // A false result means the hub refused the postpone, and the caller then runs the task.
        return postponeResult;
    }

    /// <inheritdoc />
    public ValueTask DisposeAsync()
    {
        // The process handle is released before the hub connection is disposed. Both are owned by
        // this instance. Stopping the connection raises Closed, which must not reconnect it.
        _hubConnection.Closed -= OnConnectionLostAsync;
        _currentProcess.Dispose();
        return _hubConnection.DisposeAsync();
    }
}
