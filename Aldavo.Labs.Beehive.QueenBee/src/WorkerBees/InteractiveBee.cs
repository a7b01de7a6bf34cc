/*
 * Runs an interactive console loop inside the host. In each round it clears the screen, silences
 * the shared BeehiveLogger, shows a header the first time, and asks the user to pick a mode. It
 * then sends the choice to one of several paths: running a task now, enqueuing it, configuring it,
 * or reconfiguring it. The run and enqueue paths both pass an EnqueueingPlan to EnqueuerService.
 * The configure and reconfigure paths both end in SaveInstructionsAsync, which inserts or updates
 * Instructions in the database. When the user stops repeating, or cancellation is requested, the
 * loop ends and the whole host application is stopped.
 */
using AgileObjects.AgileMapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;
using Aldavo.Labs.Beehive.QueenBee.Abstractions;
using Aldavo.Labs.Beehive.QueenBee.Attributes;
using Aldavo.Labs.Beehive.QueenBee.Core;
using Aldavo.Labs.Beehive.QueenBee.Core.Interfaces;
using Aldavo.Labs.Beehive.QueenBee.Core.Logger;
using Aldavo.Labs.Beehive.QueenBee.Core.Models;
using Aldavo.Labs.Beehive.QueenBee.Core.Services;
using Aldavo.Labs.Beehive.QueenBee.Enums;
using Aldavo.Labs.Beehive.QueenBee.Helpers;
using Sharprompt;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Instructions = Aldavo.Labs.Beehive.ApiaryEntities.Entities.Instructions;

namespace Aldavo.Labs.Beehive.QueenBee.WorkerBees;

[InternalWorkerBee, BeeDescriptor(Name = "InteractiveBee", Description = "Provide CLI Interactive Tools when starting Beehive using Command Prompt")]
public class InteractiveBee : WorkerBee
{
    /// <summary>
    /// Used only after the loop ends, to shut down the whole host.
    /// </summary>
    private readonly IHostApplicationLifetime _applicationLifetime;
    /// <summary>
    /// Shared by the run and enqueue paths to put plans on the queue.
    /// </summary>
    private readonly EnqueuerService _enqueuer;
    /// <summary>
    /// Set after the first header so later rounds of the loop skip it and its two-second pause.
    /// </summary>
    private bool _headerShown;

    public InteractiveBee(IServiceProvider globalProvider, IHostApplicationLifetime applicationLifetime, EnqueuerService enqueuer) : base(globalProvider)
    {
        _applicationLifetime = applicationLifetime;
        _enqueuer = enqueuer;
    }

    /// <summary>
    /// Any exception from a round is logged at Debug and swallowed, so the user can still choose to
    /// repeat. Silence is reset to false on both the success and the failure path. The token is
    /// checked only at the top of each round.
    /// </summary>
    protected override async Task OnFlyingAsync(CancellationToken cancellationToken = default)
    {
        var @continue = true;
        while (@continue && !cancellationToken.IsCancellationRequested)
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

            @continue = Prompt.Confirm("Do you want to repeat the experience?", true);
            Console.WriteLine();
        }

        // If the token is already cancelled, this delay throws, so the exit message and
        // StopApplication are skipped on the cancellation path.
        await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken);
        Console.WriteLine("Exiting from Interactive WorkerBee...");
        Console.WriteLine();

        await Task.Delay(TimeSpan.FromSeconds(2), cancellationToken);
        // Calls StopApplication only if the host is not already shutting down.
        if (!_applicationLifetime.ApplicationStopping.IsCancellationRequested)
        {
            _applicationLifetime.StopApplication();
        }
    }

    private async Task StartInteractivePromptAsync(CancellationToken cancellationToken = default)
    {
        Console.Clear();
        // Keeps log output from mixing with the prompts. OnFlyingAsync turns logging back on after
        // the round.
        BeehiveLogger.Silence = true;

        if (!_headerShown)
        {
            PromptHelper.WriteHeader();
            await Task.Delay(TimeSpan.FromSeconds(2), cancellationToken);
            _headerShown = true;
        }

        var mode = Prompt.Select<InteractiveMode>("Which of these experiences do you want to try?");
        Console.WriteLine();

        // An unexpected mode throws here, and that exception is caught by the loop in
        // OnFlyingAsync.
        await (mode switch
        {
            InteractiveMode.RunBeeTask => RunBeeTaskAsync(cancellationToken),
            InteractiveMode.EnqueuingBeeTask => EnqueueBeeTaskAsync(cancellationToken),
            InteractiveMode.ConfigureBeeTask => ConfigureBeeTaskAsync(cancellationToken),
            InteractiveMode.ReconfigureBeeTask => ReconfigureBeeTaskAsync(cancellationToken),
            InteractiveMode.SomethingElse => PromptHelper.SaySomethingSpecialAsync(cancellationToken),
            _ => throw new ArgumentOutOfRangeException(nameof(mode))
        });
    }

    /// <summary>
    /// Each call opens and disposes its own database context. A failed save can lead to a recursive
    /// call, which opens a fresh context and runs every check again.
    /// </summary>
    private async Task SaveInstructionsAsync(IWorkerBee workerBee, Type beeTaskType, Instructions instructions, CancellationToken cancellationToken = default)
    {
        await using var ctx = BeehiveEnvironment.Database.CreateConnection();

        // The beehive is checked with workerBee.BeehiveId. The name check below uses
        // instructions.BeehiveId.
        if (!await ctx.Beehives.AnyAsync(b => b.Id == workerBee.BeehiveId, cancellationToken)) throw new Exception("Could not find Beehive anymore");

        // Asks again until no other record in the same beehive has this name. Records with the
        // same Id are excluded, so an edit can keep its own name. For example, an edited record
        // named "daily" passes, but a new record named "daily" next to an existing one must be
        // renamed.
        while (await ctx.Instructions.AnyAsync(yc => yc.Id != instructions.Id && yc.BeehiveId == instructions.BeehiveId && yc.Name == instructions.Name, cancellationToken))
        {
            Console.WriteLine($"A configuration named '{instructions.Name}' already exists for Beehive");
            instructions.Name = Prompt.Input<string>("Insert a new Name", null, null, new[] { Validators.Required() });
            Console.WriteLine();
        }

        // The filtered Include loads only Scheduled queue entries, so only those pick up the new
        // ExecutionParams. Other entries are not loaded and stay unchanged.
        var storage = await ctx.Instructions.Include(i => i.Queue.Where(q => q.State == EnqueuedInstructionsState.Scheduled))
                               .FirstOrDefaultAsync(i => i.Id == instructions.Id, cancellationToken);

        if (storage is not null)
        {
            foreach (var q in storage.Queue) q.ExecutionParams = instructions.ExecutionParams;
            // The stored LastExecutionDate is copied onto the edited object before mapping, so the
            // stored value is kept and the caller's copy ends up holding the database value rather
            // than the one the prompts carried.
            instructions.LastExecutionDate = storage.LastExecutionDate;
            // Copies the edited values onto the tracked entity. Marking it Modified makes every
            // column be written.
            Mapper.Map(instructions).Over(storage);
            ctx.Entry(storage).State = EntityState.Modified;
        }
        else
        {
            // No record has this Id, so the instructions are inserted. Cloned configurations reach
            // this branch because they get a new Guid.
            await ctx.Instructions.AddAsync(instructions, cancellationToken);
        }

        try
        {
            await ctx.SaveChangesAsync(cancellationToken);
            Console.WriteLine("Configuration Saved");
        }
        catch (Exception ex)
        {
            Logger.Fatal(ex, "Error occurred while saving configuration to database");
            // On retry, the prompts can be run again with the current values as defaults. The
            // method then calls itself, so each retry adds one level of recursion.
            var retry = Prompt.Confirm("Do you want to retry?", true);
            Console.WriteLine();

            if (retry)
            {
                if (Prompt.Confirm("Do you want to adjust configuration?", false))
                {
                    Console.WriteLine();
                    instructions = PromptHelper.GetInstructions(workerBee, beeTaskType, instructions);
                }

                await SaveInstructionsAsync(workerBee, beeTaskType, instructions, cancellationToken);
            }
            else
            {
                Logger.Error("Configuration has NOT been saved");
            }
        }
    }


    /// <summary>
    /// Queues the selected instructions to run as soon as possible, without executing them in this
    /// process.
    /// </summary>
    private async Task EnqueueBeeTaskAsync(CancellationToken cancellationToken)
    {
        var worker = PromptHelper.SelectAndInstantiateWorkerBee(ServiceProvider);
        if (worker is null) return;

        var instructions = await PromptHelper.SelectBeeTaskInstructionsAsync(worker, cancellationToken);
        if (instructions is null) return;

        var bee = DiscoveryHelper.BeeTaskType(worker, instructions.Source);
        if (bee is null)
        {
            Console.WriteLine("Could not resolve the BeeTask type");
            return;
        }

        var runner = PromptHelper.InitializeAndConfigureParams(worker, bee, instructions);
        // If parameter setup returns no runner, OverriddenExecutionParams is null.
        var plan = new EnqueueingPlan(instructions) { RunAsSoonAsPossible = true, OverriddenExecutionParams = runner?.ExecutionParams };
        var instForPlan = await _enqueuer.EnqueuePlanAsync(plan);

        if (instForPlan is null) Console.WriteLine("Plan could not be enqueued");
        else Console.WriteLine($"Enqueued Plan {plan} for next run at {instForPlan.RequestedExecutionDate} [UTC]");
    }

    /// <summary>
    /// Enqueues a plan tied to this bee's BeehiveId and marked CliReservedRun, then executes the
    /// returned instance directly on the selected worker.
    /// </summary>
    private async Task RunBeeTaskAsync(CancellationToken cancellationToken)
    {
        var config = await GetTaskEnqueueingPlanAsync(cancellationToken);
        if (config is null) return;

        var (worker, plan) = config.Value;
        plan.CliReservedRun = true;
        plan.RunAsSoonAsPossible = true;
        plan.EnforcedBeehiveId = BeehiveId;

        var instForPlan = await _enqueuer.EnqueuePlanAsync(plan);
        if (instForPlan is null)
        {
            Console.WriteLine("Error enqueueing new Instructions");
            return;
        }

        Console.WriteLine();
        Console.WriteLine("Starting Task... Enabling the TaskLogger to show Process");
        Console.WriteLine();

        // Logging is turned on only while the task runs. If ExecutePlanAsync throws, Silence stays
        // false until the catch in OnFlyingAsync sets it to false again.
        BeehiveLogger.Silence = false;
        var output = await worker.ExecutePlanAsync(instForPlan, cancellationToken);
        BeehiveLogger.Silence = true;

        Console.WriteLine();
        Console.WriteLine($"Task exited with code {output.ExitState}. Silencing the TaskLogger to reduce verbosity");
    }

    /// <summary>
    /// Creates new Instructions, either from scratch or cloned from an existing configuration of
    /// the selected worker.
    /// </summary>
    private async Task ConfigureBeeTaskAsync(CancellationToken cancellationToken)
    {
        var worker = PromptHelper.SelectAndInstantiateWorkerBee(ServiceProvider);
        if (worker is null) return;

        Instructions? oldConfiguration = null;
        var beeTaskType = default(Type);

        var cloning = Prompt.Confirm("Do you want to clone an existing BeeTask Configuration?");
        Console.WriteLine();

        if (cloning)
        {
            oldConfiguration = await PromptHelper.SelectBeeTaskInstructionsAsync(worker, cancellationToken);
            if (oldConfiguration is not null) beeTaskType = DiscoveryHelper.BeeTaskType(worker, oldConfiguration.Source);
        }

        // The fallback runs whenever cloning gave no type, whether no instructions were picked or
        // the type could not be resolved. The message below prints in both cases.
        if (beeTaskType is null)
        {
            if (cloning)
            {
                Console.WriteLine("Could not get BeeTask Type from Instructions. Creating new configuration from Scratch");
                Console.WriteLine();
            }

            beeTaskType = PromptHelper.SelectWorkerBeeTask(worker);
        }

        if (beeTaskType is null)
        {
            Console.WriteLine("Could not resolve the BeeTask type");
            return;
        }

        var instructions = PromptHelper.GetInstructions(worker, beeTaskType, oldConfiguration);
        if (instructions is null)
        {
            Console.WriteLine("Invalid Instructions Configuration");
            return;
        }

        // A clone needs a new Id so saving inserts a copy instead of overwriting the source.
        // Because the Ids now differ, the name check forces a name other than the source's.
        if (cloning) instructions.Id = Guid.NewGuid();
        await SaveInstructionsAsync(worker, beeTaskType, instructions, cancellationToken);
    }

    /// <summary>
    /// Keeps the selected Id, so SaveInstructionsAsync updates the existing record and its
    /// scheduled queue entries.
    /// </summary>
    private async Task ReconfigureBeeTaskAsync(CancellationToken cancellationToken)
    {
        var worker = PromptHelper.SelectAndInstantiateWorkerBee(ServiceProvider);
        if (worker is null) return;

        var instructions = await PromptHelper.SelectBeeTaskInstructionsAsync(worker, cancellationToken);
        if (instructions is null) return;

        var beeTaskType = DiscoveryHelper.BeeTaskType(worker, instructions.Source);
        if (beeTaskType is null)
        {
            Console.WriteLine("Could not resolve the BeeTask type");
            return;
        }

        instructions = PromptHelper.GetInstructions(worker, beeTaskType, instructions);
        if (instructions is null)
        {
            Console.WriteLine("Invalid Instructions Configuration");
            return;
        }

        await SaveInstructionsAsync(worker, beeTaskType, instructions, cancellationToken);
    }

    /// <summary>
    /// Returns null when the user selects nothing or the task type cannot be resolved. The plan
    /// carries no scheduling flags, so the caller sets them.
    /// </summary>
    private async Task<(IWorkerBee Bee, EnqueueingPlan Plan)?> GetTaskEnqueueingPlanAsync(CancellationToken cancellationToken = default)
    {
        var worker = PromptHelper.SelectAndInstantiateWorkerBee(ServiceProvider);
        if (worker is null) return null;

        var instructions = await PromptHelper.SelectBeeTaskInstructionsAsync(worker, cancellationToken);
        if (instructions is null) return null;

        var beeTaskType = DiscoveryHelper.BeeTaskType(worker, instructions.Source);
        if (beeTaskType is null)
        {
            Console.WriteLine("Could not resolve the BeeTask type");
            return null;
        }

        var runner = PromptHelper.InitializeAndConfigureParams(worker, beeTaskType, instructions);
        var plan = new EnqueueingPlan(instructions) { OverriddenExecutionParams = runner?.ExecutionParams };
        return (worker, plan);
    }
}
