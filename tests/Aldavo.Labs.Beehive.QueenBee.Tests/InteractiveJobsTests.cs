/*
 * Drives the example beehive's interactive menu as a child process through Apiary and checks two
 * things: the console output it captured and the rows the run left in the test's SQLite file. Each
 * test writes all of its answers to standard input up front. The first answer is "n", where
 * StartService answers "y". Next comes a menu number, then the answers to that job's prompts. Each
 * sequence ends with "n", after which the process must exit with code 0 within 90 seconds.
 */
using Aldavo.Labs.Beehive.ApiaryEntities.Enums;
using Aldavo.Labs.Beehive.QueenBee.Tests.Support;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Aldavo.Labs.Beehive.QueenBee.Tests;

/// <summary>
/// The interactive menu of the example beehive, answered on its standard input
/// </summary>
public class InteractiveJobsTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance of the class for each test, so every test gets its own database
    /// file and its own set of processes.
    /// </summary>
    private readonly Apiary _apiary = new();

    // Every general prompt of a configuration left at its default: description, first execution
    // date and its confirmation, days, hours, minutes and their confirmation, enabled, priority,
    // concurrency
    private static readonly string[] Defaults = { "", "", "", "", "", "", "", "", "", "" };

    // The same for a new configuration, which has no frequency yet: one hour
    private static readonly string[] NewDefaults = { "", "", "", "0", "1", "0", "", "", "", "" };

    [Fact]
    public async Task ConfigureNewBeeTask_SavesItsParams_AndAsksAgainForAnEmptyOrUsedName()
    {
        // The first execution date is typed in UTC, as the prompt says, on a machine in another time zone
        _apiary.ExtraEnvironment["TZ"] = "Asia/Tokyo";
        // "Harvest" is entered for both configurations, so the second one must hit the
        // duplicate-name message before "Harvest two" is accepted. The parameter answers 4 and 7
        // are what the Hives assertion reads back.
        var output = await _apiary.RunInteractiveAsync(new[] { "n", "3", "n", "", "Harvest" }
            .Concat(NewDefaults.Take(1)).Append("2030-01-02 03:04").Concat(NewDefaults.Skip(2)).Concat(new[] { "4", "1.5", "y", "y", "3", "n", "Harvest" })
            .Concat(NewDefaults).Concat(new[] { "7", "2", "y", "", "Harvest two", "n" }).ToArray());

        Assert.Contains("Value is required", output);
        Assert.Contains("A configuration named 'Harvest' already exists for Beehive", output);
        // The echo keeps 03:04 in the RFC 1123 form, which shows the typed text was read as UTC
        // rather than Tokyo time.
        Assert.Contains("You have typed UTC Date Wed, 02 Jan 2030 03:04:00 GMT", output);
        await using var context = _apiary.Context();
        // Ordering by Name puts "Harvest" before "Harvest two", because a prefix sorts first, so
        // stored[0] is the first configuration.
        var stored = await context.Instructions.OrderBy(i => i.Name).ToListAsync();
        Assert.Equal(new[] { "Harvest", "Harvest two" }, stored.Select(i => i.Name));
        Assert.Equal(new[] { 4, 7 }, stored.Select(i => JObject.Parse(i.ExecutionParams!)["Hives"]!.Value<int>()));
        Assert.Equal(new DateTime(2030, 1, 2, 3, 4, 0), stored[0].FirstExecutionDate);
        Assert.All(stored, i => Assert.Equal(Apiary.HarvestTask, i.Source));
    }

    [Fact]
    public async Task ReconfigureBeeTask_KeepsTheStoredParams_AndCloningAddsANewRow()
    {
        var original = await _apiary.AddHarvestAsync("{\"Hives\":4,\"KilosPerHive\":1.5}");
        var lastExecution = new DateTime(2026, 1, 2, 3, 4, 5);
        // ExecuteUpdateAsync writes straight to the stored row and leaves the original object
        // untouched. The later assertions therefore see values that only the database holds.
        await using (var seed = _apiary.Context())
            await seed.Instructions.ExecuteUpdateAsync(setters => setters.SetProperty(i => i.LastExecutionDate, lastExecution).SetProperty(i => i.Enabled, false));

        // Defaults.Skip(1) leaves every prompt after the description empty. The second block
        // answers the clone's prompts and sets Hives to 9.
        var output = await _apiary.RunInteractiveAsync(new[] { "n", "4", "", "", "A description" }
            .Concat(Defaults.Skip(1)).Concat(new[] { "", "y", "y", "3", "y", "", "Harvest copy" })
            .Concat(Defaults).Concat(new[] { "y", "9", "", "y", "n" }).ToArray());

        Assert.Contains("ExecutionParams Found:", output);
        await using var context = _apiary.Context();
        var reconfigured = await context.Instructions.SingleAsync(i => i.Id == original.Id);
        Assert.Equal("A description", reconfigured.Description);
        // The empty answers must leave ExecutionParams, LastExecutionDate and Enabled exactly as
        // they were stored, rather than resetting them.
        Assert.Equal(original.ExecutionParams, reconfigured.ExecutionParams);
        Assert.Equal(lastExecution, reconfigured.LastExecutionDate);
        Assert.False(reconfigured.Enabled);
        var clone = await context.Instructions.SingleAsync(i => i.Id != original.Id);
        Assert.Equal("Harvest copy", clone.Name);
        Assert.Equal("A description", clone.Description);
        Assert.Equal(9, JObject.Parse(clone.ExecutionParams!)["Hives"]!.Value<int>());
    }

    [Fact]
    public async Task RunBeeTask_RunsAReservedRowThroughItsStates()
    {
        var instructions = await _apiary.AddHarvestAsync("{\"Hives\":4,\"KilosPerHive\":1.5}");

        var output = await _apiary.RunInteractiveAsync("n", "2", "", "", "n");

        // "Hives : 4 / 4" is the counter line that PhaseLogger counters write, as in "name : value
        // / total".
        Assert.Contains("Hives : 4 / 4", output);
        Assert.Contains("Task exited with code Completed", output);
        await using var context = _apiary.Context();
        var element = await context.EnqueuedInstructions.Include(q => q.States).SingleAsync();
        Assert.True(element.IsCliReservedRun);
        Assert.Equal(QueueState.Completed, element.State);
        // Ordering by Timestamp requires exactly these four states in this sequence, with nothing
        // in between.
        Assert.Equal(new[] { InstructionsState.Started, InstructionsState.RunningTask, InstructionsState.PostTaskEvaluation, InstructionsState.Completed },
                     element.States.OrderBy(s => s.Timestamp).Select(s => s.State));
        // The file is searched at any depth under files/<instruction name>, and Single fails on
        // zero matches as well as on more than one.
        var harvest = Directory.GetFiles(Path.Combine(Apiary.ExampleDirectory, "files", instructions.Name), "harvest.json", SearchOption.AllDirectories).Single();
        // 4 hives at 1.5 kilos each give the expected 6.0 kilos.
        Assert.Equal(6.0, JObject.Parse(await File.ReadAllTextAsync(harvest))["Kilos"]!.Value<double>());
    }

    [Fact]
    public async Task RunBeeTask_WithParamsThatBreakTheirRule_EndsInError()
    {
        // Hives 0 is rejected by validation, so the run is expected to end in Error rather than
        // Completed.
        await _apiary.AddHarvestAsync("{\"Hives\":0,\"KilosPerHive\":1.5}");

        var output = await _apiary.RunInteractiveAsync("n", "2", "", "", "n");

        Assert.Contains("Validation Failed for members [ Hives ]", output);
        Assert.Contains("Task exited with code Error", output);
    }

    [Fact]
    public async Task EnqueueBeeTask_AddsARowThatGroundControlCanHandOut()
    {
        var instructions = await _apiary.AddHarvestAsync("{\"Hives\":4,\"KilosPerHive\":1.5}");

        var output = await _apiary.RunInteractiveAsync("n", "1", "", "", "n");

        Assert.Contains("Enqueued Plan", output);
        await using var context = _apiary.Context();
        var element = await context.EnqueuedInstructions.Include(q => q.Assignments).SingleAsync();
        Assert.Equal(instructions.Id, element.InstructionsId);
        // An Idle, manual, non-reserved row with no assignments is one that no running bee has
        // claimed yet.
        Assert.Equal((QueueState.Idle, false, true), (element.State, element.IsCliReservedRun, element.IsManualRun));
        Assert.Empty(element.Assignments);
    }

    [Fact]
    public async Task SomethingSpecial_TellsAJoke()
    {
        var output = await _apiary.RunInteractiveAsync("n", "5", "n");

        // Apiary builds the output with AppendLine, which uses Environment.NewLine, so splitting
        // on it yields the original lines.
        var lines = output.Split(Environment.NewLine);
        var story = Array.FindIndex(lines, line => line.Contains("then, I'll tell you a story!"));
        Assert.Contains("?", lines[story + 2]);
        Assert.Contains("Exiting from Interactive WorkerBee...", output);
    }

    /// <summary>
    /// Dispose kills any example process still running and deletes the database files.
    /// </summary>
    public void Dispose() => _apiary.Dispose();
}
