namespace Aldavo.Labs.Beehive.QueenBee.Attributes;

/// <summary>
/// Marks a BeeTask as run by the given WorkerBee
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public class TaskForAttribute : Attribute
{
    /// <summary>
    /// Initialize a new instance of <see cref="TaskForAttribute"/>
    /// </summary>
    /// <param name="workerBeeType">The WorkerBee type that runs the task</param>
    public TaskForAttribute(Type workerBeeType)
    {
        WorkerBeeType = workerBeeType;
    }

    /// <summary>
    /// The WorkerBee type that runs the task
    /// </summary>
    public Type WorkerBeeType { get; }
}
