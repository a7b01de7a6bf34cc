using Aldavo.Labs.Beehive.QueenBee.Interfaces;
using Aldavo.Labs.Beehive.QueenBee.Models;
using Serilog;
using Serilog.Events;

namespace Aldavo.Labs.Beehive.QueenBee.Logger;

/// <summary>
/// An helper to log statistics on a specific phase of the code
/// </summary>
public class PhaseLogger : IDisposable
{
    #region Private fields and properties, Constructor

    /// <summary>
    /// The bee task that owns this logger
    /// </summary>
    private readonly IBeeTask _beeTask;

    /// <summary>
    /// The logger associated to the phase
    /// </summary>
    private readonly ILogger _logger;

    /// <summary>
    /// The log level used to log start and end
    /// </summary>
    private readonly LogEventLevel _statsLogLevel;
    
    /// <summary>
    /// The dispose status
    /// </summary>
    private bool _isDisposed;

    /// <summary>
    /// Gets the display name of the phase
    /// </summary>
    protected readonly string DisplayName;
    
    /// <summary>
    /// The start time of the phase
    /// </summary>
    private readonly DateTime _startTime = DateTime.Now;

    /// <summary>
    /// Construction writes the start entry right away, so a phase is timed and logged from the
    /// moment it is created.
    /// </summary>
    public PhaseLogger(ILogger logger, IBeeTask beeTask, string name, PhaseLogger? parentLogger = null, LogEventLevel? statsLoggerLevel = null, string? startMessage = null)
    {
        // For example, root "Import" gives "[ Import ]", a child "Load" gives "[ Import ] ->
        // Load", and its child "Parse" gives "[ Import ] -> Load -> Parse".
        DisplayName = parentLogger is null ? $"[ {name} ]" : $"{parentLogger.DisplayName} -> {name}";
        // Sub phases wrap this logger. Their ForContext with the same property name replaces Phase
        // with the longer path.
        _logger = logger.ForContext(BeehiveLogger.PhaseField, DisplayName);
        _beeTask = beeTask;

        _statsLogLevel = statsLoggerLevel ?? LogEventLevel.Information;

        // The start entry goes through Write, so an empty start message is logged as "Unhandled
        // Exception".
        Write(_statsLogLevel, null, startMessage ?? "Start");
    }

    #endregion

    #region ForPhase methods

    /// <summary>
    /// Create a new sub phase logger associated to this one
    /// </summary>
    /// <param name="name">The new phase logger name</param>
    /// <returns>The new sub phase logger</returns>
    public PhaseLogger ForPhase(string name)
    {
        // The child does not inherit this phase's stats level; it falls back to Information.
        return new PhaseLogger(_logger, _beeTask, name, this);
    }

    /// <summary>
    /// Create a new sub phase logger associated to this one
    /// </summary>
    /// <param name="name">The new phase logger name</param>
    /// <param name="statsLoggerLevel">The log level used to log start and end</param>
    /// <returns>The new sub phase logger</returns>
    public PhaseLogger ForPhase(string name, LogEventLevel statsLoggerLevel)
    {
        return new PhaseLogger(_logger, _beeTask, name, this, statsLoggerLevel);
    }

    /// <summary>
    /// Create a new sub phase logger associated to this one
    /// </summary>
    /// <param name="name">The new phase logger name</param>
    /// <param name="startMessage">The message to register in the logger with the start message</param>
    /// <param name="statsLoggerLevel">The log level used to log start and end</param>
    /// <returns>The new sub phase logger</returns>
    public PhaseLogger ForPhase(string name, string startMessage, LogEventLevel statsLoggerLevel = LogEventLevel.Information)
    {
        return new PhaseLogger(_logger, _beeTask, name, this, statsLoggerLevel, startMessage);
    }

    #endregion

    #region Counter method

    /// <summary>
    /// Start a new counter associated to this phase
    /// </summary>
    /// <param name="name">The counter name</param>
    /// <param name="totalElementsCount">The expected amount of elements to process</param>
    /// <returns>The started counter</returns>
    public PhaseLoggerCounter StartCounter(string name, int totalElementsCount)
    {
        // The counter logs through this phase, so its writes throw once this phase is disposed.
        return new PhaseLoggerCounter(this, name, totalElementsCount);
    }

    #endregion

    #region Write and methods

    /// <summary>
    /// The private writer
    /// </summary>
    /// <param name="logLevel">Log level</param>
    /// <param name="exception">The exception that must be recorded with the log</param>
    /// <param name="message">The message to log</param>
    /// <exception cref="ObjectDisposedException">Exception thrown if the object has already been disposed</exception>
    private void Write(LogEventLevel logLevel, Exception? exception, string message)
    {
        // Check if the logger is disposed
        if (_isDisposed) throw new ObjectDisposedException($"PhaseLogger has been disposed for {DisplayName}");

        // Write the log
        var localMessage = GetMessageContent(message);
        // From Warning up, the entry is always recorded on the task, even without an exception.
        // The recorded exception is a new one carrying the logged text, with the original,
        // possibly null, as its inner exception.
        if (logLevel >= LogEventLevel.Warning)
        {
            var loggedException = new Exception(localMessage, exception);
            // The task receives the raw message, which may be empty, while the wrapper and the log
            // entry use the substituted text.
            _beeTask.AddLoggedException(DisplayName, message, logLevel, loggedException);
            // The log entry carries the original exception, not the wrapper.
            _logger.Write(logLevel, exception, localMessage);
            return;
        }
        
        // Below Warning, the task records an entry only when an exception is given, and that
        // exception is stored unwrapped.
        if (exception is null)
            _logger.Write(logLevel, localMessage);
        else
        {
            _beeTask.AddLoggedException(DisplayName, message, logLevel, exception);
            _logger.Write(logLevel, exception, localMessage);
        }
    }

    private static string GetMessageContent(string? message)
    {
        // A null or empty message at any level is logged as "Unhandled Exception".
        return string.IsNullOrEmpty(message) ? "Unhandled Exception" : message;
    }

    /// <summary>
    /// A Debug Write to the underlying logger
    /// </summary>
    /// <param name="message">The debug message</param>
    public void Debug(string message)
    {
        Debug(null, message);
    }
    /// <summary>
    /// A Debug Write to the underlying logger
    /// </summary>
    /// <param name="exception">The exception associated to the log, can be NULL</param>
    /// <param name="message">The debug message</param>
    public void Debug(Exception? exception, string message)
    {
        Write(LogEventLevel.Debug, exception, message);
    }
    /// <summary>
    /// A Information Write to the underlying logger
    /// </summary>
    /// <param name="message">The information message</param>
    public void Information(string message)
    {
        Information(null, message);
    }
    /// <summary>
    /// A Information Write to the underlying logger
    /// </summary>
    /// <param name="exception">The exception associated to the log, can be NULL</param>
    /// <param name="message">The information message</param>
    public void Information(Exception? exception, string message)
    {
        Write(LogEventLevel.Information, exception, message);
    }
    /// <summary>
    /// A Warning Write to the underlying logger
    /// </summary>
    /// <param name="message">The warning message</param>
    public void Warning(string message)
    {
        Warning(null, message);
    }
    /// <summary>
    /// A Warning Write to the underlying logger
    /// </summary>
    /// <param name="exception">The exception associated to the log, can be NULL</param>
    /// <param name="message">The warning message</param>
    public void Warning(Exception? exception, string message)
    {
        Write(LogEventLevel.Warning, exception, message);
    }
    /// <summary>
    /// A Error Write to the underlying logger
    /// </summary>
    /// <param name="message">The error message</param>
    public void Error(string message)
    {
        Error(null, message);
    }
    /// <summary>
    /// A Error Write to the underlying logger
    /// </summary>
    /// <param name="exception">The exception associated to the log, can be NULL</param>
    /// <param name="message">The error message</param>
    public void Error(Exception? exception, string message)
    {
        Write(LogEventLevel.Error, exception, message);
    }
    /// <summary>
    /// A Fatal Write to the underlying logger
    /// </summary>
    /// <param name="message">The fatal message</param>
    public void Fatal(string message)
    {
        Fatal(null, message);
    }
    /// <summary>
    /// A Fatal Write to the underlying logger
    /// </summary>
    /// <param name="exception">The exception associated to the log, can be NULL</param>
    /// <param name="message">The fatal message</param>
    public void Fatal(Exception? exception, string message)
    {
        Write(LogEventLevel.Fatal, exception, message);
    }

    #endregion

    #region Dispose method

    /// <summary>
    /// Execute memory cleanup
    /// </summary>
    public void Dispose()
    {
        // The first call writes the end entry and marks the phase disposed. Later calls pass false
        // and do nothing. Child phases and counters are not disposed here.
        Dispose(!_isDisposed);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Execute cleanup when the process is disposed
    /// </summary>
    /// <param name="disposing">Current dispose status</param>
    private void Dispose(bool disposing)
    {
        // Only process the first run
        if (!disposing) return;

        // Logs the phase ends
        var duration = DateTime.Now - _startTime;
        // This must run before the flag is set, because Write throws once the phase is disposed.
        // The duration prints as a TimeSpan, for example "00:01:02.5000000".
        Write(_statsLogLevel, null, $"Ends after {duration}");
        
        // Update status
        _isDisposed = true;
    }

    #endregion
}
