/*
 * Tests the QueenBee logging pieces in process. PhaseLogger, its child phases and its counters
 * write into a RecordingSink. RecordingTask, an IBeeTask that can only record, collects the
 * exceptions the loggers hand to their task. The Silence test goes through ConfigureDefault and
 * the static BeehiveLogger.Silence switch. The Teams test posts batches through MicrosoftTeamsSink
 * to a local TeamsWebhook and inspects the JSON card each post delivers. Membership of the
 * GroundControl collection keeps these tests from running in parallel with the other classes of
 * that collection.
 */
using System.ComponentModel.DataAnnotations;
using Aldavo.Labs.Beehive.QueenBee.Interfaces;
using Aldavo.Labs.Beehive.QueenBee.Logger;
using Aldavo.Labs.Beehive.QueenBee.Logger.Sinks;
using Aldavo.Labs.Beehive.QueenBee.Models;
using Aldavo.Labs.Beehive.QueenBee.Tests.Support;
using Newtonsoft.Json.Linq;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Serilog.Parsing;
using Xunit;

namespace Aldavo.Labs.Beehive.QueenBee.Tests;

/// <summary>
/// The loggers of the QueenBee: phases, counters, the Silence filter and the Microsoft Teams cards
/// </summary>
[Collection(GroundControlCollection.Name)]
public class LoggingTests
{
    private readonly RecordingSink _sink = new();
    private readonly RecordingTask _task = new();

    [Fact]
    public void PhaseLogger_NamesItsPhases_AndHandsTheTaskWarningsAndAboveAlways_LowerLevelsOnlyWithAnException()
    {
        // The parent phase is named "[ Import ]" and its child "[ Import ] -> Load", which is what
        // the Phase property and each recorded exception carry. Debug without an exception never
        // reaches the task, while Information does because it carries an exception. The Warning
        // has no exception, so it reaches the task with an exception whose message is the log
        // text. The Error has an empty message, so the task gets an "Unhandled Exception" that
        // wraps the original.
        var phase = new PhaseLogger(Logger(), _task, "Import");
        using (var child = phase.ForPhase("Load"))
        {
            child.Debug("quiet");
            child.Information(new InvalidOperationException("handled"), "with an exception");
            child.Warning("careful");
            child.Error(new InvalidOperationException("inner"), string.Empty);
        }
        phase.Dispose();

        // Distinct keeps first-appearance order, so the parent phase must log before the child
        // does.
        Assert.Equal(new[] { "[ Import ]", "[ Import ] -> Load" }, _sink.Events.Select(e => ((ScalarValue)e.Properties["Phase"]).Value).Distinct());
        Assert.Equal(new[] { (LogEventLevel.Information, "handled"), (LogEventLevel.Warning, "careful"), (LogEventLevel.Error, "Unhandled Exception") },
                     _task.Logged.Select(e => (e.Level, e.Exception.Message)));
        Assert.Equal("inner", _task.Logged[2].Exception.InnerException!.Message);
        Assert.All(_task.Logged, e => Assert.Equal("[ Import ] -> Load", e.Phase));
        // Once the PhaseLogger is disposed, any further logging call throws.
        Assert.Throws<ObjectDisposedException>(() => phase.Information("late"));
    }

    [Fact]
    public void PhaseLoggerCounter_LogsEachUpdate_AndItsTotalWhenStopped()
    {
        using var phase = new PhaseLogger(Logger(), _task, "Import");
        // Worked trace of the counter: 0+1 = 1, 1+2 = 3, 3-1 = 2, each update logged against the
        // total of 3. Skip(1) passes over the first event, and lines[4] is the summary line
        // written when the counter is disposed.
        using (var counter = phase.StartCounter("Rows", 3))
        {
            counter.Increment();
            counter.Increment(2);
            counter.Decrement();
        }

        var lines = _sink.Events.Select(e => e.RenderMessage()).ToList();
        Assert.Equal(new[] { "Rows : 1 / 3", "Rows : 3 / 3", "Rows : 2 / 3" }, lines.Skip(1).Take(3));
        Assert.Matches("^Rows stopped after .* : 2 / 3$", lines[4]);
    }

    [Fact]
    public void Silence_DropsEventsBelowError_FromLoggersAlreadyBuilt()
    {
        // The logger is built before Silence is set, so the test shows that the switch acts on
        // loggers that already exist.
        var logger = new LoggerConfiguration().ConfigureDefault(new BeehiveLoggerOptions { LoggerName = "Silenced" }).WriteTo.Sink(_sink).CreateLogger();
        try
        {
            BeehiveLogger.Silence = true;
            logger.Warning("dropped");
            logger.Error("kept");
            BeehiveLogger.Silence = false;
            logger.Information("back");
        }
        finally
        {
            // Silence is static, and resetting it in finally keeps a failed assertion from
            // silencing later tests.
            BeehiveLogger.Silence = false;
        }

        Assert.Equal(new[] { "kept", "back" }, _sink.Events.Select(e => e.RenderMessage()));
        // LoggerName is a string ScalarValue, and its ToString renders it with quotes.
        Assert.All(_sink.Events, e => Assert.Equal("\"Silenced\"", e.Properties["LoggerName"].ToString()));
    }

    [Fact]
    public async Task MicrosoftTeamsSink_PostsACardPerBatch_FromItsWorstLevel_WithASectionPerEventAndNestedException()
    {
        using var webhook = new TeamsWebhook();
        var validation = new ValidationException(new ValidationResult("Hives is out of range", new[] { "Hives" }), null, 0);
        // Aggregate wraps "level 12" in "level 11" and so on out to "level 0", a chain of 13
        // exceptions.
        var deep = Enumerable.Range(0, 12).Aggregate(new Exception("level 12"), (inner, level) => new Exception($"level {11 - level}", inner));
        var critical = await PostAsync(webhook,
            Event(LogEventLevel.Warning, "A warning", null, ("Assembly", "Beehive.Tests"), ("SourceContext", "Bees"), ("Phase", "[ Harvest ]")),
            Event(LogEventLevel.Fatal, "Run failed", new Exception("Run failed", validation)),
            Event(LogEventLevel.Fatal, "Deep", deep));
        var warning = await PostAsync(webhook, Event(LogEventLevel.Warning, "A warning", null));
        var good = await PostAsync(webhook, Event(LogEventLevel.Information, "News", null));

        // The batch's worst level is Fatal, so the summary names the Assembly property. The two
        // later batches have no Assembly property, so their summaries fall back to UnknownAssembly
        // and are worded by level.
        Assert.Equal("\"Beehive.Tests\": Hey, you must look at it!", critical["summary"]!.ToString());
        Assert.Equal("Warnings from UnknownAssembly", warning["summary"]!.ToString());
        Assert.Equal("Messages from UnknownAssembly", good["summary"]!.ToString());

        var sections = critical["sections"]!.ToArray();
        // The count is 15 sections. The warning gives 1. The "Run failed" event gives 1 plus 2
        // nested sections, for its own exception and the ValidationException. The deep event gives
        // 1 plus 10 nested, although its chain holds 13 exceptions.
        Assert.Equal(1 + 1 + 2 + 1 + 10, sections.Length);
        // Assembly feeds the summary and does not appear among these facts.
        Assert.Equal(new[] { "SourceContext", "Phase" }, sections[0]["facts"]!.Select(f => f["name"]!.ToString()));
        Assert.Equal("Nested Exception #2", sections[3]["activityTitle"]!.ToString());
        // After the first fact, the facts list the validation message and then its member names.
        Assert.Equal(new[] { "Hives is out of range", "Hives" }, sections[3]["facts"]!.Skip(1).Select(f => f["value"]!.ToString()));
        Assert.Equal("Nested Exception #10", sections[^1]["activityTitle"]!.ToString());
    }

    private static async Task<JObject> PostAsync(TeamsWebhook webhook, params LogEvent[] batch)
    {
        // Emitting starts before the webhook is read, and the emit task is awaited only after the
        // card arrives, so any exception thrown by the sink still fails the test.
        var emitted = new MicrosoftTeamsSink().EmitBatchAsync(batch);
        var card = await webhook.ReceiveCardAsync();
        await emitted;
        return card;
    }

    private static LogEvent Event(LogEventLevel level, string message, Exception? exception, params (string Name, string Value)[] properties)
        => new(DateTimeOffset.Now, level, exception, new MessageTemplateParser().Parse(message),
               properties.Select(p => new LogEventProperty(p.Name, new ScalarValue(p.Value))));

    /// <summary>
    /// MinimumLevel.Verbose lets the Debug call reach the sink, so its absence from the task's list
    /// is due to PhaseLogger alone.
    /// </summary>
    private ILogger Logger() => new LoggerConfiguration().MinimumLevel.Verbose().WriteTo.Sink(_sink).CreateLogger();

    private sealed class RecordingSink : ILogEventSink
    {
        public List<LogEvent> Events { get; } = new();

        public void Emit(LogEvent logEvent) => Events.Add(logEvent);
    }

    /// <summary>
    /// StartAsync is never called by these tests. Only AddLoggedException matters, and it records
    /// its arguments in call order.
    /// </summary>
    private sealed class RecordingTask : IBeeTask
    {
        public List<BeeTaskLoggedException> Logged { get; } = new();

        public string Source => nameof(RecordingTask);
        public Guid Id => Guid.Empty;
        public string DisplayName => nameof(RecordingTask);

        public Task<BeeTaskResult> StartAsync(CancellationToken cancellationToken = default) => throw new NotSupportedException();

        public void AddLoggedException(string phase, string message, LogEventLevel level, Exception exception)
            => Logged.Add(new BeeTaskLoggedException(phase, message, level, exception));
    }
}
