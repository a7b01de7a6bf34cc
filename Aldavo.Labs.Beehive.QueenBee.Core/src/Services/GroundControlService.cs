using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Aldavo.Labs.Beehive.ApiaryEntities;
using Aldavo.Labs.Beehive.ApiaryEntities.Entities;
using Aldavo.Labs.Beehive.ApiaryEntities.Enums;
using Aldavo.Labs.Beehive.QueenBee.Core.Models;
using Universe.CpuUsage;

namespace Aldavo.Labs.Beehive.QueenBee.Core.Services;

/// <summary>
/// <para>Handle communication between current QueenBee instance and the GroundControl Instance</para>
/// <para>Such service is in charge of providing information about result of queued instructions</para>
/// </summary>
public class GroundControlService
{
  /// <summary>
  /// Every timestamp written by this service comes from the clock, so rows agree with database time
  /// rather than this machine's.
  /// </summary>
  private readonly SynchronizedClock _synchronizedClock;

  // The number of CPU ticks (or Windows CPU ticks) the current process has spent executing.
  private readonly CpuUsage? _cpuUsageOnStart = CpuUsage.GetByProcess();

  // The date and time, expressed as the coordinated universal time (UTC), of the instance when Instruction Execution started
  private readonly DateTime _dateTimeOnStart = DateTime.UtcNow;

  /// <summary>
  /// Set only after PrepareForStartAsync has saved the Running state, so RegisterStateChangeAsync
  /// throws until a start has succeeded.
  /// </summary>
  private BeeTaskPlan? _taskPlan;

  /// <summary>
  /// Set as soon as the report is added to the context, before the queue element is checked, so it
  /// holds a value even when preparation later throws.
  /// </summary>
  private EnqueuedInstructionsReport? _taskReport;

  public GroundControlService(SynchronizedClock synchronizedClock)
  {
    _synchronizedClock = synchronizedClock;
  }

  private EnqueuedInstructionsReport TaskReport =>
    _taskReport ?? throw new InvalidOperationException("GroundControlService has not created Report yet");

  private BeeTaskPlan TaskPlan =>
    _taskPlan ?? throw new InvalidOperationException("GroundControlService has not received any Plan");

  /// <summary>
  /// <para>Register a new state to the GroundControl instance</para>
  /// </summary>
  /// <param name="state">Status to register, as available in InstructionsState</param>
  /// <param name="cancellationToken">A cancellation token</param>
  public async Task<EnqueuedInstructionsState> RegisterStateChangeAsync(
    InstructionsState state,
    CancellationToken cancellationToken = default)
  {
    // A new context per call, so each state change is saved on its own and does not depend on an
    // earlier context's tracked state.
    await using ApiaryContext dbContext = BeehiveEnvironment.Database.CreateConnection();

    var newState = await dbContext.QueueStates.AddAsync(new EnqueuedInstructionsState
    {
      QueuedElementId = TaskPlan.QueuedElement.Id,
      Timestamp = _synchronizedClock.UtcNow,
      State = state
    }, cancellationToken);

    await dbContext.SaveChangesAsync(cancellationToken);

    return newState.Entity;
  }

  /// <summary>
  /// <para>Register informations and local Task Plan in order to start a Task</para>
  /// </summary>
  /// <param name="taskPlan">A Task Plan that contains all information about current Assigned Task</param>
  /// <param name="cancellationToken">A cancellation token</param>
  public async Task<EnqueuedInstructionsReport> PrepareForStartAsync(
    BeeTaskPlan taskPlan,
    CancellationToken cancellationToken = default)
  {
    await using ApiaryContext dbContext = BeehiveEnvironment.Database.CreateConnection();

    EntityEntry<EnqueuedInstructionsReport> report = await dbContext.QueueReports.AddAsync(new EnqueuedInstructionsReport
    {
      QueuedElementId = taskPlan.QueuedElement.Id,
      BeeId = taskPlan.WorkerBee.Id,
      StartsAt = _synchronizedClock.UtcNow
    }, cancellationToken);
    // Kept before the delay and checks so TaskReport.StartsAt can be copied into the instructions
    // below.
    _taskReport = report.Entity;

    // Waits a random 0 to 4 whole seconds, as Next(5) excludes 5, before reading the queue
    // element, which spreads out instances preparing the same element.
    await Task.Delay(TimeSpan.FromSeconds(new Random().Next(5)), cancellationToken);

    EnqueuedInstructions? queueElement = await dbContext.EnqueuedInstructions
      .Include(q => q.Assignments)
      .Include(q => q.Instructions)
      .FirstOrDefaultAsync(q => q.Id == taskPlan.QueuedElement.Id, cancellationToken);

    // The report added above is never saved when either check throws, because SaveChangesAsync has
    // not run yet.
    if (queueElement is null)
      throw new Exception($"Could not find related Enqueued Element {taskPlan.QueuedElement.Id}");

    // Only an Idle element may be claimed; anything else means it is already taken.
    if (queueElement.State != QueueState.Idle)
      throw new Exception($"Related Queued Element is not Idle {queueElement.Id}");

    // The assignment whose BeehiveId matches this bee's beehive becomes Selected and every other
    // one Discarded; with no assignments nothing changes.
    foreach (EnqueuedInstructionsAssignment assignment in queueElement.Assignments)
      assignment.State = assignment.BeehiveId == taskPlan.WorkerBee.BeehiveId
        ? AssignmentState.Selected
        : AssignmentState.Discarded;

    queueElement.State = QueueState.Running;
    // Uses the report's start time so both rows carry the same instant.
    queueElement.Instructions.LastExecutionDate = TaskReport.StartsAt;

    // The report, the assignment states and the Running state go out in one save.
    await dbContext.SaveChangesAsync(cancellationToken);

    // Stored only after the save succeeds, so a failed preparation leaves no plan behind.
    _taskPlan = taskPlan;

    return _taskReport;
  }
}
