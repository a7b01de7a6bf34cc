using Aldavo.Labs.Beehive.QueenBee.Configurations;
using Aldavo.Labs.Beehive.QueenBee.Interfaces;
using Aldavo.Labs.Beehive.QueenBee.Logger.Enrichers;
using Aldavo.Labs.Beehive.QueenBee.Logger.Sinks;
using Aldavo.Labs.Beehive.QueenBee.Services;
using Serilog;
using Serilog.Events;
using Serilog.Sinks.MSSqlServer;
using Serilog.Sinks.PeriodicBatching;

namespace Aldavo.Labs.Beehive.QueenBee.Logger;

/// <summary>
/// The default logger of the QueenBee
/// </summary>
public static class BeehiveLogger
{
    #region Internal constants

    /// <summary>
    /// These names are the event property names and also the SQL column names below. Renaming one
    /// changes the log table column and what the console template and the Teams sink read.
    /// </summary>
    internal const string SourceContextField = "SourceContext";
    internal const string LoggerNameField = "LoggerName";
    internal const string PhaseField = "Phase";
    internal const string AssemblyField = "Assembly";
    internal const string ConnectionIdField = "ConnectionId";
    internal const string QueuedElementIdField = "QueuedElementId";

    /// <summary>
    /// Loggers built without a logger name are tagged with this value.
    /// </summary>
    internal const string GlobalLoggerName = "_Global";

    /// <summary>
    /// LoggerName and Phase come from the enrichers and from PhaseLogger's context property.
    /// </summary>
    internal const string ConsoleOutputTemplate =
        "[{Timestamp:HH:mm:ss} {LoggerName} {Level:u3}] {Phase} {Message:lj}{NewLine}{Exception}";

    #endregion

    #region Public properties

    /// <summary>
    /// Gets or sets a value indicating if the global logger should be locked
    /// </summary>
    public static bool Silence { get; set; }

    #endregion

    #region private static property

    /// <summary>
    /// The default global static logger
    /// </summary>
    private static ILogger? _globalLogger;

    #endregion

    #region Internal static methods

    /// <summary>
    /// Gets the global logger
    /// </summary>
    /// <returns>The global logger object</returns>
    internal static ILogger GetGlobalLogger()
    {
        // This is built once on first use and then reused. It has default options, so it has no
        // assembly, no SQL sink and no ground control enricher.
        return _globalLogger ??= GetDefaultConfiguration().CreateLogger();
    }

    /// <summary>
    /// Returns a logger that is using the given options
    /// </summary>
    /// <param name="options">The options to apply to the logger</param>
    /// <returns>A logger that is configured with the given options</returns>
    internal static ILogger CreateLogger(BeehiveLoggerOptions options)
    {
        // Every call builds a new pipeline with its own sinks; nothing is cached or shared between
        // calls.
        return GetDefaultConfiguration(options).CreateLogger();
    }

    /// <summary>
    /// Returns a logger that is using the given options
    /// </summary>
    /// <param name="options">The options to apply to the logger</param>
    /// <typeparam name="T">The type of the source context</typeparam>
    /// <returns>A logger that is configured with the given options</returns>
    internal static ILogger CreateLogger<T>(BeehiveLoggerOptions options)
    {
        return CreateLogger(typeof(T), options);
    }

    /// <summary>
    /// Returns a logger that is using the given options
    /// </summary>
    /// <param name="contextType">The type of the source context</param>
    /// <param name="options">The options to apply to the logger</param>
    /// <returns>A logger that is configured with the given options</returns>
    internal static ILogger CreateLogger(Type contextType, BeehiveLoggerOptions options)
    {
        // ForContext sets SourceContext to the type's full name, which the SQL SourceContext
        // column and the Teams facts read.
        return CreateLogger(options).ForContext(contextType);
    }

    /// <summary>
    /// Returns a default <see cref="LoggerConfiguration"/> by using the given options
    /// </summary>
    /// <param name="options">The options to apply to the logger</param>
    /// <returns>The generated logger configuration</returns>
    private static LoggerConfiguration GetDefaultConfiguration(BeehiveLoggerOptions? options = null)
    {
        // Null options fall back to an empty option set, giving the "_Global" name with only the
        // console and Teams sinks.
        return new LoggerConfiguration().ConfigureDefault(options ?? new BeehiveLoggerOptions());
    }

    /// <summary>
    /// Configure a <see cref="LoggerConfiguration"/> object by using default properties and sources
    /// </summary>
    /// <param name="configuration">The logger configuration</param>
    /// <param name="options">The options to apply to the logger</param>
    /// <returns>The configured object</returns>
    internal static LoggerConfiguration ConfigureDefault(this LoggerConfiguration configuration,
        BeehiveLoggerOptions options)
    {
        // The Silence filter reads the static flag on every event. Toggling it therefore drops
        // events below Error from loggers that already exist, not only from new ones.
        var loggerName = options.LoggerName ?? GlobalLoggerName; // By default, put the global name

        // Silence
        configuration.Filter.ByExcluding(@event => Silence && @event.Level < LogEventLevel.Error);

        // Default enrichers
        configuration.Enrich.FromLogContext();
        // LoggerName is always present. Assembly is added only when non-empty, so the Assembly
        // column can be null and the Teams summary then shows "UnknownAssembly".
        configuration.Enrich.WithProperty(LoggerNameField, loggerName);
        if (!string.IsNullOrEmpty(options.Assembly))
            configuration.Enrich.WithProperty(AssemblyField, options.Assembly);

        // The connector getter is called once, here at configuration time, not per event.
        if (options.GetGroundControlConnector is not null)
            configuration.Enrich.With(new ConnectionIdEnricher(options.GetGroundControlConnector()));

        // Default configurations
        configuration.MinimumLevel.Debug(); // By default, use debug level as Minimum level globally
        // The overrides match SourceContext by prefix. Events from "Microsoft.*" and "System.*"
        // below Warning are dropped, and everything else is kept from Debug up.
        configuration.MinimumLevel.Override("Microsoft", LogEventLevel.Warning); // But only Warning for .NET
        configuration.MinimumLevel.Override("System", LogEventLevel.Warning); // But only Warning for .NET

        // Console configuration
        if (Environment.UserInteractive)
            configuration.WriteTo.Console(options.CurrentRun?.IsService ?? false
                ? LogEventLevel.Information
                : LogEventLevel.Debug, ConsoleOutputTemplate);

        // Database configuration
        if (!string.IsNullOrEmpty(options.ConnectionString)) configuration.UseSqlServerSink(options.ConnectionString);

        // For not development env, register Teams notifier
        if (!BeehiveCurrentRun.IsDevelopmentRun) configuration.UseMicrosoftTeamsSink();

        // Return the configured instance
        return configuration;
    }

    #endregion

    #region Private static methods

    /// <summary>
    /// Register the <see cref="MicrosoftTeamsSink"/> for teams notification
    /// </summary>
    /// <param name="configuration">The configurations</param>
    private static void UseMicrosoftTeamsSink(this LoggerConfiguration configuration)
    {
        // Each batch holds at most 4 events and is sent every 5 seconds. The first event goes out
        // without waiting. Once 100 events are queued, further events are dropped.
        var periodicBatchingSinkOptions = new PeriodicBatchingSinkOptions
            { BatchSizeLimit = 4, Period = TimeSpan.FromSeconds(5), EagerlyEmitFirstEvent = true, QueueLimit = 100 };
        var periodicBatchingSink =
            new PeriodicBatchingSink(new MicrosoftTeamsSink(), periodicBatchingSinkOptions);
        // Only Fatal events reach this sink, whatever the logger's minimum level.
        configuration.WriteTo.Sink(periodicBatchingSink, LogEventLevel.Fatal);
    }

    /// <summary>
    /// Register the Sql Server sink
    /// </summary>
    /// <param name="configuration">The configurations</param>
    /// <param name="connectionString">The database connection string</param>
    private static void UseSqlServerSink(this LoggerConfiguration configuration, string connectionString)
    {
        // These options remove the template and Properties columns, so event properties reach the
        // table only through the additional columns listed below.
        var options = new Serilog.Sinks.MSSqlServer.ColumnOptions { DisableTriggers = true };
        options.LogEvent.ExcludeAdditionalProperties = true;
        options.LogEvent.ExcludeStandardColumns = true;
        options.Store.Remove(StandardColumn.MessageTemplate);
        options.Store.Remove(StandardColumn.Properties);
        // Each column is filled from the event property of the same name and is null when the
        // event lacks it. QueuedElementId must therefore hold a value convertible to a GUID.
        options.AdditionalColumns = new List<Serilog.Sinks.MSSqlServer.SqlColumn>
        {
            new Serilog.Sinks.MSSqlServer.SqlColumn(SourceContextField, System.Data.SqlDbType.NVarChar),
            new Serilog.Sinks.MSSqlServer.SqlColumn(LoggerNameField, System.Data.SqlDbType.NVarChar),
            new Serilog.Sinks.MSSqlServer.SqlColumn(PhaseField, System.Data.SqlDbType.NVarChar),
            new Serilog.Sinks.MSSqlServer.SqlColumn(AssemblyField, System.Data.SqlDbType.NVarChar),
            new Serilog.Sinks.MSSqlServer.SqlColumn(ConnectionIdField, System.Data.SqlDbType.NVarChar),
            new Serilog.Sinks.MSSqlServer.SqlColumn(QueuedElementIdField, System.Data.SqlDbType.UniqueIdentifier)
        };
        // Stored timestamps are UTC, while the console shows local time.
        options.TimeStamp.ConvertToUtc = true;
        var sinkOptions = new Serilog.Sinks.MSSqlServer.MSSqlServerSinkOptions
        {
            TableName = "__Logs", AutoCreateSqlTable = true
        };
        // The table keeps Information and above only. Debug entries appear on the console alone.
        // "__Logs" is created with these columns if it does not exist.
        configuration.WriteTo.MSSqlServer(connectionString, sinkOptions, restrictedToMinimumLevel: LogEventLevel.Information, columnOptions: options);
    }

    #endregion
}
