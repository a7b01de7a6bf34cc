using Serilog.Events;

namespace Aldavo.Labs.Beehive.QueenBee.Logger;

/// <summary>
/// A logger native helper that helps to track counters related to a specific phase
/// </summary>
public class PhaseLoggerCounter : IDisposable
{
    #region Private fields and property

    /// <summary>
    /// The linked phase logger
    /// </summary>
    private readonly PhaseLogger _logger;
    
    /// <summary>
    /// Gets the counter name
    /// </summary>
    public readonly string Name;

    /// <summary>
    /// The current count
    /// </summary>
    public int CurrentCount { get; private set; }

    /// <summary>
    /// The expected total count
    /// </summary>
    public int TotalElementsCount { get; private set; }

    /// <summary>
    /// The dispose status
    /// </summary>
    private bool _isDisposed;

    /// <summary>
    /// The start time of the phase
    /// </summary>
    private readonly DateTime _startOn = DateTime.Now;

    /// <summary>
    /// Initialize a new instance of a <see cref="PhaseLoggerCounter"/>
    /// </summary>
    /// <param name="logger">Linked phase logger</param>
    /// <param name="name">Name to apply to the counter</param>
    /// <param name="totalElementsCount">The expected amount of element to process</param>
    /// <param name="startFrom">The initial start value of the counter. Default is ZERO</param>
    public PhaseLoggerCounter(PhaseLogger logger, string name, int totalElementsCount, int? startFrom = 0)
    {
        _logger = logger;
        Name = name;
        TotalElementsCount = totalElementsCount;

        // A null start value is treated as zero.
        CurrentCount = startFrom ?? 0;
    }

    #endregion

    #region Update counter methods

    /// <summary>
    /// Update the total count element and log that the counter has been updated
    /// </summary>
    /// <param name="totalElementsCount">The amount of lement a count should reach</param>
    public void UpdateTotalElementsCount(int totalElementsCount)
    {
        // Unlike UpdateCurrentCount, this does not check the counter's own disposal; it only fails
        // if the phase is disposed.
        TotalElementsCount = totalElementsCount;
        LogCounterProgress();
    }

    /// <summary>
    /// Update the current count element
    /// </summary>
    /// <param name="currentCount">The new current count</param>
    /// <exception cref="ObjectDisposedException">Exception thrown if the object has already been disposed</exception>
    public void UpdateCurrentCount(int currentCount)
    {
        if (_isDisposed) throw new ObjectDisposedException($"PhaseLoggerCounter has been disposed for {Name}");

        // There is no range check, so the count may go below zero or above the total.
        CurrentCount = currentCount;
        LogCounterProgress();
    }

    /// <summary>
    /// A helper that helps to update the counter of 1 element
    /// </summary>
    public void Increment()
    {
        Increment(1);
    }

    /// <summary>
    /// A helper that helps to update the counter of <paramref name="incrementBy"/> elements
    /// </summary>
    /// <param name="incrementBy">The amount of element to add to the counter</param>
    public void Increment(int incrementBy)
    {
        // Addition is unchecked by default, so passing int.MaxValue wraps to a negative count.
        UpdateCurrentCount(CurrentCount + incrementBy);
    }
    
    /// <summary>
    /// A helper that helps to update the counter of 1 element
    /// </summary>
    public void Decrement()
    {
        Decrement(1);
    }

    /// <summary>
    /// A helper that helps to update the counter of <paramref name="decrementBy"/> elements
    /// </summary>
    /// <param name="decrementBy">The amount of element to subtract from the counter</param>
    public void Decrement(int decrementBy)
    {
        UpdateCurrentCount(CurrentCount - decrementBy);
    }

    /// <summary>
    /// Write log with the counter progress
    /// </summary>
    private void LogCounterProgress()
    {
        // Every update writes one Information entry, so 1000 increments give 1000 entries. An
        // example entry is "Rows : 3 / 10".
        _logger.Information($"{Name} : {CurrentCount} / {TotalElementsCount}");
    }

    #endregion

    #region Dispose method

    /// <summary>
    /// Execute memory cleanup
    /// </summary>
    public void Dispose()
    {
        // The first call writes the summary and marks the counter disposed. Later calls do
        // nothing.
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
        var duration = DateTime.Now - _startOn;
        // This must be written before the flag is set. If the phase is already disposed, this
        // throws and the counter stays undisposed, so dispose the counter before its phase.
        _logger.Information($"{Name} stopped after {duration} : {CurrentCount} / {TotalElementsCount}");
        
        // Update status
        _isDisposed = true;
    }

    #endregion
}
