using Aldavo.Labs.Beehive.QueenBee.Core.Services;
using Serilog;

namespace Aldavo.Labs.Beehive.QueenBee.Core.Logger;

/// <summary>
/// <para>Prepare a named instance of ILogger, dynamically generated through BeehiveStorage instance</para>
/// </summary>
public class BeehiveLoggerProvider
{
  private readonly Guid _beehiveId;

  public BeehiveLoggerProvider(BeehiveService beehiveStorage)
  {
    // Read once at construction, so every logger from this provider is tagged with the same
    // beehive id.
    _beehiveId = beehiveStorage.Id;
  }

  /// <summary>
  /// <para>Generate a Named Logger with specified custom path</para>
  /// </summary>
  /// <param name="name">Logger Name</param>
  /// <param name="path">A sequence of strings that defines the custom logger path</param>
  public ILogger CreateLogger(string name, params string[] path)
  {
    // Loggers from this provider always carry BeehiveId unless the service id is the empty Guid.
    return BeehiveLogger.CreateLogger(_beehiveId, name, path);
  }

  /// <summary>
  /// <para>Generate a Typed Logger with specified custom path</para>
  /// </summary>
  /// <param name="name">Logger Name</param>
  /// <param name="path">A sequence of strings that defines the custom logger path</param>
  public ILogger CreateLogger<T>(string name, params string[] path)
  {
    return BeehiveLogger.CreateLogger<T>(_beehiveId, name, path);
  }

  /// <summary>
  /// Instance logger creator
  /// You need to specify the last path parameter do distinguish
  /// logger instance from the other ones writing the second log
  /// file.
  /// </summary>
  public ILogger CreateLogger(Type contextType, string name, params string[] path)
  {
    return BeehiveLogger.CreateLogger(contextType, _beehiveId, name, path);
  }
}
