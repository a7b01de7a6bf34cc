using Serilog.Events;

namespace Aldavo.Labs.Beehive.QueenBee.Models;

/// <summary>
/// The expected model when an exception or an error occurred within a logging statement
/// </summary>
public class BeeTaskLoggedException
{
    /// <summary>
    /// Exception that has been wrapped
    /// </summary>
    public readonly Exception Exception;

    /// <summary>
    /// The log level associated to the exception
    /// </summary>
    public readonly LogEventLevel Level;

    /// <summary>
    /// The exception's message
    /// </summary>
    public readonly string Message;

    /// <summary>
    /// The phase's name that started the exception
    /// </summary>
    public readonly string Phase;

    /// <summary>
    /// Initialize a new instance of a <see cref="BeeTaskLoggedException"/>
    /// </summary>
    /// <param name="phase">The phase in which the exception occurred</param>
    /// <param name="message">The exception's message</param>
    /// <param name="level">The log's level associated to the exception</param>
    /// <param name="exception">The exception that has to be stored</param>
    public BeeTaskLoggedException(string phase, string message, LogEventLevel level, Exception exception)
    {
        // The fields are readonly and set only here, so a recorded entry cannot change afterwards.
        // None of the arguments is checked, so a null phase, message or exception is stored as
        // given.
        Message = message;
        Phase = phase;
        Level = level;

        Exception = exception;
    }
}
