using System.Reflection;
using System.Text;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Aldavo.Labs.Beehive.ApiaryEntities;
using Aldavo.Labs.Beehive.ApiaryEntities.Entities;
using Aldavo.Labs.Beehive.ApiaryEntities.Enums;
using Aldavo.Labs.Beehive.QueenBee.Attributes;
using Aldavo.Labs.Beehive.QueenBee.Extensions;
using Aldavo.Labs.Beehive.QueenBee.Interfaces;
using Aldavo.Labs.Beehive.QueenBee.Logger;
using Aldavo.Labs.Beehive.QueenBee.Models;
using Aldavo.Labs.Beehive.QueenBee.Services;
using Serilog;
using Serilog.Events;
using Universe.CpuUsage;

namespace Aldavo.Labs.Beehive.QueenBee.Abstractions;

/// <summary>
/// Represent a Task that can be executed by the Worker Bee
/// </summary>
/// <typeparam name="TParams">Execution Params type</typeparam>
public abstract partial class BeeTask<TParams> : IBeeTask where TParams : new()
{
    // ReSharper disable RedundantNullableFlowAttribute
    private readonly BeeTaskPlan         _taskPlan;
    private readonly GroundControlConnector _groundControlConnector;
    private readonly IBeehiveCurrentRun     _beehiveCurrentRun;
    private EnqueuedInstructionsReport?     _report;
    private readonly ApiaryContext           _apiaryContext;
    /// <summary>
    /// Captured when the field is initialized, before the constructor body runs, so CPU usage
    /// reported at the end covers the whole lifetime of this instance, including parameter
    /// deserialization.
    /// </summary>
    private readonly CpuUsage?              _cpuUsageOnStart = CpuUsage.GetByProcess();
    protected readonly ILogger             Logger;
    protected readonly DateTime            StartTime;
    protected TParams                      Params;

    private readonly List<BeeTaskLoggedException> _loggedExceptions = new();

    // ReSharper restore RedundantNullableFlowAttribute
    
    /// <summary>
    ///     Execute the Task 
    /// </summary>
    /// <param name="cancellationToken">Token used for cancelling the operation</param>
    protected abstract Task RunAsync(
        CancellationToken cancellationToken = default
    );
    
    /// <summary>
    ///     .ctor
    /// </summary>
    protected BeeTask(IServiceProvider serviceProvider, BeeTaskPlan taskPlan)
    {
        // Every concrete task must carry [TaskFor]; construction fails early with the concrete
        // type name rather than letting an unmarked task run.
        if (GetType().GetCustomAttribute<TaskForAttribute>() == null)
            throw new InvalidOperationException(
                $"{GetType().FullName} attribute [TaskFor] could not be found"
            );
        
        _apiaryContext = serviceProvider.GetRequiredService<ApiaryContext>();
        _beehiveCurrentRun = serviceProvider.GetRequiredService<IBeehiveCurrentRun>();
        _groundControlConnector = serviceProvider.GetRequiredService<GroundControlConnector>();
        _taskPlan = taskPlan;
        StartTime = DateTime.UtcNow;

        Logger = serviceProvider
               .GetRequiredService<BeehiveLoggerProvider>()
               .CreateLogger(GetType(), taskPlan.Instructions.Name)
               .ForContext(BeehiveLogger.QueuedElementIdField, _taskPlan.QueuedElement.Id);
        
        // Runs last so Logger already exists for the validation errors; invalid or
        // undeserializable params throw here, so a task instance never exists with bad Params.
        Params = DeserializeParams();
    }

    /// <summary>
    ///     Gets the Instructions linked with the current execution
    /// </summary>
    protected Instructions Instructions => _taskPlan.Instructions;

    
    /// <summary>
    ///     Gets the EnqueuedInstructions linked with the current execution
    /// </summary>
    protected EnqueuedInstructions QueuedElement => _taskPlan.QueuedElement;


    /// <summary>
    ///     Get a new instance of <see cref="PhaseLogger"/>
    /// </summary>
    /// <param name="name">Name used for identifying the logger</param>
    /// <returns><see cref="PhaseLogger"/> instance</returns>
    protected PhaseLogger CreatePhaseLogger(string name)
    {
        return new PhaseLogger(Logger, this, name);
    }
    
    /// <summary>
    ///     Get a new instance of <see cref="PhaseLogger"/>
    /// </summary>
    /// <param name="name">Name used for identifying the logger</param>
    /// <param name="statsLoggerLevel">When defined, Stats Log will be inserted in this log level</param>
    /// <returns><see cref="PhaseLogger"/> instance</returns>
    protected PhaseLogger CreatePhaseLogger(string name, LogEventLevel statsLoggerLevel)
    {
        return new PhaseLogger(Logger, this, name, statsLoggerLevel: statsLoggerLevel);
    }
    
    
    /// <summary>
    ///   Get a new instance of <see cref="PhaseLogger"/>
    /// </summary>
    /// <param name="name">Name used for identifying the logger</param>
    /// <param name="startMessage">Message logged when the phase starts</param>
    /// <param name="statsLoggerLevel">When defined, Stats Log will be inserted in this log level</param>
    /// <returns><see cref="PhaseLogger"/> instance</returns>
    protected PhaseLogger CreatePhaseLogger(string name, string startMessage, LogEventLevel? statsLoggerLevel = null)
    {
        return new PhaseLogger(Logger, this, name, startMessage: startMessage, statsLoggerLevel: statsLoggerLevel);
    }

    /// <summary>
    ///     Save a file in output directory
    /// </summary>
    /// <param name="name">File name with extension</param>
    /// <param name="content">File content</param>
    protected void SaveToFile(string name, string content)
    {
        // The directory is created even when the content is empty, so an empty output folder can
        // exist for a run.
        using var logger = CreatePhaseLogger("File Saver");
        
        // One folder per task name and start second, e.g. files/MyTask/20240102-030405; tasks with
        // the same name that start in the same second share it.
        var directoryPath = Path.Combine(
            AppDomain.CurrentDomain.BaseDirectory,
            "files",
            Instructions.Name,
            $"{StartTime:yyyyMMdd}-{StartTime:HHmmss}"
        );
        
        if (!Directory.Exists(directoryPath)) Directory.CreateDirectory(directoryPath);

        if (string.IsNullOrEmpty(content))
        {
            logger.Warning($"Content of file {name} is empty.");
            return;
        }
        
        try
        {
            // Write failures are logged and swallowed, so a failed save never fails the task.
            File.WriteAllText(Path.Combine(directoryPath, name), content, Encoding.UTF8);
            logger.Information($"File content saved to {name}");
        }
        catch (Exception e)
        {
            logger.Error(e, $"Error saving file {name}");
        }
    }

    /// <summary>
    ///     Serialize into a JSON file an object instance
    /// </summary>
    /// <param name="name">Name of the file (specify whether T is a list)</param>
    /// <param name="contentObject">Object to serialize</param>
    /// <typeparam name="T">Object type of an array of objects</typeparam>
    protected void SaveJsonToFile<T>(string name, T contentObject)
    {
        using var logger = CreatePhaseLogger("Object Deserializer");
        try
        {
            // Serialization errors are logged and swallowed like write errors in SaveToFile.
            var content = JsonConvert.SerializeObject(contentObject, Formatting.Indented);
            SaveToFile($"{name}.json", content);
        }
        catch (Exception e)
        {
            logger.Error(e, $"Error while deserializing file content for {name}");
        }
    }

    /// <inheritdoc cref="IBeeTask" />
    public string Source => GetType().FullName ?? throw new Exception(
        $"Could not get {nameof(Type.FullName)} from {GetType()}"
    );
    /// <inheritdoc cref="IBeeTask" />
    public Guid Id => Instructions.Id;
    
    /// <inheritdoc cref="IBeeTask" />
    public string DisplayName => Instructions.Name;

    /// <inheritdoc cref="IBeeTask" />
    public void AddLoggedException(string phase, string message, LogEventLevel level, Exception exception)
    {
        _loggedExceptions.Add(new BeeTaskLoggedException(
            phase,
            message,
            level,
            exception
        ));
    }

    /// <inheritdoc cref="IBeeTask" />
    public async Task<BeeTaskResult> StartAsync(
        CancellationToken cancellationToken = default
    )
    {
        using var runnerLogger = CreatePhaseLogger("Runner", "Starting Task");

        // Must run before the first state change: it throws if the queue entry is missing or not
        // Idle, and that exception leaves StartAsync before any state row is written.
        await PrepareForStartAsync();

        await RegisterStateChangeAsync(InstructionsState.Started);
        
        // ExecuteAsync never throws; failures come back as an Error result so the exit state and
        // finalization below always run.
        var taskResult = await ExecuteAsync(runnerLogger, cancellationToken);
        // The exit state is recorded before the queue entry is marked Completed, so the state
        // history is complete when the entry finishes.
        await RegisterStateChangeAsync(taskResult.ExitState);

        await FinalizeExecutionAsync(taskResult);
        return taskResult;
    }

    /// <summary>
    /// State order for a normal run is Started, RunningTask, PostTaskEvaluation, then the exit
    /// state written by the caller; an exception stops the sequence at whichever step it reached.
    /// </summary>
    private async Task<BeeTaskResult> ExecuteAsync(PhaseLogger runnerLogger, CancellationToken cancellationToken = default)
    {
        try
        {
            await OnBeforeRunAsync(cancellationToken);
            
            await RegisterStateChangeAsync(InstructionsState.RunningTask);
            await RunAsync(cancellationToken);
            await RegisterStateChangeAsync(InstructionsState.PostTaskEvaluation);

            await OnAfterRunAsync(_loggedExceptions, cancellationToken);
            return BeeTaskResult.Success();
        }
        catch (TaskCanceledException e)
        {
            // A cancellation still yields an Error result, but it is not logged as Fatal.
            return BeeTaskResult.Error(e);
        }
        catch (Exception e)
        {
            runnerLogger.Fatal(e, "Unhandled Exception occur while executing task");
            return BeeTaskResult.Error(e);
        }
    }

    /// <summary>
    ///     Method executed before RunAsync method
    /// </summary>
    protected virtual Task OnBeforeRunAsync(CancellationToken cancellationToken = default) =>
        Task.CompletedTask;
    
    /// <summary>
    ///     Method executed after RunAsync method
    /// </summary>
    protected virtual Task OnAfterRunAsync(
        IEnumerable<BeeTaskLoggedException> loggedExceptions, 
        CancellationToken cancellationToken = default
    ) => Task.CompletedTask;

    private async Task RegisterStateChangeAsync(InstructionsState state) {
        // Each state change is saved at once, so the history survives even if later steps throw.
        await _apiaryContext.EnqueuedInstructionsStates.AddAsync(new EnqueuedInstructionsState {
            QueuedElementId = _taskPlan.QueuedElement.Id,
            Timestamp = DateTime.UtcNow,
            State = state
        });
        await _apiaryContext.SaveChangesAsync();
    }
    
    private async Task PrepareForStartAsync()
    {
        /* Wait a little bit.
         * In this way, we prevent exception thrown by multiprocessor system
         * By waiting, the possibility that two bees are running the same instructions is almost zero
         */
        await Task.Delay(TimeSpan.FromSeconds(new Random().Next(5)));

        var enqueuedElement = await _apiaryContext.EnqueuedInstructions
            .Include(q => q.Assignments)
            .Include(q => q.Instructions)
            .FirstOrDefaultAsync(
                q => q.Id == _taskPlan.QueuedElement.Id
            );

        if (enqueuedElement == null)
            throw new Exception($"Could not find related Enqueued Element {_taskPlan.QueuedElement.Id}");
        // Only an Idle entry may start; a second bee that reads it after the first has set Running
        // throws here.
        if (enqueuedElement.State != QueueState.Idle)
            throw new Exception($"Related Queued Element is not Idle {enqueuedElement.Id}");

        // The report is always kept in memory, so FinalizeExecutionAsync can print CPU usage even
        // when no row was stored.
        _report = new EnqueuedInstructionsReport
        {
            QueuedElementId = _taskPlan.QueuedElement.Id,
            ConnectionId = _groundControlConnector.ConnectionId ?? string.Empty,
            StartsAt = StartTime
        };

        // A report row is stored only when there is a GroundControl connection; without one,
        // ConnectionId stays empty and the finalize step skips the database lookup.
        if (_groundControlConnector.ConnectionId != null)
        {
            await _apiaryContext.EnqueuedInstructionsReports.AddAsync(_report);
            await _apiaryContext.SaveChangesAsync();
        }

        // Running and LastExecutionDate are saved together; LastExecutionDate uses the
        // construction time, not the time the delay ended.
        enqueuedElement.State = QueueState.Running;
        enqueuedElement.Instructions.LastExecutionDate = _report.StartsAt;
        await _apiaryContext.SaveChangesAsync();
    }

    private async Task FinalizeExecutionAsync(BeeTaskResult result)
    {
        var element = await _apiaryContext.EnqueuedInstructions.FirstOrDefaultAsync(
            i => i.Id == _taskPlan.QueuedElement.Id
        );

        if (element is not null)
        {
            // The entry is marked Completed whatever the result, including errors and
            // cancellation, so it is not picked up again as Idle.
            element.State = QueueState.Completed;
            await _apiaryContext.SaveChangesAsync();
        }

        if (_report == null)
        {
            Logger.Warning("A valid report could not be found. Aborting report finalization");
            return;
        }

        // A connection made after start is copied into the report; no row was added at start in
        // that case, so the report is stored below when no row is found.
        if (
            string.IsNullOrEmpty(_report.ConnectionId)
            && _groundControlConnector.ConnectionId != null
        )
            _report.ConnectionId = _groundControlConnector.ConnectionId;

        if (string.IsNullOrEmpty(_report.ConnectionId))
        {
            // Without a connection, a service run only warns; other runs print the CPU usage to
            // the log instead of storing it.
            if (_beehiveCurrentRun.IsService)
                Logger.Warning("A valid connection to GroundControl could not be found. Aborting report finalization");
            else
                Logger.Information($"Task execution used {GetCpuUsage()} % of the CPU");
            return;
        }

        var report = await _apiaryContext.EnqueuedInstructionsReports
           .Include(r => r.EnqueuedInstructions)
           .FirstOrDefaultAsync(
                r => r.QueuedElementId == _report.QueuedElementId &&
                     r.ConnectionId == _report.ConnectionId
            );
        if (report is null)
            await _apiaryContext.EnqueuedInstructionsReports.AddAsync(report = _report);

        report.EndsAt = DateTime.UtcNow;
        report.ExitState = result.ExitState;
        report.ExitError = result.Exception?.ToString();
        report.CpuUsagePercentage = GetCpuUsage();

        await _apiaryContext.SaveChangesAsync();
    }

    private TParams DeserializeParams()
    {
        var errors = QueuedElement.TryGetParams<TParams>(Logger, out var paramsInstance).ToArray();
        // Success needs both no validation errors and a non-null instance; with no errors and a
        // null instance the code falls through to the deserialization failure below.
        if (!errors.Any() && paramsInstance is not null) return paramsInstance;

        if (errors.Any())
        {
            // If Validation Fails, an exception will be thrown 
            foreach (var error in errors)
            {
                Logger.Error(
                    "Validation " +
                    $"Failed for members [ {string.Join(", ", error.MemberNames)} ] : " +
                    (error.ErrorMessage ?? "No Message")
                );
            }

            throw new Exception("Validation error in ExecutionParams");
        }

        Logger.Error($"It was impossible to deserialize ExecutionParams '{Instructions.ExecutionParams}'");
        throw new Exception("ExecutionParams Deserialization Failed");
    }
}
