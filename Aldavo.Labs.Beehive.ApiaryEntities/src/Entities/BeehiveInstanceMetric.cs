using System.ComponentModel.DataAnnotations.Schema;
using System;
using System.ComponentModel.DataAnnotations;
using Microsoft.EntityFrameworkCore;

namespace Aldavo.Labs.Beehive.ApiaryEntities.Entities;

/// <summary>
/// Keep track of metrics for a running beehive instance
/// </summary>
[Table("Beehives.Metrics")]
[Index(nameof(ConnectionId), nameof(TimeStamp), Name = "IX_MetricsByDate")]
public class BeehiveInstanceMetric
{
    /// <summary>
    /// Related instance connection id
    /// </summary>
    [Required] public string ConnectionId { get; set; } = null!;

    /// <summary>
    /// Timestamp of the given metrics report
    /// </summary>
    [Required] public DateTime TimeStamp { get; set; }

    /// <summary>
    /// Instance free physical memory
    /// </summary>
    [Required] public long FreePhysicalMemory { get; set; }

    /// <summary>
    /// Instance physical memory usage
    /// </summary>
    [Required] public long PhysicalMemoryUsage { get; set; }

    /// <summary>
    /// Instance CPU usage percentage
    /// </summary>
    [Required] public double CpuUsage { get; set; }

    // ==================================================================================================================
    // ==================================================================================================================

    /// <summary>
    /// Beehive instance reference
    /// </summary>
    [ForeignKey("ConnectionId")]
    [InverseProperty(nameof(Entities.BeehiveInstance.Metrics))]
    public BeehiveInstance BeehiveInstance { get; set; } = null!;
}
