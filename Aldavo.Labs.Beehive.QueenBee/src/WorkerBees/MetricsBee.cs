using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Aldavo.Labs.Beehive.ApiaryEntities;
using Aldavo.Labs.Beehive.ApiaryEntities.Entities;
using Aldavo.Labs.Beehive.QueenBee.Abstractions;
using Aldavo.Labs.Beehive.QueenBee.Attributes;
using Aldavo.Labs.Beehive.QueenBee.Core;
using Aldavo.Labs.Beehive.QueenBee.Helpers;

namespace Aldavo.Labs.Beehive.QueenBee.WorkerBees;

/// <summary>
/// The <see cref="IWorkerBee"/> service responsible with the collection and management of beehive metrics.
/// </summary>
[InternalWorkerBee]
[BeeDescriptor(
    Name        = "MetricsBee",
    Description = "Send Beehive HeartBeat and some Metrics related to CPU and RAM usage"
)]
public class MetricsBee : TirelessWorkerBee
{
    /// <summary>
    /// Passes the ten-second heartbeat tick to the base, so one metric row and one heartbeat update
    /// are written per tick.
    /// </summary>
    public MetricsBee(IServiceProvider globalProvider) :
        base(globalProvider, BeehiveEnvironment.HeartBeatTick) { }

    protected override async Task OnTickAsync(CancellationToken cancellationToken = default)
    {
        // The heartbeat and the metrics go to GroundControl, which stores them for this instance
        await GroundControlConnector.SendHeartBeatAsync();
        await GroundControlConnector.SendMetricsAsync();
    }
}
