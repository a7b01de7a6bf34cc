/*
 * Runs a recurring tick that first schedules instructions, then assigns enqueued ones, then
 * fetches the next scheduled batch and dispatches each entry concurrently. Each entry is
 * dispatched by finding a worker bee type from the instruction's Source, resolving that type from
 * the global service provider, and passing it a BeeTaskPlan. Resolution problems are logged and
 * skipped, so only that one entry is affected.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Aldavo.Labs.Beehive.ApiaryEntities.Entities;
using Aldavo.Labs.Beehive.QueenBee.Abstractions;
using Aldavo.Labs.Beehive.QueenBee.Attributes;
using Aldavo.Labs.Beehive.QueenBee.Core.Interfaces;
using Aldavo.Labs.Beehive.QueenBee.Core.Models;
using Aldavo.Labs.Beehive.QueenBee.Core.Services;
using Aldavo.Labs.Beehive.QueenBee.Helpers;

namespace Aldavo.Labs.Beehive.QueenBee.WorkerBees
{
    [InternalWorkerBee]
    [BeeDescriptor(Name = "EnqueuerBee", Description = "Provide Enqueuing Features for Task Instructions assigned to this Beehive")]
    public class EnqueuerBee : TirelessWorkerBee
    {
        /// <summary>
        /// Supplies all three queue steps run on each tick.
        /// </summary>
        private readonly EnqueuerService _enqueuer;
        /// <summary>
        /// Kept so worker bees can be resolved by a type known only at runtime.
        /// </summary>
        private readonly IServiceProvider _globalServiceProvider;

        public EnqueuerBee(IServiceProvider globalProvider, EnqueuerService enqueuer) :
            base(globalProvider, TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(15))
        {
            _globalServiceProvider = globalProvider;
            _enqueuer              = enqueuer;
        }

        /// <summary>
        /// The three steps are awaited in order, so fetching starts only after scheduling and
        /// assignment finish. The dispatches then run concurrently, and the tick ends when all of
        /// them complete.
        /// </summary>
        protected override async Task OnTickAsync(CancellationToken cancellationToken = default)
        {
            // Schedule All Instructions tha need to be added to the queue
            await _enqueuer.ScheduleInstructionsAsync();

            // Assign all instructions that are enqueued but still not allocated to the beehive
            await _enqueuer.AssignEnqueuedInstructionsAsync();

            // Execute the enqueued instructions
            await Task.WhenAll(
                               (await _enqueuer.GetNextScheduledInstructionsAsync())
                              .Select(i => AskWorkerBeeToRunInstructionsAsync(i, cancellationToken)));
        }

        /// <summary>
        /// Only a missing Instructions relationship throws, which faults the whole Task.WhenAll. A
        /// missing type, an unregistered service or a wrong type each log an error and return.
        /// </summary>
        private async Task AskWorkerBeeToRunInstructionsAsync(EnqueuedInstructions               enqueuedInstructions,
                                                              CancellationToken                  cancellationToken = default)
        {
            if (enqueuedInstructions.Instructions is null) throw new Exception("EnqueuedInstructions hasn't got the Instructions relationship loaded");
            Logger.Information($"Asking WorkerBee to execute instructions for {enqueuedInstructions.Instructions.Name} using Source {enqueuedInstructions.Instructions.Source}");

            // The instruction's Source is the key used to find the worker bee class.
            var workerBeeType = DiscoveryHelper.WorkerBeeTypeByTaskName(enqueuedInstructions.Instructions.Source, Logger);

            if (workerBeeType is null)
            {
                Logger.Error($"WorkerBee Type for {enqueuedInstructions.Instructions.Source} could not be found, have you checked the attribute [TaskFor(typeof(WorkerBee))] exists?");
                return;
            }

            // GetService returns null rather than throwing when the type is not registered.
            var workerBee = _globalServiceProvider.GetService(workerBeeType);

            if (workerBee is null)
            {
                Logger.Error($"{workerBeeType.FullName} could not be found in current ServiceProvider Scope");
                return;
            }

            if (workerBee is not IWorkerBee bee)
            {
                Logger.Error($"Requested WorkerBee {workerBee.GetType().FullName} is not an instance of IWorkerBee type");
                return;
            }

            // The plan carries the bee, the instruction definition and the queue entry it came
            // from.
            var taskPlan = new BeeTaskPlan(bee, enqueuedInstructions.Instructions, enqueuedInstructions);

            // A false result ends quietly with nothing logged.
            if (await bee.TryToExecutePlanAsync(taskPlan, cancellationToken))
            {
                Logger.Information($"{workerBeeType.Name} is executing the requested Plan {taskPlan}");
            }
        }
    }
}
