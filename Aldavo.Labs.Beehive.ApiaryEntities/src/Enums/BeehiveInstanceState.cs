namespace Aldavo.Labs.Beehive.ApiaryEntities.Enums;

/// <summary>
/// Define beehive instance connection state
/// </summary>
public enum BeehiveInstanceState
{
    /// <summary>
    /// Define that the instance state is disconnected
    /// </summary>
    Disconnected = -1,
    
    /// <summary>
    /// Define that the instance status is unknown
    /// </summary>
    Unknown,
    
    /// <summary>
    /// Define that the instance state is connected
    /// </summary>
    Connected = 2
}
