using Serilog;
using Serilog.Events;
using Serilog.Formatting.Json;
using Serilog.Sinks.File;
using Serilog.Sinks.MSSqlServer;

namespace Aldavo.Labs.Beehive.QueenBee.Core.Logger;

/// <summary>
/// Every logger writes to the console when interactive, to the global error file and to SQL Server;
/// named loggers also get their own verbose and error files.
/// </summary>
public static class BeehiveLogger
{
  /// <summary>
  /// Global Logger Name
  /// </summary>
  internal const string GlobalLoggerName = "_Global";

  /// <summary>
  /// Console Output formatting template
  /// </summary>
  internal const string ConsoleOutputTemplate = "[{Timestamp:HH:mm:ss} {LoggerName} {Level:u3}] {Phase} {Message:lj}{NewLine}{Exception}";

  /// <summary>
  /// Global File Output formatting template
  /// </summary>
  internal const string GlobalFileOutputTemplate = "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{LoggerName}<{SourceContext}>] [{Level:u3}] {Phase} {Message:lj}{NewLine}{Exception}";

  /// <summary>
  /// File logger Output formatting template
  /// </summary>
  internal const string JobFileOutputTemplate = "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Phase} {Message:lj}{NewLine}{Exception}";

  /// <summary>
  /// When true, log events below Error level are suppressed.
  /// </summary>
  public static bool Silence { get; set; }

  /// <summary>
  /// <para>Logs global path folder</para>
  /// </summary>
  private static readonly string LogFolder = Path.Combine(
    AppDomain.CurrentDomain.BaseDirectory,
    "logs");

  private static ILogger? _globalLogger;

  /// <summary>
  /// <para>Return global logger for the application</para>
  /// </summary>
  public static ILogger GetGlobalLogger()
  {
    // Created on first use and reused afterwards; the empty Guid keeps BeehiveId off its events.
    return _globalLogger ??= GetDefaultConfiguration(Guid.Empty, GlobalLoggerName)
      .CreateLogger();
  }

  /// <summary>
  /// Generic-type logger creator
  /// You need to specify the last path parameter do distinguish
  /// logger instance from the other ones writing the second log
  /// file.
  /// </summary>
  public static ILogger CreateLogger<T>(string name, params string[] path)
  {
    return CreateLogger(typeof(T), Guid.Empty, name, path);
  }

  /// <summary>
  /// Generic-type logger creator
  /// You need to specify the last path parameter do distinguish
  /// logger instance from the other ones writing the second log
  /// file.
  /// </summary>
  public static ILogger CreateLogger<T>(Guid beehiveId, string name, params string[] path)
  {
    return CreateLogger(typeof(T), beehiveId, name, path);
  }

  /// <summary>
  /// Instance logger creator
  /// You need to specify the last path parameter do distinguish
  /// logger instance from the other ones writing the second log
  /// file.
  /// </summary>
  public static ILogger CreateLogger(Type contextType, Guid beehiveId, string name, params string[] path)
  {
    return CreateLogger(beehiveId, name, path).ForContext(contextType);
  }

  /// <summary>
  /// Simple logger creator;
  /// You need to specify the last path parameter do distinguish
  /// logger instance from the other ones writing the second log
  /// file.
  /// </summary>
  public static ILogger CreateLogger(Guid beehiveId, string name, params string[] path)
  {
    return GetDefaultConfiguration(beehiveId, name, path)
      .CreateLogger();
  }

  internal static LoggerConfiguration GetDefaultConfiguration(Guid beehiveId, string name, params string[] path)
  {
    // The name becomes the last path element, which ConfigureDefault reads back as the logger
    // name; the earlier elements pick the log subfolder.
    return new LoggerConfiguration()
      .ConfigureDefault(beehiveId, path.Concat(new[] { name }).ToArray());
  }

  public static LoggerConfiguration ConfigureDefault(this LoggerConfiguration configuration, Guid beehiveId, params string[] path)
  {
    // An empty path falls back to the global name, which switches on the global file sinks below.
    string name = path.LastOrDefault() ?? GlobalLoggerName;

    // Checked per event, so changing Silence affects loggers already created.
    configuration.Filter.ByExcluding(@event => Silence && @event.Level < LogEventLevel.Error);

    configuration.Enrich.FromLogContext();
    configuration.Enrich.WithProperty("LoggerName", name);

    // The empty Guid marks no beehive, and then the property is left off.
    if (beehiveId != Guid.Empty)
      configuration.Enrich.WithProperty("BeehiveId", beehiveId);

    configuration.MinimumLevel.Debug();
    // Framework namespaces are raised to Warning so their Debug and Information traffic stays out
    // while the application's own Debug events still pass.
    configuration.MinimumLevel.Override("Microsoft", LogEventLevel.Warning);
    configuration.MinimumLevel.Override("System", LogEventLevel.Warning);

    if (Environment.UserInteractive)
    {
      configuration.WriteTo.Console(
        BeehiveEnvironment.Current.IsService
          ? LogEventLevel.Information
          : LogEventLevel.Debug,
        outputTemplate: ConsoleOutputTemplate);
    }

    // Non-global loggers get per-job files under their own path; the global one writes to the root
    // log folder.
    if (name != GlobalLoggerName)
    {
      configuration.WriteTo.File(
        "_Verbose",
        path,
        LogEventLevel.Information,
        RollingInterval.Day,
        JobFileOutputTemplate);

      configuration.WriteTo.File(
        "_Errors",
        path,
        LogEventLevel.Error,
        outputTemplate: JobFileOutputTemplate);
    }
    else
    {
      configuration.WriteTo.File(
        GlobalLoggerName,
        null,
        LogEventLevel.Information,
        RollingInterval.Day,
        GlobalFileOutputTemplate);
    }

    // Errors from every logger also go to one shared file, which shared: true below lets several
    // processes write.
    configuration.WriteTo.File(
      "_GlobalErrors",
      null,
      LogEventLevel.Error,
      outputTemplate: GlobalFileOutputTemplate);

    configuration.UseSqlServerSink();
    return configuration;
  }
  
  private static void File(
    this Serilog.Configuration.LoggerSinkConfiguration sinkConfiguration,
    string fileName,
    string[]? path = null,
    LogEventLevel restrictedToMinimumLevel = LogEventLevel.Verbose,
    RollingInterval rollingInterval = RollingInterval.Infinite,
    string outputTemplate = GlobalFileOutputTemplate)
  {
    // Serilog inserts the date before the extension when rolling, so "_Verbose" with daily rolling
    // ends as "_Verbose-<date>.log".
    string fileNameToApp = rollingInterval != RollingInterval.Infinite
      ? fileName + "-.log"
      : fileName + ".log";

    // LogFolder is rooted, so Path.Combine discards AssemblyName before it and the path starts at
    // the base directory logs folder.
    string finalLogPath = Path.Combine(
      BeehiveEnvironment.Identity.AssemblyName,
      LogFolder,
      Path.Combine(path ?? Array.Empty<string>()),
      fileNameToApp);

    // Limited to 1 GiB per file, 1024 * 1024 * 1024, with writing stopping at the limit as
    // rollOnFileSizeLimit is false; at most 31 files are kept.
    sinkConfiguration.File(
      finalLogPath,
      restrictedToMinimumLevel,
      outputTemplate,
      fileSizeLimitBytes: 1024 * 1024 * 1024,
      rollOnFileSizeLimit: false,
      shared: true,
      rollingInterval: rollingInterval,
      retainedFileCountLimit: 31);
  }

  private static void UseSqlServerSink(this LoggerConfiguration configuration)
  {
    // Interactive development runs skip the database sink; services log to it even in development.
    if (BeehiveEnvironment.Current.IsDevelopment && !BeehiveEnvironment.Current.IsService)
      return;

    var sinkOptions = new MSSqlServerSinkOptions
    {
      TableName = "__Logs",
      AutoCreateSqlTable = true
    };

    var columnOptions = new ColumnOptions
    {
      DisableTriggers = true,
      LogEvent =
      {
        ExcludeAdditionalProperties = true,
        ExcludeStandardColumns = true
      }
    };

    // Message template and properties are dropped; only the listed extra columns carry event
    // properties.
    columnOptions.Store.Remove(StandardColumn.MessageTemplate);
    columnOptions.Store.Remove(StandardColumn.Properties);
    columnOptions.AdditionalColumns = new List<SqlColumn>
    {
      new("SourceContext", System.Data.SqlDbType.NVarChar, true, -1),
      new("LoggerName", System.Data.SqlDbType.NVarChar, true, -1),
      new("Phase", System.Data.SqlDbType.NVarChar, true, -1),
      new("BeehiveId", System.Data.SqlDbType.UniqueIdentifier, true),
      new("Notified", System.Data.SqlDbType.Bit, true),
    };
    columnOptions.TimeStamp.ConvertToUtc = true;

    configuration.WriteTo.MSSqlServer(
      BeehiveEnvironment.Database.ConnectionString,
      sinkOptions,
      restrictedToMinimumLevel: LogEventLevel.Information,
      columnOptions: columnOptions);
  }
} // End Class
