using Aldavo.Labs.Beehive.QueenBee.Notifier.MicrosoftTeams.Enums;
using Aldavo.Labs.Beehive.QueenBee.Notifier.MicrosoftTeams.Models;
using Serilog.Events;
using Serilog.Sinks.PeriodicBatching;
using System.ComponentModel.DataAnnotations;
// ReSharper disable CollectionNeverQueried.Local

namespace Aldavo.Labs.Beehive.QueenBee.Logger.Sinks;

/// <summary>
/// A custom logger sink that push notification on the client teams
/// </summary>
public class MicrosoftTeamsSink : IBatchedLogEventSink
{
    /// <summary>
    /// Emited batch event log
    /// </summary>
    /// <param name="logEventsEnumerable">The events</param>
    /// <returns>The task</returns>
    public async Task EmitBatchAsync(IEnumerable<LogEvent> logEventsEnumerable)
    {
        // Skip if list empty
        var logEvents = logEventsEnumerable as LogEvent[] ?? logEventsEnumerable.ToArray();
        // The events are materialised once, so the checks and the loop below do not enumerate the
        // source again.
        if (!logEvents.Any()) return;

        // Extract assembly name
        var assemblyName = logEvents.FirstOrDefault(l => l.Properties.ContainsKey(QueenBee.Logger.BeehiveLogger.AssemblyField))?.Properties[QueenBee.Logger.BeehiveLogger.AssemblyField].ToString() ?? "UnknownAssembly";
        
        // Create the notifier
        var severe = logEvents.Any(e => e.Level is LogEventLevel.Error or LogEventLevel.Fatal)
            ? MicrosoftTeamsCardState.Critical
            : logEvents.Any(e => e.Level == LogEventLevel.Warning) ? MicrosoftTeamsCardState.Warning : MicrosoftTeamsCardState.Good;
        // When an Error or Fatal event is present, the card is Critical. With the Fatal-only
        // registration in BeehiveLogger, every batch arrives here as Critical. The assembly name
        // comes from the first event that carries it, rendered by ToString, so a string value
        // keeps its quotes.
        var notifier = new MicrosoftTeamsCard()
            .WithState(severe)
            .SetSummary(severe switch
            {
                MicrosoftTeamsCardState.Warning => $"Warnings from {assemblyName}",
                MicrosoftTeamsCardState.Critical => $"{assemblyName}: Hey, you must look at it!",
                _ => $"Messages from {assemblyName}"
            })
            .SetText($"Notifications from {assemblyName}. Look this details");

        // Iterate on the logs to report
        foreach (var logEvent in logEvents)
        {
            // Each event gets its own section, titled with its level and rendered message.
            notifier.AddSection(section =>
            {
                section
                    .SetActivityTitle($"[{logEvent.Level}] {logEvent.RenderMessage()}")
                    .SetActivitySubTitle($"Occurred at {logEvent.Timestamp}");
                // Facts are added only for properties the event carries.
                if (logEvent.Properties.TryGetValue(BeehiveLogger.SourceContextField, out var source))
                    section.AddFact(fact => fact.Set(BeehiveLogger.SourceContextField, source.ToString()));
                if (logEvent.Properties.TryGetValue(BeehiveLogger.PhaseField, out var phase))
                    section.AddFact(fact => fact.Set(BeehiveLogger.PhaseField, phase.ToString()));
            });
            // The exception sections follow the event's own section, one section for each level of
            // the inner-exception chain.
            if (logEvent.Exception is not null) notifier.AddSection(ComposeExceptionSections(logEvent.Exception).ToArray());
        }

        // Send notification
        await notifier.SendAsync();
    }

    /// <summary>
    /// Empty batchs (do nothings)
    /// </summary>
    /// <returns>The task</returns>
    public Task OnEmptyBatchAsync()
    {
        // Ticks with no events send nothing.
        return Task.CompletedTask;
    }

    /// <summary>
    /// Compose an exception recursively
    /// </summary>
    /// <param name="exception">The exception to parse</param>
    /// <param name="recursion">Processing count. By default, 1</param>
    /// <returns>The total list of exceptions (parent and children included)</returns>
    private static IEnumerable<MicrosoftTeamsCardSection> ComposeExceptionSections(Exception exception, int recursion = 1)
    {
        // Check recursion depth
        if (recursion > 10) return Array.Empty<MicrosoftTeamsCardSection>();
        
        // Create list of sections
        var total = new List<MicrosoftTeamsCardSection>();

        // Create section for the current section
        var current = new MicrosoftTeamsCardSection()
            .SetActivityTitle(recursion == 1 ? "Exception Details" : $"Nested Exception #{recursion}")
            .SetActivitySubTitle(exception.GetType().Name)
            .AddFact(fact => fact.Set(nameof(exception.Message), exception.Message));
        if (exception is ValidationException validationException)
        {
            // A null validation message becomes an empty fact rather than being omitted.
            current.AddFact(fact => fact.Set(nameof(ValidationException), validationException.ValidationResult.ErrorMessage ?? string.Empty));
            current.AddFact(fact => fact.Set("Properties", string.Join(", ", validationException.ValidationResult.MemberNames)));
        }
        total.Add(current);
        
        // Only InnerException is followed, so an AggregateException contributes just its first
        // inner exception. Levels beyond 10 are left out of the card.
        if (exception.InnerException is not null)
            total.AddRange(ComposeExceptionSections(exception.InnerException, recursion + 1));

        return total;
    }
}
