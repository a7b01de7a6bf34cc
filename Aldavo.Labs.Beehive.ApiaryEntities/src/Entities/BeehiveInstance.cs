using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Aldavo.Labs.Beehive.ApiaryEntities.Enums;

namespace Aldavo.Labs.Beehive.ApiaryEntities.Entities;

/// <summary>
/// A running beehive instance, identified by its GroundControl connection
/// </summary>
[Table("Beehives.Instances")]
public class BeehiveInstance
{
    /// <summary>
    /// GroundControl connection id
    /// </summary>
    [Key] public string ConnectionId { get; set; } = null!;

    /// <summary>
    /// Connection state
    /// </summary>
    [Required] public BeehiveInstanceState State { get; set; }

    /// <summary>
    /// Date of the last heartbeat received
    /// </summary>
    public DateTime? LastHeartBeat { get; set; }

    // ==================================================================================================================
    // ==================================================================================================================

    /// <summary>
    /// Metrics sent by the instance
    /// </summary>
    [InverseProperty(nameof(BeehiveInstanceMetric.BeehiveInstance))]
    public ICollection<BeehiveInstanceMetric> Metrics { get; set; } = new HashSet<BeehiveInstanceMetric>();

    /// <summary>
    /// Tasks available on the instance
    /// </summary>
    [InverseProperty(nameof(BeehiveInstanceTask.BeehiveInstance))]
    public ICollection<BeehiveInstanceTask> Tasks { get; set; } = new HashSet<BeehiveInstanceTask>();

    /// <summary>
    /// Queue elements assigned to the instance
    /// </summary>
    [InverseProperty(nameof(EnqueuedInstructionsAssignment.BeehiveInstance))]
    public ICollection<EnqueuedInstructionsAssignment> Assignments { get; set; } = new HashSet<EnqueuedInstructionsAssignment>();

    /// <summary>
    /// Reports of the runs of the instance
    /// </summary>
    [InverseProperty(nameof(EnqueuedInstructionsReport.BeehiveInstance))]
    public ICollection<EnqueuedInstructionsReport> Reports { get; set; } = new HashSet<EnqueuedInstructionsReport>();
}
