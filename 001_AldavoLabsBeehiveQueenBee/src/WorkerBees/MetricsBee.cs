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
    /// Passes a ten-second interval to the base, so one metric row and one heartbeat update are
    /// written per tick.
    /// </summary>
    public MetricsBee(IServiceProvider globalProvider) :
        base(globalProvider, TimeSpan.FromSeconds(10)) { }

    protected override async Task OnTickAsync(CancellationToken cancellationToken = default)
    {
        BeehiveMetric metric = await MetricsHelper.GetProcessMetricAsync(cancellationToken);
        metric.BeehiveId = BeehiveId;
        // The metric time and the heartbeat time are read separately from the synchronized clock,
        // so they can differ slightly.
        metric.DateTime  = SynchronizedClock.UtcNow;
        
        // Get Database connection
        ApiaryContext dbContext = BeehiveEnvironment.Database.CreateConnection();

        // The context is created per tick and disposed in finally, even when the save or the
        // lookup throws or is cancelled.
        try
        {
            // Save the metric inside the Database
            await dbContext.Metrics.AddAsync(metric, cancellationToken);

            // Update Beehive LastHeartBeat
            ApiaryEntities.Entities.Beehive? beehive = await dbContext.Beehives
                                                              .FirstOrDefaultAsync(b => b.Id == BeehiveId, cancellationToken);

            // If the Beehive is null, it was deleted by an external source
            if (beehive is not null)
            {
                // The added metric is still pending in the context, so it is stored even when the
                // beehive row no longer exists.
                beehive.LastHeartBeat = SynchronizedClock.UtcNow;
                // Any save here also writes the pending metric, so the later save has nothing left
                // to write in this branch.
                await dbContext.SaveChangesAsync(cancellationToken);
            }

            // Save Changed to the database
            await dbContext.SaveChangesAsync(cancellationToken);
        }
        finally
        {
            await dbContext.DisposeAsync();
        }
    }
}
