namespace Aldavo.Labs.Beehive.QueenBee.Attributes;

/// <summary>
/// Marks a WorkerBee of the QueenBee itself, which is not offered as a beehive WorkerBee
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public class InternalWorkerBeeAttribute : Attribute
{
}
