/*
 * Runs the example as a long-lived service next to the GroundControl hub process, both started
 * through Apiary over one SQLite file. The tests poll that database to see the service run queued
 * rows, write reports, send metrics and heartbeats, and reconnect after the hub restarts. Each
 * test enqueues only after a Connected BeehiveInstance listing the HarvestTask appears. The class
 * sits in the GroundControl collection because the hub listens on the fixed port 5001.
 */
using Aldavo.Labs.Beehive.ApiaryEntities.Entities;
using Aldavo.Labs.Beehive.ApiaryEntities.Enums;
using Aldavo.Labs.Beehive.QueenBee.Tests.Support;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace Aldavo.Labs.Beehive.QueenBee.Tests;

/// <summary>
/// The example beehive run as a service beside the GroundControl hub stand-in
/// </summary>
[Collection(GroundControlCollection.Name)]
public class ServiceJobsTests : IDisposable
{
    private readonly Apiary _apiary = new();

    [Fact]
    public async Task Service_RunsARowEnqueuedFromTheMenu_SendsMetrics_AndReconnects()
    {
        await _apiary.AddHarvestAsync("{\"Hives\":4,\"KilosPerHive\":1.5}");
        // The hub must listen before the service starts, because StartHubAsync returns only once
        // port 5001 accepts a connection.
        var hub = await _apiary.StartHubAsync();
        _apiary.StartService();
        var instance = await ConnectedInstanceAsync();

        // A second example process, run through the menu, enqueues the row while the service
        // process keeps running.
        await _apiary.RunInteractiveAsync("n", "1", "", "", "n");

        // A non-null EndsAt marks a finished report; FirstOrDefaultAsync gives null until then, so
        // the wait keeps polling.
        var report = await _apiary.WaitForAsync(c => c.EnqueuedInstructionsReports.Include(r => r.EnqueuedInstructions.Assignments)
                                                       .FirstOrDefaultAsync(r => r.EndsAt != null));
        Assert.Equal(instance.ConnectionId, report.ConnectionId);
        Assert.Equal(InstructionsState.Completed, report.ExitState);
        Assert.True(report.CpuUsagePercentage > 0);
        Assert.Equal(QueueState.Completed, report.EnqueuedInstructions.State);
        Assert.Equal(AssignmentState.Accepted, report.EnqueuedInstructions.Assignments.Single().State);
        await _apiary.WaitForAsync(c => c.BeehiveInstanceMetrics.AnyAsync(m => m.ConnectionId == instance.ConnectionId && m.FreePhysicalMemory > 0));
        // More than one distinct PhysicalMemoryUsage value means at least two metric samples were
        // stored.
        await _apiary.WaitForAsync(c => c.BeehiveInstanceMetrics.Where(m => m.ConnectionId == instance.ConnectionId)
                                          .Select(m => m.PhysicalMemoryUsage).Distinct().CountAsync().ContinueWith(t => t.Result > 1));
        await _apiary.WaitForAsync(c => c.BeehiveInstances.AnyAsync(i => i.ConnectionId == instance.ConnectionId && i.LastHeartBeat > instance.LastHeartBeat));

        // After the hub is killed and restarted, a new instance row with a different ConnectionId
        // and registered tasks shows the service reconnected.
        hub.Kill();
        await hub.WaitForExitAsync();
        await _apiary.StartHubAsync();
        await _apiary.WaitForAsync(c => c.BeehiveInstances.AnyAsync(i => i.ConnectionId != instance.ConnectionId && i.Tasks.Any()));
    }

    [Fact]
    public async Task Service_WithThreeTasksRunning_AsksToPostponeTheFourth()
    {
        // Normal priority, with a larger Hives count than the other tests. The test expects three
        // runs accepted and the fourth postponed once.
        var instructions = await _apiary.AddHarvestAsync("{\"Hives\":100,\"KilosPerHive\":1}");
        await _apiary.StartHubAsync();
        _apiary.StartService();
        await ConnectedInstanceAsync();

        for (var run = 0; run < 4; run++)
            await _apiary.EnqueueAsync(instructions);

        var postponed = await _apiary.WaitForAsync(c => c.EnqueuedInstructions.Include(q => q.Assignments).FirstOrDefaultAsync(q => q.PostponedCount == 1));
        Assert.Empty(postponed.Assignments);
        Assert.Equal(QueueState.Idle, postponed.State);
        // The postponed row keeps no assignment, stays Idle and is due more than a minute from
        // now.
        Assert.True(postponed.RequestedExecutionDate > DateTime.UtcNow.AddMinutes(1));
        await using var context = _apiary.Context();
        Assert.Equal(3, await context.EnqueuedInstructionsAssignments.CountAsync(a => a.State == AssignmentState.Accepted));
    }

    [Fact]
    public async Task Service_WithThreeTasksRunning_RunsTheFourthWhenItCanBeNeitherReassignedNorPostponed()
    {
        // Critical priority; with it, all four runs are expected to complete, none postponed.
        var instructions = await _apiary.AddHarvestAsync("{\"Hives\":30,\"KilosPerHive\":1}", InstructionsPriority.Critical);
        await _apiary.StartHubAsync();
        _apiary.StartService();
        await ConnectedInstanceAsync();

        for (var run = 0; run < 4; run++)
            await _apiary.EnqueueAsync(instructions);

        await _apiary.WaitForAsync(c => c.EnqueuedInstructions.CountAsync(q => q.State == QueueState.Completed).ContinueWith(t => t.Result == 4));
        await using var context = _apiary.Context();
        Assert.All(await context.EnqueuedInstructionsReports.ToListAsync(), r => Assert.Equal(InstructionsState.Completed, r.ExitState));
    }

    /// <summary>
    /// Polls until some instance is Connected and lists the HarvestTask among its tasks.
    /// </summary>
    private Task<BeehiveInstance> ConnectedInstanceAsync()
        => _apiary.WaitForAsync(c => c.BeehiveInstances.FirstOrDefaultAsync(i => i.State == BeehiveInstanceState.Connected && i.Tasks.Any(t => t.Source == Apiary.HarvestTask)));

    public void Dispose() => _apiary.Dispose();
}
