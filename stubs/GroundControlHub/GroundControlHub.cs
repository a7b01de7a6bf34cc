// Stand-in for the GroundControl server (see Program.cs): the hub the beehive instances connect to.
using Aldavo.Labs.Beehive.ApiaryEntities;
using Aldavo.Labs.Beehive.ApiaryEntities.Entities;
using Aldavo.Labs.Beehive.ApiaryEntities.Enums;
using Aldavo.Labs.Beehive.GroundControl.Hub.Messages;
using Aldavo.Labs.Beehive.QueenBee.Core;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;

namespace Aldavo.Labs.Beehive.GroundControl.Hub;

public class GroundControlHub : Microsoft.AspNetCore.SignalR.Hub
{
    private readonly ApiaryContext _context;
    private readonly QueueDispatcher _dispatcher;
    private readonly ILogger<GroundControlHub> _logger;

    public GroundControlHub(ApiaryContext context, QueueDispatcher dispatcher, ILogger<GroundControlHub> logger)
    {
        _context = context;
        _dispatcher = dispatcher;
        _logger = logger;
    }

    public override async Task OnConnectedAsync()
    {
        var assembly = Context.GetHttpContext()?.Request.Query[GroundControlHubQueryNames.Assembly].ToString();
        if (!string.IsNullOrEmpty(assembly))
            await _context.Database.ExecuteSqlInterpolatedAsync($"INSERT OR IGNORE INTO Beehives (Assembly) VALUES ({assembly})");
        _context.BeehiveInstances.Add(new BeehiveInstance { ConnectionId = Context.ConnectionId, State = BeehiveInstanceState.Connected, LastHeartBeat = DateTime.UtcNow });
        await _context.SaveChangesAsync();
        _logger.LogInformation("Instance {ConnectionId} of {Assembly} connected", Context.ConnectionId, assembly);
    }

    public override async Task OnDisconnectedAsync(Exception? exception)
    {
        var instance = await _context.BeehiveInstances.Include(i => i.Assignments).FirstOrDefaultAsync(i => i.ConnectionId == Context.ConnectionId);
        if (instance is null) return;
        instance.State = BeehiveInstanceState.Disconnected;
        // Assignments that were never accepted go back to the queue
        _context.EnqueuedInstructionsAssignments.RemoveRange(instance.Assignments.Where(a => a.State == AssignmentState.Outgoing));
        await _context.SaveChangesAsync();
        _logger.LogInformation("Instance {ConnectionId} disconnected", Context.ConnectionId);
    }

    public async Task BeehiveInstanceHosting(BeehiveInstanceHostIdentityMessage message)
    {
        _context.BeehiveInstanceTasks.RemoveRange(_context.BeehiveInstanceTasks.Where(t => t.ConnectionId == Context.ConnectionId));
        _context.BeehiveInstanceTasks.AddRange(message.AvailableTasks.Distinct().Select(source => new BeehiveInstanceTask { ConnectionId = Context.ConnectionId, Source = source }));
        await _context.SaveChangesAsync();
        _logger.LogInformation("Instance {ConnectionId} runs on {Machine} ({Os} {Architecture}, {Framework}, {Memory} bytes) with tasks {Tasks}",
            Context.ConnectionId, message.HostingMachineName, message.HostingOs, message.HostingOsArchitecture,
            message.HostingMachineNetFramework, message.HostingMachineTotalPhysicalMemory, string.Join(", ", message.AvailableTasks));
    }

    public async Task BeehiveInstanceHeartBeat()
    {
        await _context.BeehiveInstances.Where(i => i.ConnectionId == Context.ConnectionId)
                      .ExecuteUpdateAsync(setters => setters.SetProperty(i => i.LastHeartBeat, DateTime.UtcNow));
    }

    public async Task BeehiveInstanceMetrics(BeehiveInstanceMetricsMessage message)
    {
        _context.BeehiveInstanceMetrics.Add(new BeehiveInstanceMetric
        {
            ConnectionId = Context.ConnectionId,
            TimeStamp = message.TimeStamp,
            FreePhysicalMemory = message.FreePhysicalMemory,
            PhysicalMemoryUsage = message.PhysicalMemoryUsage,
            CpuUsage = message.CpuUsage
        });
        await _context.SaveChangesAsync();
    }

    public async Task AssignmentAccepted(AssignmentAcceptedMessage message)
    {
        await _context.EnqueuedInstructionsAssignments
                      .Where(a => a.QueuedElementId == message.QueuedElementId && a.ConnectionId == Context.ConnectionId)
                      .ExecuteUpdateAsync(setters => setters.SetProperty(a => a.State, AssignmentState.Accepted));
        _logger.LogInformation("Instance {ConnectionId} accepted {QueuedElementId}", Context.ConnectionId, message.QueuedElementId);
    }

    public async Task<bool> RequestAssignmentReassign(RequestAssignmentReassignMessage message)
    {
        var element = await LoadAsync(message.QueuedElementId);
        var other = element is null ? null : await QueueDispatcher.FindInstanceAsync(_context, element.Instructions.Source, Context.ConnectionId);
        _logger.LogInformation("Instance {ConnectionId} asks to reassign {QueuedElementId}: {Answer}", Context.ConnectionId, message.QueuedElementId, other ?? "refused");
        if (element is null || other is null) return false;

        _context.EnqueuedInstructionsAssignments.RemoveRange(element.Assignments);
        await _dispatcher.AssignAsync(_context, element, other);
        return true;
    }

    public async Task<bool> RequestAssignmentPostpone(RequestAssignmentPostponeMessage message)
    {
        var element = await LoadAsync(message.QueuedElementId);
        var postponed = element is not null && QueueDispatcher.CouldBePostponed(element);
        _logger.LogInformation("Instance {ConnectionId} asks to postpone {QueuedElementId}: {Answer}", Context.ConnectionId, message.QueuedElementId, postponed);
        if (!postponed) return false;

        element!.PostponedCount += 1;
        element.RequestedExecutionDate += BeehiveEnvironment.DefaultPostponeTime;
        _context.EnqueuedInstructionsAssignments.RemoveRange(element.Assignments);
        await _context.SaveChangesAsync();
        return true;
    }

    private Task<EnqueuedInstructions?> LoadAsync(Guid queuedElementId)
        => _context.EnqueuedInstructions.Include(q => q.Instructions).Include(q => q.Assignments).FirstOrDefaultAsync(q => q.Id == queuedElementId);
}
