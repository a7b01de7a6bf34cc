namespace Aldavo.Labs.Beehive.QueenBee.Interfaces;

/// <summary>
/// Runtime settings that every worker bee resolves from its service scope in the WorkerBee
/// constructor.
/// </summary>
public interface IBeehiveCurrentRun
{
    /// <summary>
    /// Check if we are running in Development mode
    /// </summary>
    public bool IsDevelopment { get; }
    
    /// <summary>
    /// Check if the application the WorkerBee belongs to is running as a service
    /// </summary>
    public bool IsService { get; }
    
    /// <summary>
    /// CPU percentage to request re-assign to a new Bee
    /// </summary>
    public double CpuPercentageThresholdToRequestReassign { get; }
    
    /// <summary>
    /// Configure the worker bee object
    /// </summary>
    public void Configure();
}
