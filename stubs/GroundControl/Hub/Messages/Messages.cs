// Stand-in for the maker's Aldavo.Labs.Beehive.GroundControl library (not served by the registries
// here): the messages exchanged with the GroundControl hub.
namespace Aldavo.Labs.Beehive.GroundControl.Hub.Messages;

/// <summary>
/// Names of the query parameters of the hub connection
/// </summary>
public static class GroundControlHubQueryNames
{
    public const string Assembly = "assembly";
}

/// <summary>
/// The host of an instance and the tasks it can run
/// </summary>
public class BeehiveInstanceHostIdentityMessage
{
    public string HostingMachineName { get; set; } = string.Empty;
    public string HostingOs { get; set; } = string.Empty;
    public string HostingOsArchitecture { get; set; } = string.Empty;
    public string HostingMachineNetFramework { get; set; } = string.Empty;
    public long HostingMachineTotalPhysicalMemory { get; set; }
    public IEnumerable<string> AvailableTasks { get; set; } = Array.Empty<string>();
}

/// <summary>
/// Metrics of an instance
/// </summary>
public class BeehiveInstanceMetricsMessage
{
    public DateTime TimeStamp { get; set; }
    public long FreePhysicalMemory { get; set; }
    public long PhysicalMemoryUsage { get; set; }
    public double CpuUsage { get; set; }
}

/// <summary>
/// A queue element assigned to an instance
/// </summary>
public class RunEnqueuedAssignmentMessage
{
    public Guid QueuedElementId { get; set; }
    public bool CouldBeReassigned { get; set; }
    public bool CouldBePostponed { get; set; }
}

/// <summary>
/// The instance accepts an assignment
/// </summary>
public class AssignmentAcceptedMessage
{
    public Guid QueuedElementId { get; set; }
}

/// <summary>
/// The instance asks to assign the element to another instance
/// </summary>
public class RequestAssignmentReassignMessage
{
    public Guid QueuedElementId { get; set; }
}

/// <summary>
/// The instance asks to run the element later
/// </summary>
public class RequestAssignmentPostponeMessage
{
    public Guid QueuedElementId { get; set; }
}
