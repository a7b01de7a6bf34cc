using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Aldavo.Labs.Beehive.ApiaryEntities.Entities;
using Aldavo.Labs.Beehive.QueenBee.Core;

namespace Aldavo.Labs.Beehive.QueenBee.Helpers;

/// <summary>
/// The <see cref="MetricsHelper"/> implements various methods and utilities the easy to collect advanced metrics about
/// the current worker process.
/// </summary>
internal static partial class MetricsHelper
{
    /// <summary>
    /// Collect the current <see cref="BeehiveMetric"/> regarding the current worker process.
    /// </summary>
    /// <param name="cancellationToken">If need to cancel the current action</param>
    /// <returns>The Collected <see cref="BeehiveMetric"/></returns>
    public static async Task<BeehiveMetric> GetProcessMetricAsync(CancellationToken cancellationToken = default)
    {
        // The memory status must be refreshed first, or the totals below would keep the values
        // from the previous reading.
        BeehiveEnvironment.HardwareInfo.RefreshMemoryStatus();
        // The unsigned hardware readings are cast to long to fit the entity; the working set is
        // the current process's memory in bytes.
        return new BeehiveMetric
        {
            TotalPhysicalMemory = (long)BeehiveEnvironment.HardwareInfo.MemoryStatus.TotalPhysical,
            FreePhysicalMemory  = (long)BeehiveEnvironment.HardwareInfo.MemoryStatus.AvailablePhysical,

            PhysicalMemoryUsage = Process.GetCurrentProcess().WorkingSet64,
            CpuUsage            = await GetCpuUsagePercentageAsync(cancellationToken)
        };
    }
}
