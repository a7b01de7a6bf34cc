using Microsoft.Extensions.Hosting;

namespace Aldavo.Labs.Beehive.QueenBee.Interfaces;

/// <summary>
/// Redeclares IHostedService and IDisposable, which IWorkerBee already includes.
/// </summary>
public interface ITirelessWorkerBee : IWorkerBee, IHostedService, IDisposable
{
    /// <summary>
    /// Action woke duration
    /// </summary>
    public TimeSpan ActionTick { get; }
}
