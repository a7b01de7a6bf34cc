using Aldavo.Labs.Beehive.QueenBee.Interfaces;
using Aldavo.Labs.Beehive.QueenBee.Services;
using Serilog;

namespace Aldavo.Labs.Beehive.QueenBee.Logger;

/// <summary>
/// The Beehive Logger Options
/// </summary>
public class BeehiveLoggerOptions
{
    /// <summary>
    /// The assembly the references the logger
    /// </summary>
    public string? Assembly { get; set; }
    
    /// <summary>
    /// The name of the logger
    /// </summary>
    public string? LoggerName { get; set; }

    /// <summary>
    /// The <see cref="GroundControlConnector"/> provider
    /// </summary>
    public Func<GroundControlConnector>? GetGroundControlConnector { get; set; }

    /// <summary>
    /// The informations relative to the current run
    /// </summary>
    public IBeehiveCurrentRun? CurrentRun { get; set; }
    
    /// <summary>
    /// The database connection string that can be use to configure database logger
    /// </summary>
    public string? ConnectionString { get; set; }
}
