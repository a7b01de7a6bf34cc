using Microsoft.Extensions.Hosting;
using Aldavo.Labs.Beehive.ApiaryEntities.Entities;
using Aldavo.Labs.Beehive.QueenBee.Core;
using Aldavo.Labs.Beehive.QueenBee.Interfaces;
using Aldavo.Labs.Beehive.QueenBee.Logger;

namespace Aldavo.Labs.Beehive.QueenBee.Abstractions;

/// <summary>
///  Defines a worker bee that executes a method at a defined interval. 
/// </summary>
public abstract class TirelessWorkerBee : WorkerBee, ITirelessWorkerBee
{
    
    /// <summary>
    ///     Minimum value allowed for ActionTick
    /// </summary>
    public static readonly TimeSpan MinimumTick = BeehiveEnvironment.TirelessWorkerBeeMinimumTick;
    
    /// <summary>
    ///     Default Value for ActionTick
    /// </summary>
    public static readonly TimeSpan DefaultTick = BeehiveEnvironment.TirelessWorkerBeeDefaultTick;

    /// <summary>
    /// Holds the running tick so the loop can skip a new tick while the previous one is still
    /// running.
    /// </summary>
    private Task? _executingTick;

    /// <inheritdoc cref="ITirelessWorkerBee.ActionTick"/>
    public TimeSpan ActionTick { get; }
    
    /// <summary>
    ///     .ctor
    /// </summary>
    /// <param name="globalProvider">The Global ServiceProvider</param>
    /// <param name="actionTick">Tick Interval</param>
    protected TirelessWorkerBee(IServiceProvider globalProvider, TimeSpan? actionTick = null) : base(globalProvider)
    {
        // Null means the 30 s default; any value under 10 s is replaced by the default rather than
        // raised to the minimum, e.g. 5 s becomes 30 s.
        ActionTick = actionTick ?? DefaultTick;

        if (ActionTick < MinimumTick)
        {
            Logger.Warning(
                $"Defined ActionTick {ActionTick} is lower then the minimum defined ActionTick {MinimumTick}. " +
                $"{nameof(BeehiveInstance)} will continue, setting the default tick instead the provided one."
            );

            ActionTick = DefaultTick;
        }
    }

    /// <summary>
    ///     Tick Method called at a defined interval.
    /// </summary>
    /// <param name="cancellationToken">Token used for cancellation operation</param>
    protected abstract Task OnTickAsync(
        CancellationToken cancellationToken = default
    );

    /// <summary>
    ///     Set WorkerBee in an execution loop.
    /// </summary>
    /// <param name="cancellationToken">Token used for cancellation operation</param>
    protected sealed override async Task OnFlyingAsync(
        CancellationToken cancellationToken = default
    )
    {
        // Ticks are started without being awaited, so a slow tick does not push back the schedule;
        // ticks that would overlap are skipped instead.
        while (!cancellationToken.IsCancellationRequested)
        {
            // Check if the previous tick is still running
            if (_executingTick is { IsCompleted: false })
                Logger.Warning(
                    $"{nameof(BeehiveInstance)} is trying to execute a tick, but the previous tick " +
                    "has not been completed yet. Skipping tick executing"
                );
            else
                _executingTick = ExecuteTickAsync(cancellationToken);

            // Cancellation makes this delay throw, so the loop ends by throwing
            // TaskCanceledException to the caller rather than by the while check.
            await Task.Delay(ActionTick, cancellationToken);
        }
    }

    /// <summary>
    ///     Execute a Tick
    /// </summary>
    /// <param name="cancellationToken">Token used for cancellation operation</param>
    private async Task ExecuteTickAsync(
        CancellationToken cancellationToken = default
    )
    {
        try
        {
            await OnTickAsync(cancellationToken);
        }
        catch (TaskCanceledException e)
        {
            Logger.Warning(e, "Unhandled TaskCanceled Exception has been thrown");
        }
        catch (Exception e)
        {
            Logger.Fatal(e, $"An unhandled exception occurred while {nameof(WorkerBee)} is Flying");
        }
        finally
        {
            // Clearing the field lets the next loop pass start a tick even if the field still held
            // a completed task.
            _executingTick = null;
        }
    }
}
