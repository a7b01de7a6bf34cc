using Aldavo.Labs.Beehive.QueenBee.Core;

namespace Aldavo.Labs.Beehive.QueenBee;

/// <summary>
/// Address and actions of the GroundControl hub
/// </summary>
internal static class Constants
{
    /// <summary>
    /// GroundControl base address
    /// </summary>
    internal static readonly string BeehiveConnectorGroundControl = BeehiveEnvironment.GroundControl.BaseUrl;

    /// <summary>
    /// Path of the hub on GroundControl
    /// </summary>
    internal static readonly string GroundControlHubEntryPoint = BeehiveEnvironment.GroundControl.Endpoint;

    /// <summary>
    /// Names of the hub methods and of the messages the hub sends
    /// </summary>
    internal static class GroundControlHubActions
    {
        internal const string BeehiveInstanceHosting = "BeehiveInstanceHosting";
        internal const string BeehiveInstanceHeartBeat = "BeehiveInstanceHeartBeat";
        internal const string BeehiveInstanceMetrics = "BeehiveInstanceMetrics";
        internal const string RunEnqueuedAssignment = "RunEnqueuedAssignment";
        internal const string AssignmentAccepted = "AssignmentAccepted";
        internal const string RequestAssignmentReassign = "RequestAssignmentReassign";
        internal const string RequestAssignmentPostpone = "RequestAssignmentPostpone";
    }
}
