using Aldavo.Labs.Beehive.QueenBee.Models;
using Serilog.Events;

namespace Aldavo.Labs.Beehive.QueenBee.Interfaces;


/// <summary>
/// Interface to identify a BeeTask, e.g.: how to properly execute the work.
/// </summary>
public interface IBeeTask
{
    /// <summary>
    /// Source identifier of the Task
    /// </summary>
    public string Source { get; }
    
    /// <summary>
    /// Unique identifier of the task
    /// </summary>
    public Guid Id { get; }
    
    /// <summary>
    /// Human-readable display name
    /// </summary>
    public string DisplayName { get; }
        
    /// <summary>
    /// Method to call to start the request. While executing this method, a lot of
    /// try and throw might be used, but should be contained within the object.
    /// If an unexpected fatal error happens, this task should rethrow it, as the
    /// orchestrator will account for that.
    /// </summary>
    /// <param name="cancellationToken">cancellation token</param>
    public Task<BeeTaskResult> StartAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Used by the orchestrator to log exception related to this task
    /// </summary>
    /// <param name="phase">Phase in which the exception happened</param>
    /// <param name="message">Message that describes the exception</param>
    /// <param name="level">Log level of the exception</param>
    /// <param name="exception">Exception</param>
    public void AddLoggedException(string phase, string message, LogEventLevel level, Exception exception);
}
