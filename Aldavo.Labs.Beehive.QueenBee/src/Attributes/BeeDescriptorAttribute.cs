namespace Aldavo.Labs.Beehive.QueenBee.Attributes;

/// <summary>
/// Name and description of a WorkerBee
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public class BeeDescriptorAttribute : Attribute
{
    /// <summary>
    /// The bee name
    /// </summary>
    public string? Name { get; set; }

    /// <summary>
    /// The bee description
    /// </summary>
    public string? Description { get; set; }
}
