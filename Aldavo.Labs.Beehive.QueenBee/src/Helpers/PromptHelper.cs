/*
 * Runs the interactive console session: it prints a banner, lets the user pick a discovered
 * WorkerBee type and builds it through dependency injection, then picks one of that bee's BeeTask
 * types or a stored Instructions record. GetInstructions gathers the scheduling fields through
 * GetDateTime and GetTimeSpan, then calls InitializeAndConfigureParams. That method finds the
 * params type from the BeeTask's generic base class, fills it through prompts and stores it as
 * JSON in ExecutionParams. When nothing is found, most steps print the reason and return null
 * instead of throwing. Each input loop repeats until the user confirms.
 */
using AgileObjects.AgileMapper;
using Aldavo.Labs.Beehive.ApiaryEntities.Entities;
using Aldavo.Labs.Beehive.ApiaryEntities.Enums;
using Aldavo.Labs.Beehive.QueenBee.Core;
using Aldavo.Labs.Beehive.QueenBee.Core.Extensions;
using Aldavo.Labs.Beehive.QueenBee.Core.Interfaces;
using Aldavo.Labs.Beehive.QueenBee.Extensions;
using Sharprompt;
using System.ComponentModel.DataAnnotations;
using System.Reflection;

namespace Aldavo.Labs.Beehive.QueenBee.Helpers;

// Collection of methods required to interact in the command line
// interface using user inputs from prompted values into the prompt
internal static class PromptHelper
{
    /// <summary>
    /// Writes fixed banner lines, filling in the entry assembly name and the QueenBee version. The
    /// null-forgiving operators assume an entry assembly exists.
    /// </summary>
    public static void WriteHeader()
    {
        new String[]
        {
            "Yard.Service is dead, long live Yard.Service.",
            "",
            "Welcome to new redesigned decentralized version of Yard.Service, named Project Beehive.",
            $"Copyright Aldavo {DateTime.Now.Year} - Designed and Coded with ❤ by Alex Rivers",
            "",
            $"You are currently using the Interactive WorkerBee from {Assembly.GetEntryAssembly()!.GetName().Name!} Micro Service.",
            $"Beehive is directed by QueenBee version {BeehiveEnvironment.Identity.QueenBeeVersion}.",
            "",
            $"This tool will provide some functionality directly from Command Prompt, like:",
            $"  - Manually run a BeeTask (either from this Beehive locally, either enqueuing it to the first available WorkerBee)",
            $"  - Configure a new BeeTask, or reconfigure an existing BeeTask assigned to this Beehive",
            "",
            "Starting the Command Experience Interface...",
            ""
        }.ToList().ForEach(Console.WriteLine);
    }

    /// <summary>
    /// Prints three messages with pauses of 1, 2 and 2 seconds, about five seconds in all.
    /// Cancelling the token makes the pending Task.Delay throw.
    /// </summary>
    public static async Task SaySomethingSpecialAsync(CancellationToken cancellationToken = default)
    {
        Console.WriteLine("Do you want something special hmm?");
        await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken);
        Console.WriteLine("...then, I'll tell you a story!");
        await Task.Delay(TimeSpan.FromSeconds(2), cancellationToken);
        Console.WriteLine();
        Console.WriteLine(JokesHelper.GetJoke());
        await Task.Delay(TimeSpan.FromSeconds(2), cancellationToken);
    }

    /// <summary>
    /// Returns null in three cases: no types are discovered, nothing is selected, or the created
    /// object is not an IWorkerBee. ActivatorUtilities fills constructor parameters from
    /// serviceProvider and throws if one cannot be resolved.
    /// </summary>
    public static IWorkerBee? SelectAndInstantiateWorkerBee(IServiceProvider serviceProvider)
    {
        Type[] workerBeeTypes = DiscoveryHelper.WorkerBeeTypes();
        if (!workerBeeTypes.Any())
        {
            Console.WriteLine("No WorkerBee Found in this Beehive");
            Console.WriteLine();
            return null;
        }

        // Options are shown by full type name, and the first discovered type is preselected.
        Type? type = Prompt.Select("Choose one WorkerBee from current Beehive", items: workerBeeTypes, textSelector: t => t.FullName!, defaultValue: workerBeeTypes.First());
        Console.WriteLine();
        if (type is null)
        {
            Console.WriteLine("No Selected WorkerBee from Options");
            Console.WriteLine();
            return null;
        }

        // The instance is created before its interface is tested, so a type that does not
        // implement IWorkerBee is still constructed and then discarded.
        if (ActivatorUtilities.CreateInstance(serviceProvider, type) is IWorkerBee instance)
        {
            return instance;
        }
        Console.WriteLine(type.FullName + " is not implementing the IWorkerBee interface and could not be used");
        Console.WriteLine();
        return null;
    }

    public static Type? SelectWorkerBeeTask(IWorkerBee workerBee)
    {
        // Discovery uses the bee's runtime type, not the interface, so it finds only tasks tied to
        // that concrete class.
        Type[] beeTasks = DiscoveryHelper.BeeTaskTypesForWorkerBee(workerBee.GetType());
        if (beeTasks.Any())
        {
            return Prompt.Select("Choose one BeeTask from chosen WorkerBee", items: beeTasks, textSelector: t => t.FullName!, defaultValue: beeTasks.First());
        }
        Console.WriteLine($"No BeeTask found. Check your task has attribute [TaskFor(typeof({workerBee.GetType().Name}))]");
        Console.WriteLine();
        return null;
    }

    public static async Task<Instructions?> SelectBeeTaskInstructionsAsync(IWorkerBee workerBee, CancellationToken cancellationToken = default)
    {
        Instructions[] instructions;
        // The catch takes every exception, including a cancellation from the token, so a cancelled
        // load prints the exception and returns null instead of propagating.
        try
        {
            instructions = (await DiscoveryHelper.InstructionsAsync(workerBee, cancellationToken)).ToArray();
        }
        catch (Exception ex)
        {
            Console.WriteLine("Could not load Instructions from Database");
            Console.WriteLine(ex);
            Console.WriteLine();
            return null;
        }

        if (instructions.Any())
        {
            // The list is shown sorted by Source and then Name, but the default is the first
            // element of the unsorted array, so the preselected row may not be the top one.
            Instructions? value = Prompt.Select<Instructions>(
                "Choose one of the configured BeeTask",
                items: instructions.OrderBy(i => i.Source).ThenBy(i => i.Name),
                textSelector: i => $"[{i.Source}] - {i.Name}",
                defaultValue: instructions.First());
            Console.WriteLine();
            return value;
        }

        Console.WriteLine("No configured BeeTask found");
        Console.WriteLine();
        return null;
    }

    /// <summary>
    /// Loops until the input parses and is confirmed. Blank input means midnight of today's UTC
    /// date. When a default exists, it is prefilled as "yyyy-MM-dd HH:mm" and the blank hint is
    /// dropped.
    /// </summary>
    internal static DateTime GetDateTime(String message, DateTime? defaultValue = null)
    {
        DateTime value = DateTime.MinValue;

        Boolean correct = false;
        while (!correct)
        {
            String dateTimeString = Prompt.Input<String>(
                message + (defaultValue.HasValue ? String.Empty : " (leave blank to choose today)") + " [UTC]", 
                defaultValue.HasValue ? defaultValue.Value.ToString("yyyy-MM-dd HH:mm") : null, 
                placeholder: "YYYY-MM-DD [HH:mm]");
            Console.WriteLine();

            // Here correct means only that the input is acceptable. Blank input short-circuits, so
            // TryParse does not run and value keeps whatever it held before. TryParse uses the
            // current culture, and exactly DateTime.MinValue is rejected.
            correct = String.IsNullOrEmpty(dateTimeString) || 
                (DateTime.TryParse(dateTimeString, out value) && value > DateTime.MinValue);

            if (!correct)
            {
                Console.WriteLine($"Prompted string {dateTimeString!} could not been parsed to a valid DateTime");
                Console.WriteLine();
                continue;
            }

            // Needed because blank input never assigns value.
            if (String.IsNullOrEmpty(dateTimeString))
            {
                // Midnight of the current UTC date, as the prompt says UTC.
                value = DateTime.UtcNow.Date;
            }
            // A parsed value has Unspecified kind, and ToLocalTime treats that as UTC, so the
            // local time shown matches the "[UTC]" label. Declining the confirmation restarts the
            // loop.
            correct = Prompt.Confirm($"You have typed UTC Date {value:r}, local time {value.ToLocalTime():r}. Is it correct?", defaultValue: true);
        }
        return value;
    }

    internal static TimeSpan GetTimeSpan(String message, TimeSpan? defaultValue = null, TimeSpan? minimumValue = null)
    {
        // With no minimum given, anything under one minute is rejected.
        minimumValue ??= TimeSpan.FromMinutes(1);

        TimeSpan value = TimeSpan.Zero;

        Boolean correct = false;
        while (!correct)
        {
            Console.WriteLine($"{message} [Min {minimumValue}]");
            // Prompt.Symbols is global Sharprompt state. It is saved and restored so the indented
            // symbols apply only to these three sub-prompts.
            Symbol prompt = Prompt.Symbols.Prompt;
            Symbol done = Prompt.Symbols.Done;

            Prompt.Symbols.Prompt = new Symbol("  ?", "  ?");
            Prompt.Symbols.Done = new Symbol("  ✔", "  V");
            // The default is split into components: a default of 1.02:30:40 pre-fills 1 day, 2
            // hours and 30 minutes, and the 40 seconds are dropped.
            Int32 days = Prompt.Input<Int32>("Insert Days", defaultValue: defaultValue?.Days ?? 0, validators: new Func<Object?, ValidationResult>[] { Validators.Required() });
            Int32 hours = Prompt.Input<Int32>("Insert Hours", defaultValue: defaultValue?.Hours ?? 0, validators: new Func<Object?, ValidationResult>[] { Validators.Required() });
            Int32 minutes = Prompt.Input<Int32>("Insert Minutes", defaultValue: defaultValue?.Minutes ?? 0, validators: new Func<Object?, ValidationResult>[] { Validators.Required() });
            Console.WriteLine();
            Prompt.Symbols.Prompt = prompt;
            Prompt.Symbols.Done = done;

            // Components are not range-checked, and the constructor carries overflow, so 0 days,
            // 25 hours and 0 minutes becomes 1.01:00:00.
            value = new TimeSpan(days, hours, minutes, 0);
            // For example, 0/0/0 gives 00:00:00, which is below the default 00:01:00, so the user
            // is asked again without a confirmation.
            if (value < minimumValue)
            {
                Console.WriteLine($"Prompted Frequency {value} could not be used as is lower the minimum {minimumValue}");
                Console.WriteLine();
            }
            else
            {
                correct = Prompt.Confirm($"You have typed {value}. Is it correct?", defaultValue: true);
            }
        }
        return value;
    }

    /// <summary>
    /// Returns null only when the params object cannot be created. After the first pass,
    /// instructions holds the previous attempt, so a rejected configuration is shown again with the
    /// earlier answers prefilled and its Id kept.
    /// </summary>
    public static Instructions? GetInstructions(IWorkerBee workerBee, Type beeTaskType, Instructions? @default = null)
    {
        Instructions? instructions = @default;

        Boolean correct = false;
        while (!correct)
        {
            String name = Prompt.Input<String>("Set the BeeTask name", instructions?.Name, validators: new Func<Object?, ValidationResult>[] { Validators.Required() });
            Console.WriteLine();
            String? description = Prompt.Input<String?>("Set the BeeTask description (optional)", instructions?.Description);
            Console.WriteLine();
            DateTime firstExecutionDate = GetDateTime("Set the First Execution Date", instructions?.FirstExecutionDate);
            Console.WriteLine();
            TimeSpan frequency = PromptHelper.GetTimeSpan("Set the Frequency", instructions?.Frequency);
            Console.WriteLine();

            // Enabled and Shareable default to true for a new configuration; an existing one
            // keeps its stored values as defaults.
            Boolean enabled = Prompt.Confirm("Is this BeeTask enabled by default?", defaultValue: instructions?.Enabled ?? true);
            Console.WriteLine();
            // A stored priority is preselected; a new configuration starts at Normal.
            InstructionsPriority priority = Prompt.Select<InstructionsPriority>("Select BeeTask Priority", defaultValue: instructions?.Priority ?? InstructionsPriority.Normal);
            Console.WriteLine();
            // A new configuration suggests 1. The default of 0 inside InitializeAndConfigureParams
            // never applies here, because this answer overwrites it.
            Int32 concurrency = Prompt.Input<Int32>("Set the max BeeTask concurrency. Use 0 to indicate Infinite Concurrency", defaultValue: instructions?.MaxConcurrency ?? 1);
            Console.WriteLine();
            Boolean shareable = Prompt.Confirm("Is this BeeTask shareable across multiple beehive?", defaultValue: instructions?.Shareable ?? true);
            Console.WriteLine();

            // Builds a fresh Instructions object and sets up ExecutionParams. The answers
            // collected above are then copied over the fields it set, so the prompted values
            // always win.
            instructions = InitializeAndConfigureParams(workerBee, beeTaskType, instructions);
            if (instructions is null)
            {
                return null;
            }
            instructions.Name = name;
            instructions.Description = description;
            instructions.FirstExecutionDate = firstExecutionDate;
            instructions.Frequency = frequency;
            instructions.Enabled = enabled;
            instructions.Priority = priority;
            instructions.MaxConcurrency = concurrency;
            instructions.Shareable = shareable;

            Console.WriteLine("Check configured BeeTask before submitting");
            // The whole object, including the params JSON, is printed for review. The Confirm
            // prompt has no default.
            Console.WriteLine(Newtonsoft.Json.JsonConvert.SerializeObject(instructions, Newtonsoft.Json.Formatting.Indented));
            Console.WriteLine();
            correct = Prompt.Confirm("Is the configuration correct?");
            Console.WriteLine();
        }
        return instructions;
    }

    /// <summary>
    /// A new configuration always prompts for params. For an existing one, the stored JSON (null
    /// read as "{}") is deserialized into the params type and mapped over a freshly built instance,
    /// so absent fields keep their constructor defaults. The user is then asked whether to
    /// reconfigure, with no as the default. Any failure in that path falls back to full prompting.
    /// </summary>
    public static Instructions? InitializeAndConfigureParams(IWorkerBee workerBee, Type beeTaskType, Instructions? instructions = null)
    {
        (Object paramsInstance, Type paramsType)? paramsResult = GetJobParamsInstanceAndType(beeTaskType);
        if (paramsResult is null)
        {
            return null;
        }

        // Because the instance is dynamic, Mapper.Map(...).Over and Prompt.Bind resolve their
        // generic argument from the runtime params type rather than Object, so Bind prompts for
        // that type's properties.
        dynamic paramsInstance = paramsResult.Value.paramsInstance;
        Type type = paramsResult.Value.paramsType;
        Boolean prompted = instructions is null;
        if (instructions is not null)
        {
            try
            {
                // Try to map existing execution parameters over the new instance
                Object? executionParams = Newtonsoft.Json.JsonConvert.DeserializeObject(instructions.ExecutionParams ?? "{}", type);
                paramsInstance = Mapper.Map(executionParams).Over(paramsInstance);

                Console.WriteLine("ExecutionParams Found:");
                Console.WriteLine(Newtonsoft.Json.JsonConvert.SerializeObject(paramsInstance, Newtonsoft.Json.Formatting.Indented));
                Console.WriteLine();
                prompted = Prompt.Confirm("Do you want to reconfigure them?", defaultValue: false);
            }
            catch
            {
                Console.WriteLine("Invalid ExecutionParams found, starting configuration");
                Console.WriteLine();
                prompted = true;
            }
        }

        if (prompted)
        {
            paramsInstance = Prompt.Bind(paramsInstance);
        }

        // Always returns a new object and never changes the one passed in. For a new configuration
        // the defaults are: a new Guid, the bee's BeehiveId, the short type name as Name,
        // concurrency 0, Enabled and Shareable true, first execution now in UTC, and a one-hour
        // frequency. A type without a FullName throws.
        return new Instructions
        {
            Id = instructions?.Id ?? Guid.NewGuid(),
            BeehiveId = instructions?.BeehiveId ?? workerBee.BeehiveId,
            Source = beeTaskType.FullName ?? throw new Exception($"Could not get {beeTaskType} FullName Property"),
            Name = instructions?.Name ?? beeTaskType.Name,
            Description = instructions?.Description,
            Shareable = instructions?.Shareable ?? true,
            MaxConcurrency = instructions?.MaxConcurrency ?? 0,
            Priority = instructions?.Priority ?? InstructionsPriority.Normal,
            Enabled = instructions?.Enabled ?? true,
            ExecutionParams = Newtonsoft.Json.JsonConvert.SerializeObject(paramsInstance),
            FirstExecutionDate = instructions?.FirstExecutionDate ?? DateTime.UtcNow,
            Frequency = instructions?.Frequency ?? TimeSpan.FromHours(1)
        };
    }

    private static (Object paramsInstance, Type paramsType)? GetJobParamsInstanceAndType(Type beeTaskType)
    {
        // Only the immediate base type is inspected, so TParams is found only when the BeeTask
        // derives directly from the generic base. A non-generic base yields no arguments and a
        // null type.
        Type? type = beeTaskType.BaseType?.GetGenericArguments().FirstOrDefault();
        // The property pattern rejects null, interfaces, value types and abstract classes in one
        // test.
        if (type is not { IsClass: true, IsAbstract: false })
        {
            Console.WriteLine("Check that BeeTask " + beeTaskType.FullName + " is extending the base BeeTask<TParams> abstract class." + Environment.NewLine +
                              "Pay attention that TParams Generic Argument must a valid non Abstract Class");
            Console.WriteLine();
            return null;
        }

        // Activator.CreateInstance needs a public parameterless constructor and throws when the
        // type lacks one.
        if (Activator.CreateInstance(type) is { } value)
        {
            return (value, type);
        }
        Console.WriteLine("Invalid TOption params instance has been instantiated");
        Console.WriteLine();
        return null;
    }
}
