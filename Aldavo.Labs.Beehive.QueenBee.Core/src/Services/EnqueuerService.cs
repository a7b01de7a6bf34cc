/*
 * Purges, schedules and distributes queued runs of the instructions owned by this beehive. On
 * initialization it deletes this beehive's pending queue entries and then aborts most of the
 * unfinished ones that remain. ScheduleInstructionsAsync sends every instruction through
 * EnqueuePlanAsync, which applies the enabled, concurrency and duplicate checks before taking the
 * next slot on the frequency grid. AssignEnqueuedInstructionsAsync hands pending entries that fall
 * due soon to the least-loaded live beehive through AssignEnqueuedElementAsync, and
 * GetNextScheduledInstructionsAsync returns the due entries whose outgoing assignment points here.
 * Each method opens its own database context, so no tracked entity is shared between calls.
 */
using Microsoft.EntityFrameworkCore;
using Aldavo.Labs.Beehive.ApiaryEntities.Entities;
using Aldavo.Labs.Beehive.ApiaryEntities.Enums;
using Aldavo.Labs.Beehive.QueenBee.Core.Abstractions;
using Aldavo.Labs.Beehive.QueenBee.Core.Models;

namespace Aldavo.Labs.Beehive.QueenBee.Core.Services;

public class EnqueuerService : AsyncInitializingService
{
    /// <summary>
    /// Supplies UtcNow and the heartbeat threshold used in every date and liveness comparison
    /// below.
    /// </summary>
    private readonly SynchronizedClock _synchronizedClock;
    /// <summary>
    /// Provides this beehive's Id, Assembly and Version, which scope the queries and select the
    /// eligible beehives.
    /// </summary>
    private readonly BeehiveService    _beehiveService;
    private readonly IServiceProvider  _serviceProvider;

    public EnqueuerService(IServiceProvider serviceProvider, BeehiveService beehiveService, SynchronizedClock synchronizedClock)
    {
        _serviceProvider  = serviceProvider;
        _beehiveService   = beehiveService;
        _synchronizedClock = synchronizedClock;
    }

    /// <summary>
    /// Removal runs first and saves on its own, so the abort pass only sees entries that are
    /// neither pending nor completed, provided the removal succeeded.
    /// </summary>
    protected override async Task InitializeAsync()
    {
        Logger.Information("Purging Beehive Queue");

        await RemovePendingQueuedElementsAsync();
        await AbortUnfulfilledQueuedElementsAsync();
    }

    private async Task RemovePendingQueuedElementsAsync()
    {
        await using var dbContext = BeehiveEnvironment.Database.CreateConnection();

        var pendingQueuedElements = dbContext.EnqueuedInstructions
            .Include(q => q.Assignments)
            .Include(q => q.InstructionsStatesHistory)
            .Include(q => q.Report)
            .Where(q => q.Instructions.BeehiveId == _beehiveService.Id && q.State == QueueState.Pending);

        // Enumerating the query loads the entries, and they are tracked by this context; the
        // loaded child collections are emptied and any report is removed before the parents are
        // deleted.
        foreach (var queuedElement in pendingQueuedElements)
        {
            queuedElement.Assignments.Clear();
            queuedElement.InstructionsStatesHistory.Clear();

            if (queuedElement.Report is not null)
                dbContext.QueueReports.Remove(queuedElement.Report);
        }

        // RemoveRange enumerates the query again, and identity resolution hands back the instances
        // already tracked above.
        dbContext.EnqueuedInstructions.RemoveRange(pendingQueuedElements);
        await dbContext.SaveChangesAsync();
    }

    private async Task AbortUnfulfilledQueuedElementsAsync()
    {
        await using var dbContext = BeehiveEnvironment.Database.CreateConnection();

        var enqueuedInstructions = dbContext.EnqueuedInstructions
            .Include(q => q.Assignments)
            .Where(q => q.Instructions.BeehiveId == _beehiveService.Id && q.State != QueueState.Completed &&  !q.IsAborted);

        // Latest committed assignment, by AssignedDate, of each entry that is not completed and
        // not aborted.
        foreach (var enqueuedInstruction in enqueuedInstructions)
        {
            var mostRecentAssignment = enqueuedInstruction
                .Assignments
                .OrderByDescending(a => a.AssignedDate)
                .FirstOrDefault(a => a.State == AssignmentState.Committed);

            // A scheduled entry is kept when it has no committed assignment or its latest
            // committed assignment belongs to another beehive. A scheduled entry committed to this
            // beehive is aborted, and so is an entry in any other unfinished state.
            if (enqueuedInstruction.State == QueueState.Scheduled &&
                mostRecentAssignment?.BeehiveId != _beehiveService.Id)
                continue;

            enqueuedInstruction.IsAborted = true;
        }

        await dbContext.SaveChangesAsync();
    }

    public async Task ScheduleInstructionsAsync()
    {
        await using var dbContext = BeehiveEnvironment.Database.CreateConnection();

        var instructions = await dbContext.Instructions
            .Where(i => i.BeehiveId == _beehiveService.Id)
            .ToListAsync();

        // Every instruction is enqueued concurrently, and each call opens its own context, so no
        // context is shared between the tasks.
        await Task.WhenAll(instructions.Select(EnqueueInstructionAsync));
    }

    public async Task AssignEnqueuedInstructionsAsync()
    {
        var enqueuedInstructions = await GetEnqueuedInstructionsToBeAssignedAsync();
        foreach (var enqueuedInstruction in enqueuedInstructions)
        {
            // Only the newest assignment decides, whatever its state.
            var mostRecentAssignment = enqueuedInstruction
                .Assignments
                .MaxBy(a => a.AssignedDate);

            // An entry is left alone while its latest assignment is committed or forced and that
            // beehive's heartbeat is newer than the threshold. With no assignment the condition is
            // false, and the entry goes on to assignment.
            if ((mostRecentAssignment?.State == AssignmentState.Committed || (mostRecentAssignment?.Forced ?? false)) &&
                mostRecentAssignment?.Beehive?.LastHeartBeat > _synchronizedClock.ActiveBeehiveHeartBeatThreshold)
                continue;

            // A recent assignment is given time to be answered. Example: with a 30 s expiration,
            // an assignment made at 12:00:00 is still respected at 12:00:20. With no assignment
            // the comparison is false.
            if (mostRecentAssignment?.AssignedDate.Add(BeehiveEnvironment.EnqueuerAssignmentExpirationTime) >= _synchronizedClock.UtcNow)
                continue;

            var assignment = await AssignEnqueuedElementAsync(enqueuedInstruction.Id);
            if (assignment is not null)
                Logger.Information($"Requested{(assignment.Forced ? " forced " : "")}assignment for QueuedElement {enqueuedInstruction.Id} to Beehive {assignment.BeehiveId}");
        }
    }

    /// <summary>
    /// Due entries ready to run here: not aborted, not CLI-reserved, enabled or manual, and holding
    /// an outgoing assignment to this beehive.
    /// </summary>
    public async Task<IEnumerable<EnqueuedInstructions>> GetNextScheduledInstructionsAsync()
    {
        await using var dbContext = BeehiveEnvironment.Database.CreateConnection();

        return await dbContext.EnqueuedInstructions
            .Include(q => q.Instructions)
            .Where(q =>
                !q.IsAborted &&
                !q.IsCliReservedRun &&
                 q.RequestedExecutionDate <= _synchronizedClock.UtcNow &&
                (q.Instructions.Enabled || q.IsManualRun) &&
                 q.Assignments.Any(a => a.State == AssignmentState.Outgoing && a.BeehiveId == _beehiveService.Id))
        .ToArrayAsync();
    }

    public Task<EnqueuedInstructions?> EnqueueInstructionAsync(Instructions instructions)
    {
        return EnqueuePlanAsync(new EnqueueingPlan(instructions));
    }

    /// <summary>
    /// Returns null when the plan is rejected, otherwise the entry it saved.
    /// </summary>
    public async Task<EnqueuedInstructions?> EnqueuePlanAsync(EnqueueingPlan plan)
    {
        // HINT: Manual runs and cli reserved runs are enqueued right away,
        //       without any concurrency or scheduling checks.
        if (plan.RunAsSoonAsPossible || plan.CliReservedRun)
            return await CreateEnqueuedInstructionAsync(plan, _synchronizedClock.UtcNow);

        if (!plan.Instructions.Enabled)
            return null;

        var activeEnqueuedInstructions = await GetEnqueuedInstructionsAsync(plan.Instructions.Id);
        var activeEnqueuedInstructionsCount = activeEnqueuedInstructions.Length;

        // HINT: This means that the instructions were never executed but are already enqueued
        if (plan.Instructions.LastExecutionDate is null && activeEnqueuedInstructionsCount > 0)
            return null;

        // A MaxConcurrency of 0 means no limit. Example: with MaxConcurrency 2 and two active
        // entries, nothing new is enqueued.
        if (plan.Instructions.MaxConcurrency != 0 && activeEnqueuedInstructionsCount >= plan.Instructions.MaxConcurrency)
            return null;

        var nextExecutionDate = GetNextExecutionDate(plan);

        // A pending entry at or before the computed slot already covers that run.
        if (activeEnqueuedInstructions.Any(q => q.State == QueueState.Pending && q.RequestedExecutionDate <= nextExecutionDate))
            return null;

        return await CreateEnqueuedInstructionAsync(plan, nextExecutionDate);
    }

    /// <summary>
    /// The number of postponements is capped by the integer value of the priority. Example: a
    /// priority cast to 3 allows three postponements, and the fourth request returns false.
    /// </summary>
    public async Task<bool> RequestTaskPlanPostponeAsync(BeeTaskPlan taskPlan, CancellationToken cancellationToken = default)
    {
        if (taskPlan.QueuedElement.PostponedCount >= (int)taskPlan.Instructions.Priority)
            return false;

        await using var dbContext = BeehiveEnvironment.Database.CreateConnection();

        var queuedElement = await dbContext.EnqueuedInstructions
            .Include(q => q.Assignments)
            .FirstOrDefaultAsync(q => q.Id == taskPlan.QueuedElement.Id, cancellationToken);

        // The element may have been removed in the meantime: the postpone request fails.
        if (queuedElement is null)
            return false;

        // Initialize next round for QueuedElement, increasing the total amount of postponed occurrences
        queuedElement.PostponedCount       += 1;
        // The entry is moved one DefaultPostponeTime later. Clearing its assignments lets the
        // assignment loop pick it up again.
        queuedElement.RequestedExecutionDate += BeehiveEnvironment.DefaultPostponeTime;

        // Clear all previous assignments and mark as free to run
        queuedElement.Assignments.Clear();

        // A failed save turns into false instead of an exception.
        try
        {
            await dbContext.SaveChangesAsync(cancellationToken);
            return true;
        }
        catch
        {
            return false;
        }
    }

    public async Task<bool> RequestTaskReassignAsync(BeeTaskPlan taskPlan, CancellationToken cancellationToken = default)
    {
        // The requesting worker's beehive is passed as reassignedBy, so it is not picked in the
        // normal pass. The result is false only when the assignment still ends up on that beehive.
        var reassignment = await AssignEnqueuedElementAsync(taskPlan.QueuedElement.Id, taskPlan.WorkerBee.BeehiveId);
        return reassignment?.BeehiveId != taskPlan.WorkerBee.BeehiveId;
    }

    // Support methods
    private async Task<EnqueuedInstructions> CreateEnqueuedInstructionAsync(EnqueueingPlan plan, DateTime executionDate)
    {
        // The plan's parameters override the instruction's own ExecutionParams when they are
        // given.
        var newEnqueuedInstruction = new EnqueuedInstructions
        {
            InstructionsId = plan.Instructions.Id,
            IsManualRun = plan.RunAsSoonAsPossible,
            IsCliReservedRun = plan.CliReservedRun,
            ExecutionParams = plan.OverriddenExecutionParams ?? plan.Instructions.ExecutionParams,
            RequestedExecutionDate = executionDate
        };

        // If the assignment is already specified, enqueue with assignment.
        if (plan.EnforcedBeehiveId is not null)
        {
            // A plan with an enforced beehive is saved with a forced assignment stamped with the
            // current time.
            newEnqueuedInstruction.Assignments.Add(new EnqueuedInstructionsAssignment
            {
                QueuedElementId = newEnqueuedInstruction.Id,
                BeehiveId = plan.EnforcedBeehiveId.Value,
                AssignedDate = _synchronizedClock.UtcNow,
                Forced = true
            });
        }

        await using var dbContext = BeehiveEnvironment.Database.CreateConnection();
        // Adding the entry also adds the assignment attached to it, so one save stores both.
        await dbContext.EnqueuedInstructions.AddAsync(newEnqueuedInstruction);
        await dbContext.SaveChangesAsync();

        Logger.Information($"{plan} enqueued for next run at {newEnqueuedInstruction.RequestedExecutionDate} [UTC]");
        return newEnqueuedInstruction;
    }

    /// <summary>
    /// Returns null when the entry no longer exists or no eligible beehive has a recent heartbeat.
    /// Otherwise it returns the new or reused assignment, already saved.
    /// </summary>
    private async Task<EnqueuedInstructionsAssignment?> AssignEnqueuedElementAsync(Guid enqueuedElementId, Guid? reassignedBy = null)
    {
        await using var dbContext = BeehiveEnvironment.Database.CreateConnection();

        var queuedElement = await dbContext.EnqueuedInstructions
            .Include(q => q.Assignments)
            .Include(q => q.Instructions)
            .FirstOrDefaultAsync(q => q.Id == enqueuedElementId);

        EnqueuedInstructionsAssignment? assignment = null;
        if (queuedElement is not null)
        {
            // Every earlier assignment is revoked, so only the one made below counts as active.
            foreach (var queueAssignment in queuedElement.Assignments)
            {
                queueAssignment.State  = AssignmentState.Revoked;
                queueAssignment.Forced = false;
            }

            // Saving before the load query keeps the revoked rows out of ActiveAssignmentsCount.
            await dbContext.SaveChangesAsync();

            // Shareable instructions may go to any active beehive running the same assembly and version,
            //  otherwise only this beehive is eligible. Forced means that the assignment is forced to happen
            //  when no other beehive can take it.
            var eligibleBeehives = queuedElement.Instructions.Shareable
                ? dbContext.Beehives.Where(b => b.Assembly == _beehiveService.Assembly && b.Version == _beehiveService.Version)
                : dbContext.Beehives.Where(b => b.Id == _beehiveService.Id);

            // The filters sit in the projection itself, since a query that projects ignores Include.
            var availableBeehives = eligibleBeehives
                .Where(b => b.LastHeartBeat > _synchronizedClock.ActiveBeehiveHeartBeatThreshold)
                .Select(b => new
                {
                    b.Id,
                    ActiveAssignmentsCount = b.Assignments.Count(a =>
                        !a.QueuedElement.IsAborted &&
                         a.QueuedElement.State != QueueState.Completed &&
                         a.State != AssignmentState.Rejected &&
                         a.State != AssignmentState.Revoked),
                    CpuLoad = b.Metrics.OrderByDescending(m => m.DateTime).Select(m => (double?)m.CpuUsage).FirstOrDefault()
                });

            var availableBeehivesList = await availableBeehives.ToListAsync();
            if (availableBeehivesList.Any())
            {
                // PriorityQueue dequeues the lowest priority first, so the beehive with the fewest
                // active assignments comes out first. Example: A with 3 and B with 1 gives B
                // first.
                var mostAdaptableBeehives = new PriorityQueue<Guid, double>();
                foreach (var availableBeehive in availableBeehivesList)
                    mostAdaptableBeehives.Enqueue(availableBeehive.Id, availableBeehive.ActiveAssignmentsCount);

                mostAdaptableBeehives.TryPeek(out var mostAdaptableBeehiveId, out _);
                var utcNow = _synchronizedClock.UtcNow;

                // When the reassigning beehive is itself the least loaded, the normal pass is
                // skipped and the forced path below puts the entry back on that beehive.
                if (reassignedBy is null || reassignedBy != mostAdaptableBeehiveId)
                {
                    while (assignment is null && mostAdaptableBeehives.TryDequeue(out var beehiveId, out _))
                    {
                        // A beehive that already held an assignment for this entry, now revoked,
                        // is passed over, so each beehive gets one normal try per entry.
                        if (queuedElement.Assignments.Any(a => a.BeehiveId == beehiveId))
                            continue;

                        assignment = (await dbContext.QueueAssignments.AddAsync(new EnqueuedInstructionsAssignment
                        {
                            QueuedElementId = queuedElement.Id,
                            BeehiveId = beehiveId,
                            AssignedDate = utcNow
                        })).Entity;
                    }
                }

                // This forced fallback runs when every live beehive already had a try, or when the
                // normal pass was skipped. It reuses or creates the assignment for the
                // least-loaded beehive.
                if (assignment is null)
                {
                    var forcedExistingAssignment = queuedElement
                        .Assignments
                        .FirstOrDefault(a => a.BeehiveId == mostAdaptableBeehiveId);

                    assignment = forcedExistingAssignment ??
                                (await dbContext.QueueAssignments.AddAsync(new EnqueuedInstructionsAssignment
                                {
                                    QueuedElementId = queuedElement.Id,
                                    BeehiveId       = mostAdaptableBeehiveId
                                })).Entity;

                    assignment.State        = AssignmentState.Outgoing;
                    assignment.AssignedDate = utcNow;
                    assignment.Forced       = true;
                }

                // The revocations are already saved, so this save stores only the new or changed
                // assignment.
                await dbContext.SaveChangesAsync();
            }
        }

        return assignment;
    }

    /// <summary>
    /// Manual and CLI-reserved runs are left out, so they never count toward concurrency or block
    /// scheduled runs.
    /// </summary>
    private static async Task<EnqueuedInstructions[]> GetEnqueuedInstructionsAsync(Guid instructionsId)
    {
        await using var dbContext = BeehiveEnvironment.Database.CreateConnection();
        return await dbContext.EnqueuedInstructions
            .Where(q =>
                !q.IsAborted &&
                !q.IsManualRun &&
                !q.IsCliReservedRun &&
                 q.InstructionsId == instructionsId &&
                 q.State != QueueState.Completed)
        .ToArrayAsync();
    }

    private async Task<EnqueuedInstructions[]> GetEnqueuedInstructionsToBeAssignedAsync()
    {
        // Entries are picked a little ahead of time. Example: a 5 min threshold at 12:00 selects
        // entries requested before 12:05.
        var dateThreshold = _synchronizedClock.UtcNow.Add(BeehiveEnvironment.EnqueuerAssignmentDateTimeThreshold);

        await using var dbContext = BeehiveEnvironment.Database.CreateConnection();
        return await dbContext.EnqueuedInstructions
            .Include(q => q.Assignments)
            .ThenInclude(a => a.Beehive)
            .Where(q =>
                !q.IsAborted &&
                q.State == QueueState.Pending &&
                q.RequestedExecutionDate < dateThreshold &&
                q.Instructions.BeehiveId == _beehiveService.Id)
        .ToArrayAsync();
    }

    private DateTime GetNextExecutionDate(EnqueueingPlan plan)
    {
        var utcNow = _synchronizedClock.UtcNow;
        var instructions = plan.Instructions;
        if (plan.RunAsSoonAsPossible)
            return utcNow;

        // Catch-up case: once the first date has passed, a run is due now if the instruction never
        // ran or a full period has passed since its last run. Example: frequency 1h, last run
        // 10:00, now 11:30, so 11:00 is before now and the result is now.
        if (instructions.FirstExecutionDate < utcNow && (instructions.LastExecutionDate is null || instructions.LastExecutionDate.Value.Add(instructions.Frequency) < utcNow))
            return utcNow;

        // Whole periods since FirstExecutionDate, plus one, give the next slot on the grid.
        // Example: first at 10:00, frequency 1h, now 12:30 gives 2.5 periods, rounded down to 2,
        // plus one is 3, so the next run is 13:00. A first date half a period ahead gives -0.5,
        // rounded down to -1, plus one is 0, so the first date itself is the next slot.
        var totalTicks            = (utcNow - instructions.FirstExecutionDate).TotalSeconds;
        var totalFrequencyCounter = (long)Math.Floor(totalTicks / instructions.Frequency.TotalSeconds) + 1;
        var nextExecutionDate     = instructions.FirstExecutionDate + TimeSpan.FromSeconds(instructions.Frequency.TotalSeconds * totalFrequencyCounter);

        // Guards against a slot computed before the first date. The first date is returned, or now
        // if the first date has already passed.
        if (nextExecutionDate < instructions.FirstExecutionDate)
            return instructions.FirstExecutionDate < utcNow ? utcNow : instructions.FirstExecutionDate;

        return nextExecutionDate;
    }
}
