using Serilog.Events;

namespace Aldavo.Labs.Beehive.QueenBee.Core.Models;

/// <summary>
/// <para>Representation of an exception captured throughout the execution of a Task Instance.</para>
/// <para>Such instance contains all the required information to catch either who generated the exception
/// and at what stage of execution.</para>
/// </summary>
public class LoggedException
{
  /// <summary>
  /// The message is passed separately and is not read from the exception, so callers choose the
  /// text to log.
  /// </summary>
  public LoggedException(
    string phase,
    string message,
    LogEventLevel level,
    Exception exception)
  {
    // All four fields are readonly, so the captured phase, level and message stay as they were
    // when logged.
    Message = message;
    Phase = phase;
    Level = level;
    Exception = exception;
  }

  /// <summary>
  /// <para>The captured exception</para>
  /// </summary>
  public readonly Exception Exception;

  /// <summary>
  /// <para>Log severity level the exception was captured with</para>
  /// </summary>
  public readonly LogEventLevel Level;

  /// <summary>
  /// <para>Original exception message</para>
  /// </summary>
  public readonly string Message;

  /// <summary>
  /// <para>Phase of execution the exception occurred at</para>
  /// </summary>
  public readonly string Phase;
}
