using System;
using Aldavo.Labs.Beehive.ApiaryEntities.Enums;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Aldavo.Labs.Beehive.ApiaryEntities.Entities;

/// <summary>
/// Keep track of any state change on the queue side
/// </summary>
[Table("Instructions.Queue.States")]
public class EnqueuedInstructionsState
{
    /// <summary>
    /// Related element id
    /// </summary>
    [Required] public Guid QueuedElementId { get; set; }
    
    /// <summary>
    /// Timestamp
    /// </summary>
    [Required] public DateTime Timestamp { get; set; }

    /// <summary>
    /// New instructions state
    /// </summary>
    [Required] public InstructionsState State { get; set; }

    // ==================================================================================================================
    // ==================================================================================================================
    
    /// <summary>
    /// Related enqueued instructions
    /// </summary>
    [ForeignKey(nameof(QueuedElementId))]
    [InverseProperty(nameof(Entities.EnqueuedInstructions.States))]
    public EnqueuedInstructions EnqueuedInstructions { get; set; } = null!;
}
