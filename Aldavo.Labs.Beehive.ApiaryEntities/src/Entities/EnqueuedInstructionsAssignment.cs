using System;
using Aldavo.Labs.Beehive.ApiaryEntities.Enums;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Aldavo.Labs.Beehive.ApiaryEntities.Entities;

/// <summary>
/// Assignments made on top of queued instructions status
/// </summary>
[Table("Instructions.Queue.Assignments")]
public class EnqueuedInstructionsAssignment
{
    /// <summary>
    /// Related connection
    /// </summary>
    public string? ConnectionId { get; set; }
        
    /// <summary>
    /// Related instructions
    /// </summary>
    [Required] public Guid QueuedElementId { get; set; }
        
    /// <summary>
    /// Assignment state
    /// </summary>
    [Required] public AssignmentState State { get; set; }
        
    /// <summary>
    /// Assignment date
    /// </summary>
    public DateTime AssignedDate { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// <b>True</b> if the assignment was forced; otherwise <b>false</b>
    /// </summary>
    public bool Forced { get; set; }
    
    // ==================================================================================================================
    // ==================================================================================================================
    
    /// <summary>
    /// Related instance
    /// </summary>
    [ForeignKey(nameof(ConnectionId))]
    [InverseProperty(nameof(Entities.BeehiveInstance.Assignments))]
    public BeehiveInstance BeehiveInstance { get; set; } = null!;
        
    /// <summary>
    /// Related instructions
    /// </summary>
    [ForeignKey(nameof(QueuedElementId))]
    [InverseProperty(nameof(Entities.EnqueuedInstructions.Assignments))]
    public EnqueuedInstructions EnqueuedInstructions { get; set; } = null!;
}
