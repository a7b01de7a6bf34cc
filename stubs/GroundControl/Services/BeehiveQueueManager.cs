// Stand-in for the maker's Aldavo.Labs.Beehive.GroundControl library (not served by the registries
// here): the queue of the Instructions to run.
using Aldavo.Labs.Beehive.ApiaryEntities;
using Aldavo.Labs.Beehive.ApiaryEntities.Entities;
using Aldavo.Labs.Beehive.ApiaryEntities.Enums;
using Aldavo.Labs.Beehive.QueenBee.Core.Models;
using Microsoft.EntityFrameworkCore;

namespace Aldavo.Labs.Beehive.GroundControl.Services;

public class BeehiveQueueManager
{
    private readonly ApiaryContext _context;

    public BeehiveQueueManager(ApiaryContext context) => _context = context;

    /// <summary>
    /// Add an Idle queue element for the plan; <b>null</b> when its Instructions are not stored
    /// </summary>
    public async Task<EnqueuedInstructions?> TryEnqueueAsync(EnqueueingPlan plan)
    {
        if (!await _context.Instructions.AnyAsync(i => i.Id == plan.Instructions.Id))
            return null;

        var queuedElement = new EnqueuedInstructions
        {
            InstructionsId = plan.Instructions.Id,
            State = QueueState.Idle,
            IsManualRun = plan.RunAsSoonAsPossible,
            IsCliReservedRun = plan.CliReservedRun,
            ExecutionParams = plan.OverriddenExecutionParams ?? plan.Instructions.ExecutionParams,
            RequestedExecutionDate = plan.RunAsSoonAsPossible || plan.CliReservedRun
                ? DateTime.UtcNow
                : plan.Instructions.FirstExecutionDate
        };
        _context.EnqueuedInstructions.Add(queuedElement);
        await _context.SaveChangesAsync();
        return queuedElement;
    }
}
