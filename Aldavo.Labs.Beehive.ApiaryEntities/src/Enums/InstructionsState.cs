namespace Aldavo.Labs.Beehive.ApiaryEntities.Enums;

/// <summary>
/// Define the states of a run, in the order a run goes through them
/// </summary>
public enum InstructionsState
{
    /// <summary>
    /// The run has started
    /// </summary>
    Started,

    /// <summary>
    /// The task is running
    /// </summary>
    RunningTask,

    /// <summary>
    /// The task has run and its results are evaluated
    /// </summary>
    PostTaskEvaluation,

    /// <summary>
    /// Exit state: the run has completed
    /// </summary>
    Completed,

    /// <summary>
    /// Exit state: the run has failed
    /// </summary>
    Error
}
