using Universe.CpuUsage;

namespace Aldavo.Labs.Beehive.QueenBee.Abstractions;

public abstract partial class BeeTask<TParams>
{
    /// <summary>
    /// CPU percentage used by the process since the task was created, over all the processors
    /// </summary>
    private double GetCpuUsage()
    {
        var cpuUsageNow = CpuUsage.GetByProcess();
        var elapsedMilliseconds = (DateTime.UtcNow - StartTime).TotalMilliseconds;
        if (cpuUsageNow is null || _cpuUsageOnStart is null || elapsedMilliseconds <= 0)
            return 0;

        var cpuUsedMilliseconds = (cpuUsageNow.Value.Total - _cpuUsageOnStart.Value.Total).TotalMilliseconds;
        return cpuUsedMilliseconds / (Environment.ProcessorCount * elapsedMilliseconds) * 100;
    }
}
