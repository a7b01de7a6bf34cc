using Aldavo.Labs.Beehive.ApiaryEntities;
using Aldavo.Labs.Beehive.ApiaryEntities.Entities;
using Aldavo.Labs.Beehive.QueenBee.Core.Abstractions;

namespace Aldavo.Labs.Beehive.QueenBee.Core.Services;

/// <summary>
/// <para>Handle current datetime of the app, locally and remotely.</para>
/// <para>Time may be altered due to excessive delay of tasks,
/// such instance fix DateTime by getting current Timestamp directly from Database</para>
/// </summary>
public class SynchronizedClock : AsyncInitializingService
{
  private DateTime? _initialContextTimeStamp;

  private DateTime? _serviceStartTime;

  /// <summary>
  /// <para>Current synchronized UTC Timestamp</para>
  /// <para>Time is recalculated each time such property is accessed</para>
  /// </summary>
  public DateTime UtcNow
  {
    get
    {
      try
      {
        // Elapsed local time since the last Refresh is added to the database time read then; for
        // example, a database time of 10:00:00 plus 90 local seconds gives 10:01:30.
        double differenceInSeconds = (DateTime.UtcNow - _serviceStartTime!.Value).TotalSeconds;
        DateTime utcNow = _initialContextTimeStamp!.Value;
        utcNow = utcNow.AddSeconds(differenceInSeconds);
        return utcNow;
      }
      catch
      {
        // Reached when Refresh has never completed, because a null nullable's Value throws and
        // that exception is replaced here.
        throw new Exception("SynchronizedClock has not been initialized correctly");
      }
    }
  }

  /// <summary>
  /// <para>Maximum time interval that still ensures that a Bee is working correctly</para>
  /// <para>Such period is obtained by subtracting ActiveBeehiveHeartBeatThreshold</para>
  /// </summary>
  public DateTime ActiveBeehiveHeartBeatThreshold => UtcNow.Subtract(BeehiveEnvironment.ActiveBeehiveHeartBeatThreshold);

  /// <summary>
  /// <para>Initialize service on application startup</para>
  /// </summary>
  protected override Task InitializeAsync() => Refresh();

  /// <summary>
  /// <para>Refresh service with actual Database time</para>
  /// </summary>
  public async Task Refresh()
  {
    await using ApiaryContext dbContext = BeehiveEnvironment.Database.CreateConnection();
    // Read from the database first and local time taken right after, so the query's own duration
    // is not counted as elapsed time.
    _initialContextTimeStamp = await dbContext.GetContextTimeStamp();
    _serviceStartTime = DateTime.UtcNow;
  }
}
