using System.Collections.Immutable;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Aldavo.Labs.Beehive.QueenBee.Interfaces;
using Aldavo.Labs.Beehive.QueenBee.Models;
using Aldavo.Labs.Beehive.QueenBee.Helpers;
using Aldavo.Labs.Beehive.QueenBee.Logger;
using Aldavo.Labs.Beehive.QueenBee.Services;


namespace Aldavo.Labs.Beehive.QueenBee.Abstractions;

/// <summary>
/// Abstraction of a WorkerBee, a background service that executes the tasks.
/// </summary>
public abstract class WorkerBee : BackgroundService, IWorkerBee
{
    #region Private Properties

    private bool _isDisposed;
    private readonly IServiceScope _serviceScope;
    /// <summary>
    /// Captured once at construction, so the lifetime logged on dispose runs from object creation,
    /// not from StartAsync.
    /// </summary>
    private readonly DateTime _wakeUpTime = DateTime.Now;
    private readonly HashSet<BeeTaskPlan> _runningPlans = new();
    /// <summary>
    /// Pairs each background task with its plan so finished tasks can be matched back and their
    /// plan released from _runningPlans.
    /// </summary>
    private readonly List<KeyValuePair<Task<BeeTaskResult>, BeeTaskPlan>> _runningTasks = new();

    #endregion

    #region Public, Protected Properties


    /// <summary>
    /// Get the full type name used as the bee name.
    /// </summary>
    /// <param name="workerBeeType">Type object from which get the names</param>
    /// <returns>Bee Name</returns>
    /// <exception cref="Exception">Could not get FullName of WorkerBee {type}</exception>
    public static string GetName(Type workerBeeType)
    {
        // A generic type parameter or other type without a FullName has no usable bee name, so
        // this throws instead of returning null.
        return workerBeeType.FullName ?? throw new Exception($"Could not get FullName of WorkerBee {workerBeeType}");
    }

    /// <summary>
    /// Get the service provider captured by this hosted service
    /// </summary>
    protected IServiceProvider ServiceProvider => _serviceScope.ServiceProvider;

    /// <summary>
    /// Get the Bee name
    /// </summary>
    public string Name => GetName(GetType());

    /// <summary>
    /// Logger to use within the WorkerBee
    /// </summary>
    protected readonly Serilog.ILogger Logger;
    
    /// <summary>
    /// Connector to the cloud
    /// </summary>
    protected readonly GroundControlConnector GroundControlConnector;

    /// <summary>
    /// Current run
    /// </summary>
    protected readonly IBeehiveCurrentRun CurrentRun;
    #endregion

    #region Events

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="globalProvider"></param>
    protected WorkerBee(IServiceProvider globalProvider)
    {
        // The scope lives as long as the bee and is disposed only in Dispose; every service
        // resolved below is owned by it.
        _serviceScope = globalProvider.CreateScope();

        CurrentRun = ServiceProvider.GetRequiredService<IBeehiveCurrentRun>();
        GroundControlConnector = ServiceProvider.GetRequiredService<GroundControlConnector>();

        // Created last because the logger needs the GroundControlConnector resolved on the line
        // above.
        Logger = ServiceProvider.GetRequiredService<BeehiveLoggerProvider>()
                                .CreateLogger(GetType(), GroundControlConnector);
    }

    /// <summary>
    /// Wake Up the WorkerBee (e.g: init housekeeping).
    /// </summary>
    /// <param name="cancellationToken">cancellationToken</param>
    public sealed override async Task StartAsync(CancellationToken cancellationToken)
    {
        // Start failures are logged, not rethrown, so the host keeps running even when this bee
        // fails to wake up.
        try
        {
            Logger.Debug("WorkerBee is Waking Up!");
            // base.StartAsync launches ExecuteAsync, so OnFlyingAsync may already be running while
            // OnWorkerBeeWakeUpAsync is still in progress.
            await base.StartAsync(cancellationToken);

            await OnWorkerBeeWakeUpAsync(cancellationToken);
        }
        catch (Exception ex)
        {
            Logger.Fatal(ex, "Error while stating the WorkerBee");
        }
    }

    /// <summary>
    /// Sleep the WorkerBee (e.g: perform housekeeping).
    /// </summary>
    /// <param name="cancellationToken">cancellationToken</param>
    public sealed override async Task StopAsync(CancellationToken cancellationToken)
    {
        try
        {
            Logger.Debug("WorkerBee is going to sleep!");
            // The sleep hook runs before base.StopAsync cancels ExecuteAsync, so housekeeping
            // still sees flying work in progress.
            await OnWorkerBeeSleepAsync(cancellationToken);
            await base.StopAsync(cancellationToken);
        }
        catch (Exception ex)
        {
            Logger.Fatal(ex, "Error while stopping the WorkerBeen");
        }
    }

    /// <summary>
    /// Execute the BackgroundService logic
    /// </summary>
    /// <param name="cancellationToken">cancellation token</param>
    protected sealed override async Task ExecuteAsync(CancellationToken cancellationToken)
    {
        Logger.Information("WorkerBee is going to Work!");

        try
        {
            await OnFlyingAsync(cancellationToken);
        }
        catch (TaskCanceledException ex)
        {
            Logger.Warning(ex, "Unhandled TaskCanceled Exception has been thrown");
        }
        catch (Exception ex)
        {
            Logger.Fatal(ex, "An unhandled exception occurred while WorkerBee is Flying");
        }
    }

    /// <summary>
    /// Called when worker bee is started (i.e.: Waking Up in our sanity check), can be used to check
    /// db connection, perform some task if needed and so on. Once the OnFlyingAsync, is called, the
    /// wake up process is considered terminated
    /// </summary>
    /// <param name="cancellationToken">Token to check if the worker (hosted service) should be stopped</param>
    /// <returns>Task for async</returns>
    protected virtual Task OnWorkerBeeWakeUpAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;

    /// <summary>
    /// Called after OnWorkerBeeWakeUp, should be used to check the configured schedulers and run the
    /// related plans.
    /// </summary>
    /// <param name="cancellationToken">Token to check if the worker (hosted service) should be stopped</param>
    /// <returns>Task for async</returns>
    protected virtual Task OnFlyingAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;

    /// <summary>
    /// Called when worker bee is stopped (i.e.: Falling Asleep in our sanity check), can be used to check
    /// and perform housekeeping jobs. Once this method is done, the falling asleep process is considered
    /// terminated.
    /// </summary>
    /// <param name="cancellationToken">Token to check if the worker (hosted service) should be stopped</param>
    /// <returns>Task for async</returns>
    protected virtual Task OnWorkerBeeSleepAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;

    #endregion

    #region Tasks
    
    /// <summary>
    /// Non-blocking execution of BeeTask
    /// Ask if this bee is free to accept the task. If we are already executing the same task,
    /// a 'false' is returned.
    /// If we are allowed to run the task, a new async is run, and a 'true' is returned.
    /// </summary>
    /// <param name="taskPlan">Plan to run</param>
    /// <param name="cancellationToken">Cancellation</param>
    /// <returns>If the task has been accepted or not</returns>
    public bool TryToExecutePlan(BeeTaskPlan taskPlan, CancellationToken cancellationToken = default)
    {
        // HashSet.Add returns false when an equal plan is already present, so duplicates are
        // rejected by BeeTaskPlan equality. Plans finish on other threads, so both collections
        // are only touched under the lock on _runningPlans.
        lock (_runningPlans)
        {
            if (!_runningPlans.Add(taskPlan))
            {
                return false;
            }
        }
        // ExecutePlanAsync runs synchronously up to its first await, outside the lock. Its own
        // finally block collects before its task is complete, so the continuation below collects
        // this entry and its plan once the task has completed.
        var task = ExecutePlanAsync(taskPlan, cancellationToken);
        lock (_runningPlans)
        {
            _runningTasks.Add(new KeyValuePair<Task<BeeTaskResult>, BeeTaskPlan>(
                task,
                taskPlan)
            );
        }
        task.ContinueWith(_ => CollectPlans(), TaskScheduler.Default);
        return true;
    }
    
    /// <summary>
    /// Execute (await) the desired task plan. This method blocks until the task has been
    /// performed. To prevent multiple execution of the same BeeTask, you should use the
    /// TryToExecutePlan method instead.
    /// </summary>
    /// <param name="taskPlan">Plan to run</param>
    /// <param name="cancellationToken">Cancellation</param>
    /// <returns>Execution result</returns>
    public async Task<BeeTaskResult> ExecutePlanAsync(BeeTaskPlan taskPlan, CancellationToken cancellationToken = default)
    {
        try
        {
            // Capture the service provider in an AsyncDisposable, to make sure that all the
            // constructors are executed and that the service is cleaned-up after the usage.
            await using var asyncScope = ServiceProvider.CreateAsyncScope();
            // Resolving from the per-plan scope gives each task its own scoped dependencies,
            // released when the scope is disposed.
            var task = GetTask(asyncScope.ServiceProvider, taskPlan);
        
            Logger.Information($"Starting Plan for {taskPlan}");
            var result = await task.StartAsync(cancellationToken);

            Logger.Information($"Task Plan {taskPlan} executed without any system unhandled errors");
            return result;
        }
        catch (TaskCanceledException ex)
        {
            Logger.Warning(ex, $"Task has been canceled before completion for TaskPlan {taskPlan}");
            // Cancellation is turned into an error result rather than thrown, so callers always
            // get a BeeTaskResult back.
            return BeeTaskResult.Error(ex);
        }
        catch (Exception ex)
        {
            Logger.Error(ex, $"System Error while executing TaskPlan {taskPlan}");
            return BeeTaskResult.Error(ex);
        }
        finally
        {
            // Runs on every outcome so finished plans are released; this plan's own task is not
            // complete yet inside this finally, so its entry is left to the continuation that
            // TryToExecutePlan attaches.
            CollectPlans();
        }
    }

    /// <summary>
    /// Recollect the terminated tasks (included canceled ones)
    /// </summary>
    private void CollectPlans()
    {
        lock (_runningPlans)
        {
            // Snapshot taken first because _runningTasks cannot be changed while it is being
            // enumerated.
            var terminatedTask = _runningTasks.Where(r => r.Key.IsCompleted)
                                              .ToImmutableList();
            foreach (var task in terminatedTask)
            {
                _runningPlans.Remove(task.Value);
            }

            foreach (var task in terminatedTask)
            {
                _runningTasks.Remove(task);
            }
        }
    }

    /// <summary>
    /// Count the number of running tasks
    /// </summary>
    /// <returns>Number of running tasks</returns>
    public int GetRunningTasksCount()
    {
        // Counts only unfinished entries, since completed ones can stay in the list until the next
        // CollectPlans.
        lock (_runningPlans)
        {
            return _runningTasks.Count(t => !t.Key.IsCompleted);
        }
    }

    /// <summary>
    /// Get the task from the Task string definition within the plan using
    /// dependency injection and discovery method.
    /// </summary>
    /// <param name="serviceProvider">Scoped service provider to use to create the service</param>
    /// <param name="taskPlan">Execution task plan</param>
    /// <returns>BeeTask to run</returns>
    private IBeeTask GetTask(IServiceProvider serviceProvider, BeeTaskPlan taskPlan)
    {
        var definedType = DiscoveryHelper.BeeTaskType(this, taskPlan.Instructions.Source, Logger);
        if (definedType is null)
        {
            throw new Exception($"Requested task '{taskPlan.Instructions.Source}' could not be found");
        }
        
        // The plan is passed as an extra constructor argument; all other parameters come from the
        // scoped provider.
        if (ActivatorUtilities.CreateInstance(serviceProvider, definedType, taskPlan) is not IBeeTask task)
        {
            throw new Exception($"Requested task '{taskPlan.Instructions.Source}' could not be used as is not a IBeeTask implementation");
        }

        return task;
    }

    #endregion

    #region IDisposable

    /// <summary>
    /// Method to project as public the Dispose method
    /// </summary>
    public override void Dispose()
    {
        // Passing !_isDisposed makes a second Dispose call a no-op.
        Dispose(disposing: !_isDisposed);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Dispose method
    /// </summary>
    /// <param name="disposing">if the disposing operations should be performed</param>
    private void Dispose(bool disposing)
    {
        if (!disposing)
        {
            return;
        }
        
        // Display how much the bee worked today!
        Logger.Information($"WorkerBee flew for {DateTime.Now - _wakeUpTime}");
        
        // Clean up and perform disposing operations here.
        _serviceScope.Dispose();
        
        // Dispose the underlying background service.
        base.Dispose();
        
        // Define that this object is disposed.
        _isDisposed = true;
    }

    /// <summary>
    /// Finalizer
    /// </summary>
    ~WorkerBee()
    {
        // false skips all cleanup, because the logger and scope may already have been finalized.
        Dispose(disposing: false);
    }
    
    #endregion
}
