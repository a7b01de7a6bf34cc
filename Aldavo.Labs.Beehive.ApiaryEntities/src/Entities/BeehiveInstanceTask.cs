using System.ComponentModel.DataAnnotations.Schema;
using System.ComponentModel.DataAnnotations;

namespace Aldavo.Labs.Beehive.ApiaryEntities.Entities;

/// <summary>
/// Keep track of any task currently enabled on an instance
/// </summary>
[Table("Beehive.Tasks")]
public class BeehiveInstanceTask
{
    /// <summary>
    /// Related instance connection id
    /// </summary>
    [Required] public string ConnectionId { get; set; } = null!;

    /// <summary>
    /// Instructions source
    /// </summary>
    [Required] public string Source { get; set; } = null!;

    // ==================================================================================================================
    // ==================================================================================================================

    /// <summary>
    /// Beehive instance reference
    /// </summary>
    [ForeignKey("ConnectionId")]
    [InverseProperty(nameof(Entities.BeehiveInstance.Tasks))]
    public BeehiveInstance BeehiveInstance { get; set; } = null!;
}
