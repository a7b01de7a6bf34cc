/*
 * Runs the interactive console steps for choosing a worker type, choosing one of its task types or
 * one of its stored task configurations, and building or editing such a configuration.
 * SelectAndInstantiateWorkerBee creates a worker through the service provider. SelectWorkerBeeTask
 * picks a task type, and SelectBeeTaskInstructionsAsync picks a stored Instructions row that
 * matches this identity's assembly and that worker's task types. ConfigureInstructions prompts for
 * the scheduling fields and calls InitializeAndConfigureParams to build the parameters object,
 * repeating until the user confirms. GetDateTime and GetTimeSpan are input loops that repeat until
 * the value is valid and confirmed.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Reflection;
using AutoMapper;
using Newtonsoft.Json;
using Aldavo.Labs.Beehive.QueenBee.Interfaces;
using Aldavo.Labs.Beehive.ApiaryEntities;
using Aldavo.Labs.Beehive.ApiaryEntities.Entities;
using Aldavo.Labs.Beehive.ApiaryEntities.Enums;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Aldavo.Labs.Beehive.QueenBee.Helpers;
using Sharprompt;

namespace Aldavo.Labs.Beehive.QueenBee.Services;

/// <summary>
/// Keeps only services resolved at construction; every method writes to the console and blocks on
/// user input through Sharprompt.
/// </summary>
public class PromptService
{
    /// <summary>
    /// Kept so SelectBeeTaskInstructionsAsync can open a fresh scope, and with it a fresh database
    /// context, on each call.
    /// </summary>
    private readonly IServiceProvider _serviceProvider;
    private readonly IBeehiveIdentity  _beehiveIdentity;
    private readonly IMapper _mapper;

    /// <summary>
    /// GetRequiredService throws when either service is not registered, so construction fails
    /// before any prompt is shown.
    /// </summary>
    public PromptService(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
        
        // Resolve Services
        _mapper          = _serviceProvider.GetRequiredService<IMapper>();
        _beehiveIdentity  = _serviceProvider.GetRequiredService<IBeehiveIdentity>();
    }

    /// <summary>
    /// Prints the banner; the entry assembly name and the identity's version are filled in when it
    /// is written.
    /// </summary>
    internal void WriteHeader()
    {
        new[]
            {
                "Yard.Service is dead, long live Yard.Service.",
                "",
                "Welcome to new redesigned decentralized version of Yard.Service, named Project Beehive.",
                $"Copyright Aldavo {DateTime.Now.Year} - Designed and Coded with ❤ by Alex Sample",
                "",
                $"You are currently using the Interactive WorkerBee from {Assembly.GetEntryAssembly()!.GetName().Name} Micro Service.",
                $"Beehive is directed by QueenBee version {_beehiveIdentity.Version}.",
                "",
                "This tool will provide some functionality directly from Command Prompt, like:",
                "  - Manually run a BeeTask (either from this Beehive locally, either enqueuing it to the first available WorkerBee)",
                "  - Configure a new BeeTask, or reconfigure an existing BeeTask assigned to this Beehive",
                "",
                "Starting the Command Experience Interface...",
                "",
            }
            .ToList()
            .ForEach(Console.WriteLine);
    }

    /// <summary>
    /// Waits five seconds in total; a cancelled token makes Task.Delay throw, which cuts the
    /// sequence short.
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
    /// Each pass starts from the previous pass's result, so after the user rejects the summary the
    /// prompts show what was just entered as defaults. It returns null as soon as the parameters
    /// type of beeTaskType cannot be used.
    /// </summary>
    public Instructions? ConfigureInstructions(Type beeTaskType, Instructions? @default = default)
    {
        var instructions = @default;
        var completed = false;
        
        while (completed is false)
        {
            var name = Prompt.Input<string>("Set the BeeTask name", instructions?.Name, validators: new[] { Validators.Required(), });
            Console.WriteLine();
            var description = Prompt.Input<string?>("Set the BeeTask description (optional)", instructions?.Description, validators: default!);
            Console.WriteLine();
            var firstExecutionDate = GetDateTime("Set the First Execution Date", instructions?.FirstExecutionDate);
            Console.WriteLine();
            var frequency = GetTimeSpan("Set the Frequency", instructions?.Frequency);
            Console.WriteLine();
            // A new BeeTask defaults to enabled; an existing one keeps its stored value as default.
            var enabled = Prompt.Confirm("Is this BeeTask enabled by default?", instructions?.Enabled ?? true);
            Console.WriteLine();
            var priority = Prompt.Select<InstructionsPriority>("Select BeeTask Priority", defaultValue: instructions?.Priority ?? InstructionsPriority.Normal);
            Console.WriteLine();
            // Per the prompt text, 0 stands for unlimited concurrency; a new configuration
            // defaults to 1.
            var maxConcurrency = Prompt.Input<int>("Set the max BeeTask concurrency. Use 0 to indicate Infinite Concurrency", instructions?.MaxConcurrency ?? 1);
            Console.WriteLine();
        
            // Called after the field prompts and returns a new object. Its Name, Description,
            // schedule and similar fields are overwritten by the values assigned below, so only
            // Id, Assembly, Source and ExecutionParams come from this call. On a later pass the Id
            // built here is reused, so it stays the same across retries.
            instructions = InitializeAndConfigureParams(beeTaskType, instructions);
            if (instructions is null)
            {
                return default;
            }

            instructions.Name                = name;
            instructions.Description         = description;
            instructions.FirstExecutionDate  = firstExecutionDate;
            instructions.Frequency           = frequency;
            instructions.Enabled             = enabled;
            instructions.Priority            = priority;
            instructions.MaxConcurrency       = maxConcurrency;

            Console.WriteLine("Check configured BeeTask before submitting");
            Console.WriteLine(JsonConvert.SerializeObject(instructions, Formatting.Indented));
            Console.WriteLine();
            
            // Answering no repeats the whole loop, including the ExecutionParams step.
            completed = Prompt.Confirm("Is the configuration correct?");
            Console.WriteLine();
        }
        
        return instructions;
    }

    /// <summary>
    /// For a new configuration (instructions is null) the user fills the parameters right away.
    /// Otherwise the stored JSON is read into the parameters type, mapped onto a fresh instance,
    /// shown to the user, and the user is asked whether to change it (default no). If the JSON
    /// cannot be read, it falls back to filling the parameters from scratch.
    /// </summary>
    public Instructions? InitializeAndConfigureParams(Type beeTaskType, Instructions? instructions = default)
    {
        var jobData = GetJobParamsInstanceAndType(beeTaskType);
        if (jobData is null)
        {
            return default;
        }
        
        (dynamic jobParams, Type paramsType) = jobData.Value;

        // Here completed means that the parameters must be prompted, which is always the case when
        // there is no existing configuration.
        var completed = instructions is null;
        if (instructions is not null)
        {
            try
            {
                // A null ExecutionParams is read as "{}", which gives a default-constructed
                // parameters object.
                var jobParamFromInstruction = JsonConvert.DeserializeObject(instructions.ExecutionParams ?? "{}", paramsType)!;
                jobParams = _mapper.Map(jobParamFromInstruction, jobParams)!;
                Console.WriteLine("ExecutionParams Found:");
                Console.WriteLine(JsonConvert.SerializeObject(jobParams, Formatting.Indented));
                Console.WriteLine();
                completed = Prompt.Confirm("Do you want to reconfigure them?", false);
            }
            catch
            {
                Console.WriteLine("Invalid ExecutionParams found, starting configuration");
                Console.WriteLine();
                completed = true;
            }
        }
        
        if (completed)
        {
            // Sharprompt's Bind prompts for the object's properties and returns the filled object.
            jobParams = Prompt.Bind(jobParams)!;
        }

        // Builds a new object rather than changing the one passed in. Source is the task type's
        // full name, the same string that SelectBeeTaskInstructionsAsync later compares with the
        // discovered types. A type whose FullName is null throws here.
        return new Instructions
               {
                   Id                = instructions?.Id ?? Guid.NewGuid(),
                   Assembly          = _beehiveIdentity.Assembly,
                   Source            = beeTaskType.FullName ?? throw new Exception($"Could not get {beeTaskType} FullName Property"),
                   
                   Name              = instructions?.Name ?? beeTaskType.Name,
                   Description       = instructions?.Description,
                   MaxConcurrency     = instructions?.MaxConcurrency ?? default,
                   Priority          = instructions?.Priority ?? InstructionsPriority.Normal,

                   Enabled           = instructions?.Enabled ?? true,
                   ExecutionParams   = JsonConvert.SerializeObject(jobParams),
                   
                   FirstExecutionDate = instructions?.FirstExecutionDate ?? DateTime.UtcNow,
                   Frequency         = instructions?.Frequency ?? TimeSpan.FromHours(1), // Default should not be used
               };
    }
    
    /// <summary>
    /// Reads the first generic argument of the direct base class only. A task declared as MyTask :
    /// BeeTask&lt;MyParams&gt; yields MyParams. A task whose direct base is non-generic yields null
    /// and gets the message below.
    /// </summary>
    private static (object JobParams, Type ParamsType)? GetJobParamsInstanceAndType(Type beeTaskType)
    {
        var paramsType = beeTaskType.BaseType?.GetGenericArguments().FirstOrDefault();
        // The pattern also fails when paramsType is null. Activator.CreateInstance below needs a
        // concrete class with a public parameterless constructor.
        if (paramsType is not { IsClass: true, IsAbstract: false })
        {
            Console.WriteLine($"Check that BeeTask {beeTaskType.FullName} is extending the base BeeTask<TParams> abstract class.{Environment.NewLine}Pay attention that TParams Generic Argument must a valid non Abstract Class");
            Console.WriteLine();
            return default;
        }

        // Activator.CreateInstance throws when the type has no public parameterless constructor,
        // so that case surfaces as an exception and not as null.
        var instance = Activator.CreateInstance(paramsType);
        if (instance is null)
        {
            Console.WriteLine("Invalid TOption params instance has been instantiated");
            Console.WriteLine();
            return default;
        }

        return (instance, paramsType);
    }

    /// <summary>
    /// Returns null when no worker type is discovered. A single type is picked without prompting,
    /// and with several types the user chooses from a list.
    /// </summary>
    public static IWorkerBee? SelectAndInstantiateWorkerBee(IServiceProvider serviceProvider)
    {
        var workerBeeTypes = DiscoveryHelper.WorkerBeeTypes();
        if (workerBeeTypes.Any() is false)
        {
            Console.WriteLine("No WorkerBee Found in this Beehive");
            Console.WriteLine();
            return default;
        }

        Type? choice;
        if (workerBeeTypes.Length == 1)
        {
            choice = workerBeeTypes.First();
            Console.WriteLine($"Auto-selected the only existing WorkerBee {choice.FullName}");
        }
        else
        {
            // ReSharper disable once AssignNullToNotNullAttribute
            choice = Prompt.Select<Type>(options =>
            {
                options.Message       = "Choose one WorkerBee from current Beehive";
                options.Items         = workerBeeTypes;
                options.TextSelector  = t => t.FullName!;
                options.DefaultValue  = workerBeeTypes.First();
            });
        }
        
        Console.WriteLine();

        if (choice is null)
        {
            Console.WriteLine("No Selected WorkerBee from Options");
            Console.WriteLine();
            return default;
        }
        
        // ActivatorUtilities fills the constructor's parameters from the provider and throws if
        // one cannot be resolved. The type check happens only after the instance has been created.
        if (ActivatorUtilities.CreateInstance(serviceProvider, choice) is not IWorkerBee workerBee)
        {
            Console.WriteLine($"{choice.FullName} is not implementing the {nameof(IWorkerBee)} interface and could not be used");
            Console.WriteLine();
            return default;
        }

        return workerBee;
    }
    
    /// <summary>
    /// The scope and the context are disposed when the method returns, so the returned Instructions
    /// object is no longer tracked by a live context.
    /// </summary>
    public async Task<Instructions?> SelectBeeTaskInstructionsAsync(IWorkerBee workerBee)
    {
        await using var scope        = _serviceProvider.CreateAsyncScope();
        await using var apiaryContext = scope.ServiceProvider.GetRequiredService<ApiaryContext>();

        Instructions[] instructions;
        try
        {
            // The assembly filter runs in the database query. The type filter below runs in memory
            // because it needs reflection over the worker's task types.
            instructions = await apiaryContext.Instructions
                                              .Where(i => i.Assembly == _beehiveIdentity.Assembly)
                                              .ToArrayAsync();
        
            var workerBeeTaskTypes = DiscoveryHelper.BeeTaskTypesForWorkerBee(workerBee.GetType());
            // Keeps rows whose Source equals the full name of one of the worker's task types, the
            // same value InitializeAndConfigureParams stores.
            instructions = instructions.Where(i => workerBeeTaskTypes.Any(t => t.FullName == i.Source))
                                       .ToArray();
        }
        catch (Exception ex)
        {
            Console.WriteLine("Could not load Instructions from Database");
            Console.WriteLine(ex);
            Console.WriteLine();
            return default;
        }

        if (instructions.Any() is false)
        {
            Console.WriteLine("No configured BeeTask found");
            Console.WriteLine();
            return default;
        }
        
        // The list is shown sorted by Source and then Name, but the default is the first row of
        // the unsorted array, so the preselected row may not be at the top.
        var choice = Prompt.Select<Instructions>(options =>
        {
            options.Message       = "Choose one of the configured BeeTask";
            options.Items         = instructions.OrderBy(i => i.Source).ThenBy(i => i.Name);
            options.TextSelector  = i => $"[{i.Source}] - {i.Name}";
            options.DefaultValue  = instructions.First();
        });
        
        Console.WriteLine();

        return choice;
    }

    /// <summary>
    /// One task type is picked without prompting and several give a list. None leads to the message
    /// about the TaskFor attribute and a null result.
    /// </summary>
    public static Type? SelectWorkerBeeTask(IWorkerBee workerBee)
    {
        var beeTasks = DiscoveryHelper.BeeTaskTypesForWorkerBee(workerBee.GetType());
        Type? choice = default;
        if (beeTasks.Length == 1)
        {
            choice = beeTasks.First();
            Console.WriteLine($"Auto-selected the only existing BeeTask {choice.FullName}");
        }
        else if (beeTasks.Any())
        {
            // ReSharper disable once AssignNullToNotNullAttribute
            choice = Prompt.Select<Type>(options =>
            {
                options.Message       = "Choose one BeeTask from chosen WorkerBee";
                options.Items         = beeTasks;
                options.TextSelector  = t => t.FullName!;
                options.DefaultValue  = beeTasks.First();
            });
        }
        
        // The blank line is written on every path, including when no task was found.
        Console.WriteLine();

        if (choice is not null)
        {
            return choice;
        }
        
        Console.WriteLine($"No BeeTask found. Check your task has attribute [TaskFor(typeof({workerBee.GetType().Name}))]");
        Console.WriteLine();
        return default;
    }

    #region Internal Helpers
    
    /// <summary>
    /// Repeats until the input parses and the user confirms it. A rejected value prompts again with
    /// the original default, not with the value just entered.
    /// </summary>
    internal static DateTime GetDateTime(string message, DateTime? defaultValue = default)
    {
        var   actualDateTime = DateTime.MinValue;
        var                completed      = false;
        while (completed is false)
        {
            // The "leave blank" hint appears only when there is no default. A default is shown in
            // the form yyyy-MM-dd HH:mm.
            var dateString = Prompt.Input<string>( 
                $"{message}{(defaultValue.HasValue ? string.Empty : " (leave blank to choose today)")} [UTC]",
                defaultValue?.ToString("yyyy-MM-dd HH:mm"), 
                "YYYY-MM-DD [HH:mm]"
            );
            
            Console.WriteLine();
            // Parsing uses the current culture and reads the value as UTC, as the prompt says.
            // DateTime.MinValue counts as invalid, so it can act as the "not set" marker.
            completed = string.IsNullOrEmpty(dateString) || (DateTime.TryParse(dateString, CultureInfo.CurrentCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out actualDateTime) && actualDateTime > DateTime.MinValue);
            if (completed is false)
            {
                Console.WriteLine($"Prompted string {dateString} could not been parsed to a valid DateTime");
                Console.WriteLine();
                continue;
            }

            // Only a blank answer reaches this with actualDateTime still unset by parsing.
            if (string.IsNullOrEmpty(dateString))
            {
                // A blank answer yields midnight of the current UTC date.
                actualDateTime = DateTime.UtcNow.Date;
            }
            
            // The format "r" prints RFC1123 text. Both the parsed and the blank-answer values are
            // UTC, so ToUniversalTime leaves them unchanged and only the local-time part differs.
            completed = Prompt.Confirm( 
                $"You have typed UTC Date {actualDateTime.ToUniversalTime():r}, local time {actualDateTime.ToLocalTime():r}. Is it correct?", 
                true
            );
        }
        
        return actualDateTime;
    }

    /// <summary>
    /// The minimum defaults to one minute. The value is built from days, hours and minutes, so
    /// seconds in a default are dropped.
    /// </summary>
    internal static TimeSpan GetTimeSpan(string message, TimeSpan? defaultValue = default, TimeSpan? minimumValue = default)
    {
        minimumValue ??= TimeSpan.FromMinutes(1);

        var timeSpan = TimeSpan.Zero;
        var        completed = false;
        while (completed is false)
        {
            Console.WriteLine($"{message} [Min {minimumValue}]");

            // Prompt.Symbols is global Sharprompt state. The symbols are swapped so the three
            // sub-prompts appear indented, and are put back afterwards so later prompts look as
            // before.
            var prevPromptSymbol = Prompt.Symbols.Prompt;
            var prevDoneSymbol  = Prompt.Symbols.Done;
            
            Prompt.Symbols.Prompt = new Symbol("  ?", "  ?");
            Prompt.Symbols.Done  = new Symbol("  ✔", "  V");

            // The defaults come from the Days, Hours and Minutes components of the default value,
            // not from its totals.
            var days    = Prompt.Input<int>("Insert Days",    defaultValue?.Days ?? 0, null, new[] { Validators.Required() });
            var hours   = Prompt.Input<int>("Insert Hours",   defaultValue?.Hours ?? 0, null, new[] { Validators.Required() });
            var minutes = Prompt.Input<int>("Insert Minutes", defaultValue?.Minutes ?? 0, null, new[] { Validators.Required() });
            
            Console.WriteLine();
            
            Prompt.Symbols.Prompt = prevPromptSymbol;
            Prompt.Symbols.Done  = prevDoneSymbol;
            
            // The TimeSpan constructor carries overflow into larger units. Answers of 0 days, 30
            // hours and 90 minutes give 1.07:30:00. Negative answers are accepted here and are
            // rejected only when the total falls below the minimum.
            timeSpan = new TimeSpan(days, hours, minutes, 0);
            // 0 days, 0 hours and 0 minutes gives 00:00:00, which is below the one-minute default
            // minimum, so the loop asks again.
            if (timeSpan < minimumValue)
            {
                Console.WriteLine($"Prompted Frequency {timeSpan} could not be used as is lower the minimum {minimumValue}");
                Console.WriteLine();
                continue;
            }
            
            completed = Prompt.Confirm($"You have typed {timeSpan}. Is it correct?", true);
        }
        
        return timeSpan;
    }
    
    #endregion
}
