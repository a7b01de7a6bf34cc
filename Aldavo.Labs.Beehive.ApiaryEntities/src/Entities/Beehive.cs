using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Aldavo.Labs.Beehive.ApiaryEntities.Entities;

/// <summary>
/// A beehive microservice, identified by its assembly
/// </summary>
[Table("Beehives")]
public class Beehive
{
    /// <summary>
    /// Beehive assembly name
    /// </summary>
    [Key] public string Assembly { get; set; } = null!;

    // ==================================================================================================================
    // ==================================================================================================================

    /// <summary>
    /// Instructions registered for this beehive
    /// </summary>
    [InverseProperty(nameof(Entities.Instructions.Beehive))]
    public ICollection<Instructions> Instructions { get; set; } = new HashSet<Instructions>();
}
