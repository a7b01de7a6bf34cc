using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Aldavo.Labs.Beehive.ApiaryEntities.Entities;

namespace Aldavo.Labs.Beehive.ApiaryEntities.Configurations;

/// <summary>
/// Configure <see cref="EnqueuedInstructionsAssignment"/> entity
/// </summary>
public class EnqueuedInstructionsAssignmentConfiguration: IEntityTypeConfiguration<EnqueuedInstructionsAssignment>
{
    /// <summary>
    /// Configure entity
    /// </summary>
    /// <param name="builder">Entity builder</param>
    public void Configure(EntityTypeBuilder<EnqueuedInstructionsAssignment> builder)
    {
        // Configure keys
        builder.HasKey(e => new { e.QueuedElementId, e.ConnectionId });
    }
}
