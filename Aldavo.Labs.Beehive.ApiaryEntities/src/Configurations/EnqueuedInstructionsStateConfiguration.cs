using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Aldavo.Labs.Beehive.ApiaryEntities.Entities;

namespace Aldavo.Labs.Beehive.ApiaryEntities.Configurations;

/// <summary>
/// Configure <see cref="EnqueuedInstructionsState"/> entity
/// </summary>
public class EnqueuedInstructionsStateConfiguration: IEntityTypeConfiguration<EnqueuedInstructionsState>
{
    /// <summary>
    /// Configure entity
    /// </summary>
    /// <param name="builder">Entity builder</param>
    public void Configure(EntityTypeBuilder<EnqueuedInstructionsState> builder)
    {
        // Configure keys
        builder.HasKey(e => new { e.QueuedElementId, e.Timestamp });
    }
}
