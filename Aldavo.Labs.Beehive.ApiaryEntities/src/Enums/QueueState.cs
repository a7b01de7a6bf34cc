namespace Aldavo.Labs.Beehive.ApiaryEntities.Enums;

/// <summary>
/// Define the state of a queue element
/// </summary>
public enum QueueState
{
    /// <summary>
    /// Waiting to be started; a new element is Idle, and only an Idle element may start
    /// </summary>
    Idle,

    /// <summary>
    /// Started by an instance
    /// </summary>
    Running,

    /// <summary>
    /// The run has ended
    /// </summary>
    Completed
}
