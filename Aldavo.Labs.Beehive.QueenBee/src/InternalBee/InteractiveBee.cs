/*
 * Runs an interactive console loop inside the host where an operator picks one experience per
 * round: queue a saved task configuration, run one at once in this process, create or clone a
 * configuration, or edit an existing one. OnFlyingAsync repeats StartInteractivePromptAsync until
 * the operator declines or cancellation is requested, then stops the host. The run and queue paths
 * share GetTaskEnqueueingPlanAsync, which picks the worker, the instructions, the task type and
 * the parameter overrides. Creating and editing both save through SaveInstructionsAsync. The
 * logger is silenced while prompts are shown and turned back on around task execution and after
 * each round.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Aldavo.Labs.Beehive.ApiaryEntities;
using Aldavo.Labs.Beehive.ApiaryEntities.Entities;
using Aldavo.Labs.Beehive.GroundControl.Repositories;
using Aldavo.Labs.Beehive.GroundControl.Services;
using Aldavo.Labs.Beehive.QueenBee.Abstractions;
using Aldavo.Labs.Beehive.QueenBee.Attributes;
using Aldavo.Labs.Beehive.QueenBee.Core.Models;
using Aldavo.Labs.Beehive.QueenBee.Enums;
using Aldavo.Labs.Beehive.QueenBee.Helpers;
using Aldavo.Labs.Beehive.QueenBee.Interfaces;
using Aldavo.Labs.Beehive.QueenBee.Logger;
using Aldavo.Labs.Beehive.QueenBee.Models;
using Aldavo.Labs.Beehive.QueenBee.Services;
using Sharprompt;

namespace Aldavo.Labs.Beehive.QueenBee.InternalBee;

[InternalWorkerBee]
public class InteractiveBee : WorkerBee
{
    private readonly IHostApplicationLifetime _applicationLifetime;
    private readonly PromptService            _promptService;
    /// <summary>
    /// Set after the first header display, so later rounds skip the header and its two-second
    /// pause; nothing in this class resets it.
    /// </summary>
    private          bool                     _headerShown;

    public InteractiveBee(
        IServiceProvider             globalProvider,
        IHostApplicationLifetime     applicationLifetime,
        PromptService                promptService
    ) : base(globalProvider)
    {
        _applicationLifetime = applicationLifetime;
        _promptService       = promptService;
    }

    /// <summary>
    /// Any exception from a round is logged at debug level and swallowed, so the operator is still
    /// asked whether to repeat. Silence is reset on both paths because StartInteractivePromptAsync
    /// sets it to true.
    /// </summary>
    protected override async Task OnFlyingAsync(CancellationToken cancellationToken = default)
    {
        var repeat = true;
        while (repeat && ! cancellationToken.IsCancellationRequested)
        {
            try
            {
                await StartInteractivePromptAsync(cancellationToken);
                Console.WriteLine();
                BeehiveLogger.Silence = false;
            }
            catch (Exception ex)
            {
                BeehiveLogger.Silence = false;
                Logger.Debug(ex, "Unhandled Exception found while running InteractivePrompt");
                Console.WriteLine();
            }

            // Defaults to yes, so accepting the default starts another round.
            repeat = Prompt.Confirm("Do you want to repeat the experience?", true);
            Console.WriteLine();
        }

        // Both delays take the token, so a cancellation here throws before StopApplication is
        // reached.
        await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken);
        Console.WriteLine("Exiting from Interactive WorkerBee...");
        Console.WriteLine();
        await Task.Delay(TimeSpan.FromSeconds(2), cancellationToken);

        // Stops the host only when shutdown has not already begun, so leaving the interactive loop
        // ends the whole application.
        if (! _applicationLifetime.ApplicationStopping.IsCancellationRequested)
        {
            _applicationLifetime.StopApplication();
        }
    }

    /// <summary>
    /// Clears the console and mutes the logger before prompting so log lines do not mix with the
    /// prompts; the caller must turn logging back on.
    /// </summary>
    private async Task StartInteractivePromptAsync(CancellationToken cancellationToken = default)
    {
        Console.Clear();
        BeehiveLogger.Silence = true;

        if (! _headerShown)
        {
            _promptService.WriteHeader();
            await Task.Delay(TimeSpan.FromSeconds(2), cancellationToken);
            _headerShown = true;
        }

        var mode = Prompt.Select<InteractiveMode>("Which of these experiences do you want to try?");
        Console.WriteLine();

        // Only the SomethingElse branch receives the cancellation token. An unknown mode throws
        // ArgumentOutOfRangeException, which the loop in OnFlyingAsync catches.
        await (mode switch
        {
            InteractiveMode.EnqueuingBeeTask  => EnqueueBeeTaskAsync(),
            InteractiveMode.RunBeeTask        => RunBeeTaskAsync(),
            InteractiveMode.ConfigureBeeTask  => ConfigureBeeTaskAsync(),
            InteractiveMode.ReconfigureBeeTask => ReconfigureBeeTaskAsync(),
            InteractiveMode.SomethingElse     => PromptService.SaySomethingSpecialAsync(cancellationToken),
            _                                 => throw new ArgumentOutOfRangeException(nameof(mode))
        });
    }

    /// <summary>
    /// Builds a plan, enqueues it through the queue manager, reloads the stored Instructions by the
    /// returned id, then executes it directly on the selected worker in this process. The logger is
    /// unmuted only while ExecutePlanAsync runs.
    /// </summary>
    private async Task RunBeeTaskAsync()
    {
        // The scope, context and manager live until the method ends, so they remain available
        // through execution.
        await using var scope           = ServiceProvider.CreateAsyncScope();
        await using var apiaryContext   = scope.ServiceProvider.GetRequiredService<ApiaryContext>();
        var             manager         = scope.ServiceProvider.GetRequiredService<BeehiveQueueManager>();

        var plan = await GetTaskEnqueueingPlanAsync(scope.ServiceProvider);
        if (plan is null)
        {
            return;
        }

        var (worker, enqueueingPlan) = plan.Value;
        // CliReservedRun is set only on this path; the plain enqueue path sets RunAsSoonAsPossible
        // alone.
        enqueueingPlan.CliReservedRun     = true;
        enqueueingPlan.RunAsSoonAsPossible = true;

        var enqueuedInstructions            = await manager.TryEnqueueAsync(enqueueingPlan);
        // The lookup is skipped when enqueueing failed, and both failure cases print the same
        // message.
        var storedInstructions              = enqueuedInstructions is null 
            ? null 
            : await apiaryContext.Instructions.FirstOrDefaultAsync(i => i.Id == enqueuedInstructions.InstructionsId);

        if (enqueuedInstructions is null || storedInstructions is null)
        {
            Console.WriteLine("Error enqueueing new Instructions");
            return;
        }

        Console.WriteLine();
        Console.WriteLine("Starting Task... Enabling the TaskLogger to show Process");
        Console.WriteLine();
        BeehiveLogger.Silence = false;

        // If execution throws, Silence is not set back to true here; OnFlyingAsync's catch sets it
        // to false instead.
        var result = await worker.ExecutePlanAsync(new BeeTaskPlan(storedInstructions, enqueuedInstructions));
        BeehiveLogger.Silence = true;

        Console.WriteLine();
        Console.WriteLine($"Task exited with code {result.ExitState}. Silencing the TaskLogger to reduce verbosity");
    }

    /// <summary>
    /// Queues one saved setup to run as soon as possible on the first available WorkerBee. Returns
    /// quietly when the operator backs out of any selection step.
    /// </summary>
    private async Task EnqueueBeeTaskAsync()
    {
        await using var scope   = ServiceProvider.CreateAsyncScope();
        var             manager = scope.ServiceProvider.GetRequiredService<BeehiveQueueManager>();

        var plan = await GetTaskEnqueueingPlanAsync(scope.ServiceProvider);
        if (plan is null)
        {
            return;
        }

        // The worker instance is discarded; only the plan is needed to queue the task.
        var (_, enqueueingPlan) = plan.Value;
        enqueueingPlan.RunAsSoonAsPossible = true;

        var enqueuedInstructions = await manager.TryEnqueueAsync(enqueueingPlan);
        Console.WriteLine(enqueuedInstructions is null
            ? "Plan could not be enqueued"
            : $"Enqueued Plan {enqueueingPlan} for next run at {enqueuedInstructions.RequestedExecutionDate} [UTC]");
    }

    /// <summary>
    /// Creates a configuration, optionally seeded from an existing one. If cloning yields no
    /// instructions or no resolvable type, the operator picks the task type instead, and any
    /// selected base instructions are still passed to ConfigureInstructions with that type.
    /// </summary>
    private async Task ConfigureBeeTaskAsync()
    {
        await using var scope = ServiceProvider.CreateAsyncScope();
        var worker = PromptService.SelectAndInstantiateWorkerBee(scope.ServiceProvider);
        if (worker is not { })
        {
            return;
        }

        Instructions? baseInstructions = null;
        Type? type                     = null;
        var cloneExisting              = Prompt.Confirm("Do you want to clone an existing BeeTask Configuration?");
        Console.WriteLine();
        if (cloneExisting)
        {
            baseInstructions = await _promptService.SelectBeeTaskInstructionsAsync(worker);
            if (baseInstructions is { })
            {
                type = DiscoveryHelper.BeeTaskType(worker, baseInstructions.Source);
            }
        }

        if (type is null)
        {
            if (cloneExisting)
            {
                Console.WriteLine("Could not get BeeTask Type from Instructions. Creating new configuration from Scratch");
                Console.WriteLine();
            }
            
            type = PromptService.SelectWorkerBeeTask(worker);
        }

        if (type is null)
        {
            Console.WriteLine("Could not resolve the BeeTask type");
            return;
        }

        var instructions = _promptService.ConfigureInstructions(type, baseInstructions);
        if (instructions is not { })
        {
            Console.WriteLine("Invalid Instructions Configuration");
            return;
        }

        // A clone gets a fresh Guid so the saved copy does not carry the source's Id.
        if (cloneExisting)
        {
            instructions.Id = Guid.NewGuid();
        }
        
        await SaveInstructionsAsync(type, instructions);
    }

    /// <summary>
    /// Edits an existing configuration in place, keeping its Id. Unlike the other experiences, the
    /// worker is instantiated from ServiceProvider directly, without creating a scope.
    /// </summary>
    private async Task ReconfigureBeeTaskAsync()
    {
        var worker = PromptService.SelectAndInstantiateWorkerBee(ServiceProvider);
        if (worker is not { })
        {
            return;
        }

        var instructions = await _promptService.SelectBeeTaskInstructionsAsync(worker);
        if (instructions is not { })
        {
            return;
        }
        
        var type = DiscoveryHelper.BeeTaskType(worker, instructions.Source);
        if (type is not { })
        {
            Console.WriteLine("Could not resolve the BeeTask type");
            return;
        }

        instructions = _promptService.ConfigureInstructions(type, instructions);
        if (instructions is not { })
        {
            Console.WriteLine("Invalid Instructions Configuration");
            return;
        }
        
        await SaveInstructionsAsync(type, instructions);
    }

    /// <summary>
    /// Asks for a new name until the repository reports no duplicate, then upserts once. On failure
    /// it offers a single retry, optionally after reconfiguring; a second failure propagates to the
    /// catch in OnFlyingAsync.
    /// </summary>
    private async Task SaveInstructionsAsync(Type beeTaskType, Instructions instructions)
    {
        await using var scope        = ServiceProvider.CreateAsyncScope();
        var             repository   = scope.ServiceProvider.GetRequiredService<BeehiveInstructionsRepository>();
        
        while (await repository.IsDuplicatedNameAsync(instructions))
        {
            Console.WriteLine($"A configuration named '{instructions.Name}' already exists for Beehive");
            // The Required validator rejects empty input, and the loop re-checks each new name
            // against the repository.
            instructions.Name = Prompt.Input<string>("Insert a new Name", validators: new[] { Sharprompt.Validators.Required() });
            Console.WriteLine();
        }
        
        try
        {
            await repository.UpsertAsync(instructions);
            Console.WriteLine("Configuration Saved");
        }
        catch (Exception ex)
        {
            Logger.Fatal(ex, "Error occurred while saving configuration to database");
            var retry = Prompt.Confirm("Do you want to retry?", true);
            Console.WriteLine();

            if (retry)
            {
                if (Prompt.Confirm("Do you want to adjust configuration?", false))
                {
                    Console.WriteLine();
                    // If ConfigureInstructions gives back null, the unadjusted configuration is
                    // retried. The renamed value is not checked against the unique-name rule a
                    // second time.
                    instructions = _promptService.ConfigureInstructions(beeTaskType, instructions) ?? instructions;
                }

                await repository.UpsertAsync(instructions);
                Console.WriteLine("Configuration Saved");
            }
            else
            {
                Console.WriteLine("Configuration has NOT been saved");
            }
        }
    }

    /// <summary>
    /// Returns null when the operator backs out of the worker or instructions selection, or when
    /// the task type cannot be resolved from the instructions' Source.
    /// </summary>
    private async Task<(IWorkerBee bee, EnqueueingPlan plan)?> GetTaskEnqueueingPlanAsync(IServiceProvider serviceProvider)
    {
        var worker       = PromptService.SelectAndInstantiateWorkerBee(serviceProvider);
        if (worker is not { })
        {
            return null;
        }

        var instructions = await _promptService.SelectBeeTaskInstructionsAsync(worker);
        if (instructions is not { })
        {
            return null;
        }
        
        var type         = DiscoveryHelper.BeeTaskType(worker, instructions.Source);
        if (type is not { })
        {
            Console.WriteLine("Could not resolve the BeeTask type");
            return null;
        }

        // A null result leaves OverriddenExecutionParams null, so the plan carries no parameter
        // overrides.
        var result = _promptService.InitializeAndConfigureParams(type, instructions);
        var plan   = new EnqueueingPlan(instructions)
        {
            OverriddenExecutionParams = result?.ExecutionParams
        };
        
        return (worker, plan);
    }
}
