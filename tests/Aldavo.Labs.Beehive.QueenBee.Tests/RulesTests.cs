/*
 * Checks in process how TryGetParams turns an EnqueuedInstructions row's ExecutionParams JSON into
 * ProbeParams along with its validation results. Also checks how DiscoveryHelper finds the worker
 * bee types, the task types of each, and the bee that owns a task name.
 */
using Aldavo.Labs.Beehive.ApiaryEntities.Entities;
using Aldavo.Labs.Beehive.QueenBee.Extensions;
using Aldavo.Labs.Beehive.QueenBee.Helpers;
using Aldavo.Labs.Beehive.QueenBee.InternalBee;
using Aldavo.Labs.Beehive.QueenBee.WorkerBees;
using Serilog;
using Xunit;

namespace Aldavo.Labs.Beehive.QueenBee.Tests;

/// <summary>
/// The params of a queue element, and the discovery of bees and tasks
/// </summary>
public class RulesTests
{
    /// <summary>
    /// A logger with no sinks, which discards whatever the helpers log.
    /// </summary>
    private static readonly ILogger Logger = new LoggerConfiguration().CreateLogger();

    [Fact]
    public void TryGetParams_ReturnsTheParams_WithTheirValidationErrors()
    {
        var valid = new EnqueuedInstructions { ExecutionParams = "{\"Content\":\"honey\",\"DelaySeconds\":2}" }.TryGetParams<ProbeParams>(Logger, out var probe);
        Assert.Empty(valid);
        Assert.Equal(("honey", 2), (probe!.Content, probe.DelaySeconds));

        // Null params still give a non-null default object, and Content is the single member that
        // fails validation.
        var missing = new EnqueuedInstructions { ExecutionParams = null }.TryGetParams<ProbeParams>(Logger, out var defaults).Single();
        Assert.NotNull(defaults);
        Assert.Equal(new[] { nameof(ProbeParams.Content) }, missing.MemberNames);
    }

    [Fact]
    public void TryGetParams_OfParamsThatAreNotJson_GivesNoParams()
    {
        // Text that is not JSON gives no validation errors and a null object, so an empty error
        // list alone does not mean params were read.
        var errors = new EnqueuedInstructions { ExecutionParams = "honey" }.TryGetParams<ProbeParams>(Logger, out var probe);

        Assert.Empty(errors);
        Assert.Null(probe);
    }

    [Fact]
    public void Discovery_FindsTheBeehiveWorkerBees_AndTheTasksOfEach()
    {
        var workerBees = DiscoveryHelper.WorkerBeeTypes();
        Assert.Contains(typeof(ProbeWorkerBee), workerBees);
        // InteractiveBee, MetricsBee and abstract types are all left out of the worker bee list.
        Assert.DoesNotContain(typeof(InteractiveBee), workerBees);
        Assert.DoesNotContain(typeof(MetricsBee), workerBees);
        Assert.DoesNotContain(workerBees, t => t.IsAbstract);

        Assert.Equal(new[] { typeof(ProbeTask) }, DiscoveryHelper.BeeTaskTypesForWorkerBee(typeof(ProbeWorkerBee)));
        // SlowTirelessBee is a worker bee with no task types, which gives an empty list rather
        // than an error.
        Assert.Empty(DiscoveryHelper.BeeTaskTypesForWorkerBee(typeof(SlowTirelessBee)));
        Assert.Equal(typeof(ProbeWorkerBee), DiscoveryHelper.WorkerBeeTypeByTaskName(typeof(ProbeTask).FullName!, Logger));
        Assert.Null(DiscoveryHelper.WorkerBeeTypeByTaskName("Beehive.Unknown.Task", Logger));
    }
}
