/*
 * Starts one beehive host for the whole class, through RunBeehiveAsync, with a SQLite Apiary file
 * and a running hub process. The tests then run ProbeTask directly through ProbeWorkerBee and
 * check its logged exceptions, saved files, stored reports and failure card, a run that starts
 * while the hub is down, the refusal of a plan that is already running, and the tick rules of
 * TirelessWorkerBee. Each test needs InitializeAsync to have finished with an instance connected.
 * They also share static records, and ProbeTask's record is keyed by queue element id so tests
 * never read each other's entries.
 */
using System.Collections.Concurrent;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics;
using Aldavo.Labs.Beehive.ApiaryEntities.Enums;
using Aldavo.Labs.Beehive.QueenBee.Abstractions;
using Aldavo.Labs.Beehive.QueenBee.Attributes;
using Aldavo.Labs.Beehive.QueenBee.Models;
using Aldavo.Labs.Beehive.QueenBee.Services;
using Aldavo.Labs.Beehive.QueenBee.Tests.Support;
using Aldavo.Labs.Beehive.SqlServerStandIn;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Serilog.Events;
using Xunit;

namespace Aldavo.Labs.Beehive.QueenBee.Tests;

/// <summary>
/// WorkerBees of this test assembly, hosted by RunBeehiveAsync in service mode beside the hub stand-in
/// </summary>
[Collection(GroundControlCollection.Name)]
public class HostedBeesTests : IClassFixture<HostedBeesTests.Beehive>
{
    private readonly Beehive _beehive;

    public HostedBeesTests(Beehive beehive) => _beehive = beehive;

    [Fact]
    public async Task BeeTask_HandsItsLoggedExceptionsToOnAfterRun_AndSavesItsFiles()
    {
        var (plan, bee) = await _beehive.PlanAsync("{\"Content\":\"honey\"}");

        var result = await bee.ExecutePlanAsync(plan);

        Assert.Equal(InstructionsState.Completed, result.ExitState);
        // The Child phase's warning and its information with an exception are expected, but not
        // its debug line, followed by one File Saver warning. The asserts below find empty.txt
        // unwritten.
        Assert.Equal(new[] { ("[ Probe ] -> Child", LogEventLevel.Warning), ("[ Probe ] -> Child", LogEventLevel.Information), ("[ File Saver ]", LogEventLevel.Warning) },
                     ProbeTask.LoggedExceptions[plan.QueuedElement.Id].Select(e => (e.Phase, e.Level)));
        // The search is recursive under the folder named after the instructions, so the test does
        // not depend on any subfolders the saver creates.
        var folder = Path.Combine(AppContext.BaseDirectory, "files", plan.Instructions.Name);
        Assert.Equal("honey", await File.ReadAllTextAsync(Directory.GetFiles(folder, "probe.txt", SearchOption.AllDirectories).Single()));
        Assert.Empty(Directory.GetFiles(folder, "empty.txt", SearchOption.AllDirectories));
        await using var context = _beehive.Apiary.Context();
        var report = await context.EnqueuedInstructionsReports.SingleAsync(r => r.QueuedElementId == plan.QueuedElement.Id);
        // A connection id on the report shows the report was stored while the host was connected
        // to the hub.
        Assert.NotNull(report.ConnectionId);
        Assert.Equal(InstructionsState.Completed, report.ExitState);
    }

    [Fact]
    public async Task BeeTask_ThatFails_EndsInError_AndItsFatalEventReachesTeams()
    {
        // The webhook is opened before the plan runs, so it can receive the card posted when the
        // task fails.
        using var webhook = new TeamsWebhook();
        var (plan, bee) = await _beehive.PlanAsync("{\"Content\":\"honey\",\"Fail\":true}");

        var result = await bee.ExecutePlanAsync(plan);

        Assert.Equal(InstructionsState.Error, result.ExitState);
        Assert.Equal("The probe failed", result.Exception!.Message);
        var sections = (await webhook.ReceiveCardAsync())["sections"]!;
        // The first section's facts are expected to name the task type and the Runner phase. The
        // second section carries the exception message.
        Assert.Equal(new[] { $"\"{typeof(ProbeTask).FullName}\"", "\"[ Runner ]\"" }, sections[0]!["facts"]!.Select(f => f["value"]!.ToString()));
        Assert.Equal("The probe failed", sections[1]!["facts"]![0]!["value"]!.ToString());
    }

    [Fact]
    public async Task BeeTask_StartedWithoutGroundControl_StoresItsReportOnceConnected()
    {
        // A 25 s run lasts long enough for the hub to be killed and restarted while the task is
        // still running.
        var (plan, bee) = await _beehive.PlanAsync("{\"Content\":\"late\",\"DelaySeconds\":25}");
        var connector = _beehive.Services.GetRequiredService<GroundControlConnector>();
        // The test waits until the connector itself reports the connection lost, so the run really
        // starts without GroundControl.
        _beehive.Hub.Kill();
        await _beehive.Hub.WaitForExitAsync();
        while (connector.IsConnected)
            await Task.Delay(100);

        var run = bee.ExecutePlanAsync(plan);
        // The hub is restarted only after the element shows Running in the database, which proves
        // the run began while disconnected.
        await _beehive.Apiary.WaitForAsync(c => c.EnqueuedInstructions.AnyAsync(q => q.Id == plan.QueuedElement.Id && q.State == QueueState.Running));
        // Hub is replaced so the fixture and later tests refer to the live process.
        _beehive.Hub = await _beehive.Apiary.StartHubAsync();

        Assert.Equal(InstructionsState.Completed, (await run).ExitState);
        await using var context = _beehive.Apiary.Context();
        var report = await context.EnqueuedInstructionsReports.SingleAsync(r => r.QueuedElementId == plan.QueuedElement.Id);
        // The report must carry the connection id the connector holds after reconnecting, so it
        // was stored once the new connection existed.
        Assert.Equal((connector.ConnectionId, InstructionsState.Completed), (report.ConnectionId, report.ExitState));
    }

    [Fact]
    public async Task WorkerBee_RefusesAPlanItIsAlreadyRunning_AndTakesItAgainOnceItEnds()
    {
        // Three seconds keeps the first run busy while the second attempt is made.
        var (plan, bee) = await _beehive.PlanAsync("{\"Content\":\"wax\",\"DelaySeconds\":3}");

        Assert.True(bee.TryToExecutePlan(plan));
        // A new plan for the same instructions and queue element is refused, so the check goes by
        // the element and not by the plan object.
        Assert.False(bee.TryToExecutePlan(new BeeTaskPlan(plan.Instructions, plan.QueuedElement)));
        Assert.Equal(1, bee.GetRunningTasksCount());

        while (bee.GetRunningTasksCount() > 0)
            await Task.Delay(100);
        await Task.Delay(500);
        Assert.True(bee.TryToExecutePlan(plan));
    }

    [Fact]
    public void TirelessWorkerBee_WithATickUnderTheMinimum_RunsAtTheDefaultTick()
    {
        // HastyTirelessBee asks for 5 s, below the minimum, so it is expected to get the default
        // tick instead.
        Assert.Equal(TirelessWorkerBee.DefaultTick, _beehive.Services.GetRequiredService<HastyTirelessBee>().ActionTick);
    }

    [Fact]
    public async Task TirelessWorkerBee_SkipsATickWhileThePreviousOneRuns()
    {
        // Ticks every 10 s, each running 15 s: the tick due at 10 s is skipped, the next starts at 20 s
        while (SlowTirelessBee.TickStarts.Count < 2)
            await Task.Delay(500);

        var gap = SlowTirelessBee.TickStarts.ElementAt(1) - SlowTirelessBee.TickStarts.ElementAt(0);
        // The window around 20 s leaves room for scheduling delays at start and between ticks.
        Assert.InRange(gap.TotalSeconds, 19, 25);
    }

    /// <summary>
    /// The host, started once for these tests
    /// </summary>
    public sealed class Beehive : IAsyncLifetime
    {
        /// <summary>
        /// The host's run task is awaited in DisposeAsync so the host has stopped before the
        /// database is disposed.
        /// </summary>
        private Task? _run;

        public Apiary Apiary { get; } = new();

        public IServiceProvider Services { get; private set; } = null!;

        public Process Hub { get; set; } = null!;

        public async Task InitializeAsync()
        {
            // The hub is started before the host so the beehive can connect to it as soon as it
            // starts.
            Hub = await Apiary.StartHubAsync();
            // Environment variables belong to the whole process, so they are set before the host
            // reads its settings, pointing the Apiary at this fixture's SQLite file.
            Environment.SetEnvironmentVariable("BEEHIVE_APIARY_CONNECTION_STRING", string.Empty);
            Environment.SetEnvironmentVariable(SqliteApiary.FileSetting, Apiary.DatabaseFile);
            Console.SetIn(new StringReader("y"));
            var started = new TaskCompletionSource<IServiceProvider>();
            _run = Host.CreateDefaultBuilder().RunBeehiveAsync((_, services) =>
            {
                services.AddWorkerBee<ProbeWorkerBee>();
                services.AddWorkerBee<SlowTirelessBee>();
                services.AddWorkerBee<HastyTirelessBee>();
                services.UseSqliteApiary();
                services.AddHostedService(provider => new Probe(provider, started));
            });
            // Probe completes this source once the host starts its hosted services. WaitAsync
            // throws a TimeoutException if that takes more than 60 s.
            Services = await started.Task.WaitAsync(TimeSpan.FromSeconds(60));
            await Apiary.WaitForAsync(c => c.BeehiveInstances.AnyAsync(i => i.State == BeehiveInstanceState.Connected));
        }

        /// <summary>
        /// A CLI-reserved queue element of the ProbeTask, and the bee that runs it
        /// </summary>
        public async Task<(BeeTaskPlan, ProbeWorkerBee)> PlanAsync(string executionParams)
        {
            var instructions = await Apiary.AddInstructionsAsync("testhost", typeof(ProbeTask).FullName!, executionParams);
            var element = await Apiary.EnqueueAsync(instructions, cliReserved: true);
            return (new BeeTaskPlan(instructions, element), Services.GetRequiredService<ProbeWorkerBee>());
        }

        public async Task DisposeAsync()
        {
            // The order is: stop the host, wait for its run to end, then delete the Apiary.
            Services.GetRequiredService<IHostApplicationLifetime>().StopApplication();
            await _run!;
            Apiary.Dispose();
        }

        private sealed class Probe : BackgroundService
        {
            private readonly IServiceProvider _services;
            private readonly TaskCompletionSource<IServiceProvider> _started;

            public Probe(IServiceProvider services, TaskCompletionSource<IServiceProvider> started) => (_services, _started) = (services, started);

            /// <summary>
            /// The host calls this when it starts its hosted services, which hands the host's own
            /// provider to the fixture.
            /// </summary>
            protected override Task ExecuteAsync(CancellationToken stoppingToken)
            {
                _started.TrySetResult(_services);
                return Task.CompletedTask;
            }
        }
    }
}

public class ProbeWorkerBee : WorkerBee
{
    public ProbeWorkerBee(IServiceProvider globalProvider) : base(globalProvider) { }
}

public class ProbeParams
{
    [Required] public string? Content { get; set; }

    public int DelaySeconds { get; set; }

    public bool Fail { get; set; }
}

[TaskFor(typeof(ProbeWorkerBee))]
public class ProbeTask : BeeTask<ProbeParams>
{
    /// <summary>
    /// The record is static because a task instance exists only for one run. Keying by queue
    /// element id keeps the tests' entries apart.
    /// </summary>
    public static readonly ConcurrentDictionary<Guid, List<BeeTaskLoggedException>> LoggedExceptions = new();

    public ProbeTask(IServiceProvider serviceProvider, BeeTaskPlan taskPlan) : base(serviceProvider, taskPlan) { }

    protected override async Task RunAsync(CancellationToken cancellationToken = default)
    {
        // A failing run throws before any phase logs or file saves happen.
        if (Params.Fail)
            throw new InvalidOperationException("The probe failed");

        using var phase = CreatePhaseLogger("Probe");
        using (var child = phase.ForPhase("Child"))
        {
            child.Warning("A warning");
            child.Debug("A debug line");
            child.Information(new InvalidOperationException("Handled"), "An information with an exception");
        }

        SaveToFile("probe.txt", Params.Content!);
        SaveToFile("empty.txt", string.Empty);
        // With the default DelaySeconds of 0, the delay completes immediately.
        await Task.Delay(TimeSpan.FromSeconds(Params.DelaySeconds), cancellationToken);
    }

    protected override Task OnAfterRunAsync(IEnumerable<BeeTaskLoggedException> loggedExceptions, CancellationToken cancellationToken = default)
    {
        // The list is copied here and replaces any earlier entry for the same element.
        LoggedExceptions[QueuedElement.Id] = loggedExceptions.ToList();
        return Task.CompletedTask;
    }
}

public class SlowTirelessBee : TirelessWorkerBee
{
    /// <summary>
    /// Each tick start is recorded in order, so the first two starts give the interval between
    /// ticks.
    /// </summary>
    public static readonly ConcurrentQueue<DateTime> TickStarts = new();

    public SlowTirelessBee(IServiceProvider globalProvider) : base(globalProvider, MinimumTick) { }

    protected override async Task OnTickAsync(CancellationToken cancellationToken = default)
    {
        TickStarts.Enqueue(DateTime.UtcNow);
        // Each tick outlasts the 10 s interval, which is why the next due tick gets skipped.
        await Task.Delay(TimeSpan.FromSeconds(15), cancellationToken);
    }
}

public class HastyTirelessBee : TirelessWorkerBee
{
    public HastyTirelessBee(IServiceProvider globalProvider) : base(globalProvider, TimeSpan.FromSeconds(5)) { }

    protected override Task OnTickAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
}
