using System.Collections.Generic;
using Aldavo.Labs.Beehive.ApiaryEntities.Enums;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Aldavo.Labs.Beehive.ApiaryEntities.Entities;

/// <summary>
/// Element currently in the queue to be executed
/// </summary>
[Table("Instructions.Queue")]
public class EnqueuedInstructions
{
    /// <summary>
    /// Unique run identifier
    /// </summary>
    [Key] public Guid Id { get; set; }
        
    /// <summary>
    /// Related identification
    /// </summary>
    public Guid InstructionsId { get; set; }

    /// <summary>
    /// Instructions to execute next
    /// </summary>
    [Required] public DateTime RequestedExecutionDate { get; set; }

    /// <summary>
    /// Current item state
    /// </summary>
    [Required] public QueueState State { get; set; }
    
    /// <summary>
    /// Instructions custom execution params
    /// </summary>
    public string? ExecutionParams { get; set; }
        
    /// <summary>
    /// How many times this item was postponed to be executed
    /// </summary>
    public int PostponedCount { get; set; }

    /// <summary>
    /// <b>True</b> if the instructions will not be executed on any instance; otherwise <b>false</b>
    /// </summary>
    public bool IsAborted { get; set; }

    /// <summary>
    /// <b>True</b> if the instructions execution was requested via manual (non scheduled execution) - otherwise <b>false</b>
    /// </summary>
    public bool IsManualRun { get; set; }
    
    /// <summary>
    /// <b>True</b> if the instructions execution was requested via cli and the elements was reserved to an execution request - otherwise <b>false</b>
    /// </summary>
    public bool IsCliReservedRun { get; set; }
    
    // ==================================================================================================================
    // ==================================================================================================================
    
    /// <summary>
    /// Instructions entity relation
    /// </summary>
    [ForeignKey(nameof(InstructionsId))]
    [InverseProperty(nameof(Entities.Instructions.Queue))]
    public Instructions Instructions { get; set; } = null!;

    /// <summary>
    /// Executions states
    /// </summary>
    [InverseProperty(nameof(EnqueuedInstructions))]
    public ICollection<EnqueuedInstructionsAssignment> Assignments { get; set; } = new HashSet<EnqueuedInstructionsAssignment>();

    /// <summary>
    /// Executions states
    /// </summary>
    [InverseProperty(nameof(EnqueuedInstructions))]
    public ICollection<EnqueuedInstructionsState> States { get; set; } = new HashSet<EnqueuedInstructionsState>();
        
    /// <summary>
    /// Assignment report
    /// </summary>
    [InverseProperty(nameof(EnqueuedInstructions))]
    public EnqueuedInstructionsReport? Report { get; set; }
}
