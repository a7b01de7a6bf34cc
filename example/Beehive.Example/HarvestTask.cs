/*
 * Declares the params of a harvest run, bounded by DataAnnotations ranges, and a BeeTask marked
 * for HoneyWorkerBee. For each hive it waits briefly and adds one hive's yield, counting progress
 * in a phase logger, then logs the total and saves the hive count and kilos as JSON.
 */
using System.ComponentModel.DataAnnotations;
using Aldavo.Labs.Beehive.QueenBee.Abstractions;
using Aldavo.Labs.Beehive.QueenBee.Attributes;
using Aldavo.Labs.Beehive.QueenBee.Models;

namespace Beehive.Example;

/// <summary>
/// Params of the <see cref="HarvestTask"/>
/// </summary>
public class HarvestParams
{
    [Range(1, 100)] public int Hives { get; set; } = 3;

    [Range(0.1, 50)] public double KilosPerHive { get; set; } = 2.5;
}

/// <summary>
/// Harvests the honey of the hives and saves the total to a JSON file
/// </summary>
[TaskFor(typeof(HoneyWorkerBee))]
public class HarvestTask : BeeTask<HarvestParams>
{
    public HarvestTask(IServiceProvider serviceProvider, BeeTaskPlan taskPlan) : base(serviceProvider, taskPlan) { }

    protected override async Task RunAsync(CancellationToken cancellationToken = default)
    {
        using var phase = CreatePhaseLogger("Harvest", $"Harvesting {Params.Hives} hives");
        var kilos = 0.0;
        using (var counter = phase.StartCounter("Hives", Params.Hives))
        {
            // The total is summed once per hive. With the defaults, 3 hives at 2.5 kg give 7.5 kg
            // after three 100 ms waits. If the token is cancelled, Task.Delay throws, so the total
            // is neither logged nor saved.
            for (var hive = 0; hive < Params.Hives; hive++)
            {
                await Task.Delay(TimeSpan.FromMilliseconds(100), cancellationToken);
                kilos += Params.KilosPerHive;
                counter.Increment();
            }
        }

        phase.Information($"Harvested {kilos} kg of honey");
        SaveJsonToFile("harvest", new { Params.Hives, Kilos = kilos });
    }
}
