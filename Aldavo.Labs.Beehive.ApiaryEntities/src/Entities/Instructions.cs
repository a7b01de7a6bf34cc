using System;
using System.Collections.Generic;
using Aldavo.Labs.Beehive.ApiaryEntities.Enums;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace Aldavo.Labs.Beehive.ApiaryEntities.Entities;

/// <summary>
/// Keep track of any registered program to run on any beehive instance
/// </summary>
[Table("Instructions")]
[Index(nameof(Assembly), nameof(Source), nameof(Name), Name = "IX_UniqueNamePerAssemblyAndSource", IsUnique = true)]
public class Instructions
{
    /// <summary>
    /// Unique instructions identification
    /// </summary>
    [Key] public Guid Id { get; set; }
    
    /// <summary>
    /// Related assembly reference
    /// </summary>
    [Required] public string Assembly { get; set; } = null!;
    
    /// <summary>
    /// Assembly instructions source
    /// </summary>
    [Required] public string Source { get; set; } = null!;
    
    /// <summary>
    /// Instructions name
    /// </summary>
    [Required] public string Name { get; set; } = null!;

    /// <summary>
    /// Description
    /// </summary>
    public string? Description { get; set; }
    
    /// <summary>
    /// Instructions maximum concurrency
    /// </summary>
    public int MaxConcurrency { get; set; }
    
    /// <summary>
    /// Instructions priority
    /// </summary>
    public InstructionsPriority Priority { get; set; }

    /// <summary>
    /// <b>True</b> if the instructions are enabled
    /// </summary>
    public bool Enabled { get; set; }
    
    /// <summary>
    /// Instructions custom execution params
    /// </summary>
    public string? ExecutionParams { get; set; } 

    /// <summary>
    /// Date of the first execution
    /// </summary>
    [Required] public DateTime FirstExecutionDate { get; set; }
    
    /// <summary>
    /// Date of the last registered execution
    /// </summary>
    public DateTime? LastExecutionDate { get; set; }
    
    /// <summary>
    /// Expected execution frequency
    /// </summary>
    public TimeSpan Frequency { get; set; }

    // ==================================================================================================================
    // ==================================================================================================================
    
    /// <summary>
    /// Beehive definition
    /// </summary>
    [InverseProperty(nameof(Entities.Beehive.Instructions))]
    [ForeignKey(nameof(Assembly))]
    public Beehive Beehive { get; set; } = null!;
    
    /// <summary>
    /// Next instructions to be executed
    /// </summary>
    [InverseProperty(nameof(EnqueuedInstructions.Instructions))]
    public ICollection<EnqueuedInstructions> Queue { get; set; } = new HashSet<EnqueuedInstructions>();
}
