namespace Aldavo.Labs.Beehive.ApiaryEntities.Enums;

/// <summary>
/// Define the state of the assignment of a queue element to an instance
/// </summary>
public enum AssignmentState
{
    /// <summary>
    /// Sent to the instance, not accepted yet
    /// </summary>
    Outgoing,

    /// <summary>
    /// Accepted by the instance
    /// </summary>
    Accepted
}
