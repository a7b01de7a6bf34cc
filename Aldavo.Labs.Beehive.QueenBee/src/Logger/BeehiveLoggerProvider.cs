using Microsoft.Extensions.DependencyInjection;
using Aldavo.Labs.Beehive.QueenBee.Interfaces;
using Aldavo.Labs.Beehive.QueenBee.Services;
using Serilog;

namespace Aldavo.Labs.Beehive.QueenBee.Logger;

/// <summary>
/// An helper that generate loggers
/// </summary>
public class BeehiveLoggerProvider
{
    #region Private fields, properties and constructor

    /// <summary>
    /// The service provider
    /// </summary>
    private readonly IServiceProvider _serviceProvider;
    
    /// <summary>
    /// This and the two fields below are resolved once in the constructor and reused for every
    /// logger built.
    /// </summary>
    private readonly IBeehiveIdentity _beehiveIdentity;
    
    private readonly IBeehiveDatabase _beehiveDatabase;
    
    private readonly IBeehiveCurrentRun _beehiveCurrentRun;

    /// <summary>
    /// The private ground control connector
    /// </summary>
    private GroundControlConnector? _lazyGroundControlConnector;

    /// <summary>
    /// The ground control connector
    /// </summary>
    private GroundControlConnector LazyGroundControlConnector =>
        _lazyGroundControlConnector ??= _serviceProvider.GetRequiredService<GroundControlConnector>();

    #endregion

    #region Public constructor

    /// <summary>
    /// Initialize a new instance of a <see cref="BeehiveLoggerProvider"/>
    /// </summary>
    /// <param name="serviceProvider">The app service provider</param>
    public BeehiveLoggerProvider(IServiceProvider serviceProvider)
    {
        // The required services are resolved eagerly, so construction throws if any of them is not
        // registered. GroundControlConnector is deliberately left unresolved here.
        _serviceProvider = serviceProvider;

        _beehiveDatabase = serviceProvider.GetRequiredService<IBeehiveDatabase>();
        _beehiveIdentity = serviceProvider.GetRequiredService<IBeehiveIdentity>();
        _beehiveCurrentRun = serviceProvider.GetRequiredService<IBeehiveCurrentRun>();
    }

    #endregion

    #region Generation methods

    /// <summary>
    /// Every logger gets the identity's assembly, the run information and the database connection
    /// string, so the SQL sink is added whenever that string is non-empty. The connector delegate
    /// is never null, so BeehiveLogger always adds the ConnectionIdEnricher and calls the delegate
    /// while building the logger. Without an explicit connector, the first logger built resolves
    /// GroundControlConnector from the service provider and every later one reuses that instance.
    /// </summary>
    private BeehiveLoggerOptions GenerateOptions(string loggerName, GroundControlConnector? groundControlConnector = null)
    {
        return new BeehiveLoggerOptions
        {
            Assembly = _beehiveIdentity.Assembly,
            LoggerName = loggerName,
            CurrentRun = _beehiveCurrentRun,
            ConnectionString = _beehiveDatabase.ConnectionString,
            GetGroundControlConnector = () => groundControlConnector ?? LazyGroundControlConnector
        };
    }
    
    /// <summary>
    /// Create a new <see cref="ILogger"/> with the given logger name
    /// </summary>
    /// <param name="loggerName">The logger name</param>
    /// <returns>The generated logger</returns>
    public ILogger CreateLogger(string loggerName)
    {
        return BeehiveLogger.CreateLogger(GenerateOptions(loggerName));
    }

    /// <summary>
    /// Create a new <see cref="ILogger"/> with the given logger name
    /// </summary>
    /// <typeparam name="T">The context type</typeparam>
    /// <returns>The generated logger</returns>
    public ILogger CreateLogger<T>()
    {
        // The logger name is the short type name, while SourceContext receives the full name
        // through ForContext.
        return BeehiveLogger.CreateLogger<T>(GenerateOptions(typeof(T).Name));
    }

    /// <summary>
    /// Create a new <see cref="ILogger"/> with the given logger name
    /// </summary>
    /// <param name="groundControlConnector">The <see cref="GroundControlConnector"/> service</param>
    /// <typeparam name="T">The context type</typeparam>
    /// <returns>The generated logger</returns>
    internal ILogger CreateLogger<T>(GroundControlConnector groundControlConnector)
    {
        // A connector passed here is used as is, and the service provider is not consulted for it.
        return BeehiveLogger.CreateLogger<T>(GenerateOptions(typeof(T).Name, groundControlConnector));
    }

    /// <summary>
    /// Create a new <see cref="ILogger"/> with the given logger name
    /// </summary>
    /// <param name="loggerName">The logger name</param>
    /// <typeparam name="T">The context type</typeparam>
    /// <returns>The generated logger</returns>
    public ILogger CreateLogger<T>(string loggerName)
    {
        return BeehiveLogger.CreateLogger<T>(GenerateOptions(loggerName));
    }

    /// <summary>
    /// Create a new <see cref="ILogger"/> with the given logger name
    /// </summary>
    /// <param name="loggerName">The logger name</param>
    /// <param name="groundControlConnector">The <see cref="GroundControlConnector"/> service</param>
    /// <typeparam name="T">The context type</typeparam>
    /// <returns>The generated logger</returns>
    internal ILogger CreateLogger<T>(string loggerName, GroundControlConnector groundControlConnector)
    {
        return BeehiveLogger.CreateLogger<T>(GenerateOptions(loggerName, groundControlConnector));
    }

    /// <summary>
    /// Create a new <see cref="ILogger"/> with the given logger name
    /// </summary>
    /// <param name="contextType">The type of the source context</param>
    /// <returns>The generated logger</returns>
    public ILogger CreateLogger(Type contextType)
    {
        // For example, a context type MyApp.Jobs.Import gives LoggerName "Import" and
        // SourceContext "MyApp.Jobs.Import".
        return BeehiveLogger.CreateLogger(contextType, GenerateOptions(contextType.Name));
    }

    /// <summary>
    /// Create a new <see cref="ILogger"/> with the given logger name
    /// </summary>
    /// <param name="contextType">The type of the source context</param>
    /// <param name="groundControlConnector">The <see cref="GroundControlConnector"/> service</param>
    /// <returns>The generated logger</returns>
    internal ILogger CreateLogger(Type contextType, GroundControlConnector groundControlConnector)
    {
        return BeehiveLogger.CreateLogger(contextType, GenerateOptions(contextType.Name, groundControlConnector));
    }

    /// <summary>
    /// Create a new <see cref="ILogger"/> with the given logger name
    /// </summary>
    /// <param name="contextType">The type of the source context</param>
    /// <param name="loggerName">The logger name</param>
    /// <returns>The generated logger</returns>
    public ILogger CreateLogger(Type contextType, string loggerName)
    {
        return BeehiveLogger.CreateLogger(contextType, GenerateOptions(loggerName));
    }

    /// <summary>
    /// Create a new <see cref="ILogger"/> with the given logger name
    /// </summary>
    /// <param name="contextType">The type of the source context</param>
    /// <param name="loggerName">The logger name</param>
    /// <param name="groundControlConnector">The <see cref="GroundControlConnector"/> service</param>
    /// <returns>The generated logger</returns>
    internal ILogger CreateLogger(Type contextType, string loggerName, GroundControlConnector groundControlConnector)
    {
        return BeehiveLogger.CreateLogger(contextType, GenerateOptions(loggerName, groundControlConnector));
    }

    #endregion
}
