using Aldavo.Labs.Beehive.QueenBee.Abstractions;

namespace Beehive.Example;

/// <summary>
/// The WorkerBee of this beehive
/// </summary>
public class HoneyWorkerBee : WorkerBee
{
    public HoneyWorkerBee(IServiceProvider globalProvider) : base(globalProvider) { }
}
