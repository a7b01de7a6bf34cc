using Aldavo.Labs.Beehive.QueenBee.Models;
using Microsoft.Extensions.Hosting;

namespace Aldavo.Labs.Beehive.QueenBee.Interfaces;

/// <summary>
/// Interface to project the WorkerBee method to the service
/// orchestrator plus some background service stuff.
/// </summary>
public interface IWorkerBee : IHostedService, IDisposable
{
    /// <summary>
    /// Get the bee name
    /// </summary>
    public string Name { get; }

    /// <summary>
    /// Execute plan as, waiting for the task execution. If an exception occurs while executing
    /// the task, it is encapsulated within the execution result.
    /// </summary>
    /// <param name="taskPlan">Plan to execute</param>
    /// <param name="cancellationToken">cancellation token</param>
    /// <returns>Execution Result</returns>
    public Task<BeeTaskResult> ExecutePlanAsync(BeeTaskPlan taskPlan, CancellationToken cancellationToken = default);

    /// <summary>
    /// Check if we can accept to run the task at the moment. If so, try to start the task into an async
    /// Task function.
    /// </summary>
    /// <param name="taskPlan">Plan to execute</param>
    /// <param name="cancellationToken">cancellation token</param>
    /// <returns>true if we are accepting to run the task, or false if we aren't able to run at the moment</returns>
    public bool TryToExecutePlan(BeeTaskPlan taskPlan, CancellationToken cancellationToken = default);

    /// <summary>
    /// Get the number of tasks which are currently in running mode
    /// </summary>
    public int GetRunningTasksCount();
}
