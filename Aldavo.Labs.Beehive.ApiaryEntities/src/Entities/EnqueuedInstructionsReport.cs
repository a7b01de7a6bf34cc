using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Aldavo.Labs.Beehive.ApiaryEntities.Enums;

namespace Aldavo.Labs.Beehive.ApiaryEntities.Entities;

/// <summary>
/// Collect all the input and output data of a given instructions
/// </summary>
[Table("Instructions.Queue.Reports")]
public class EnqueuedInstructionsReport
{
    /// <summary>
    /// Related instructions
    /// </summary>
    [Key, Required] public Guid QueuedElementId { get; set; }
    
    /// <summary>
    /// Executing instance
    /// </summary>
    public string? ConnectionId { get; set; }

    /// <summary>
    /// Instructions start date time
    /// </summary>
    [Required] public DateTime StartsAt { get; set; }

    /// <summary>
    /// Instructions end date time
    /// </summary>
    public DateTime? EndsAt { get; set; }

    /// <summary>
    /// Instructions exit state
    /// </summary>
    public InstructionsState? ExitState { get; set; }

    /// <summary>
    /// Instructions exit error (if any)
    /// </summary>
    public string? ExitError { get; set; }

    /// <summary>
    /// Cpu usage percentage
    /// </summary>
    public double CpuUsagePercentage { get; set; }
    
    // ==================================================================================================================
    // ==================================================================================================================
    
    /// <summary>
    /// Beehive instance foreign reference
    /// </summary>
    [ForeignKey(nameof(ConnectionId))]
    [InverseProperty(nameof(Entities.BeehiveInstance.Reports))]
    public BeehiveInstance BeehiveInstance { get; set; } = null!;
    
    /// <summary>
    /// Related elements reference
    /// </summary>
    [ForeignKey(nameof(QueuedElementId))]
    [InverseProperty(nameof(Entities.EnqueuedInstructions.Report))]
    public EnqueuedInstructions EnqueuedInstructions { get; set; } = null!;
}
