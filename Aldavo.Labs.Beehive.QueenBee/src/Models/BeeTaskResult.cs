using Aldavo.Labs.Beehive.ApiaryEntities.Enums;

namespace Aldavo.Labs.Beehive.QueenBee.Models;

/// <summary>
/// The returned object of a bee running operation
/// </summary>
public class BeeTaskResult
{
    /// <summary>
    /// Initialize a new instance of a bee task result
    /// </summary>
    /// <param name="exitState">The instructions exit state to notify</param>
    /// <param name="exception">The exception associated to the exit state. Can be NULL</param>
    private BeeTaskResult(InstructionsState exitState, Exception? exception)
    {
        // The constructor is private, so results come only from the factories. A Completed result
        // therefore always has a null exception.
        ExitState = exitState;
        Exception = exception;
    }

    /// <summary>
    /// The instructions exit state to notify
    /// </summary>
    public InstructionsState ExitState { get; }

    /// <summary>
    /// The exception associated to the exit state. Can be NULL
    /// </summary>
    public Exception? Exception { get; }

    /// <summary>
    /// Generate a success task result
    /// </summary>
    /// <returns>The initialized instance</returns>
    public static BeeTaskResult Success()
    {
        return new BeeTaskResult(InstructionsState.Completed, null);
    }

    /// <summary>
    /// Generate an error task result
    /// </summary>
    /// <param name="exception">The exception to associate to the error</param>
    /// <returns>The initialized instance</returns>
    public static BeeTaskResult Error(Exception? exception)
    {
        // The exception may be null here, so an Error state does not guarantee that Exception is
        // set.
        return new BeeTaskResult(InstructionsState.Error, exception);
    }
}
