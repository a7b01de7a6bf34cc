using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Aldavo.Labs.Beehive.ApiaryEntities.Entities;

namespace Aldavo.Labs.Beehive.ApiaryEntities.Configurations;

/// <inheritdoc />
public class BeehiveInstanceTaskConfiguration: IEntityTypeConfiguration<BeehiveInstanceTask>
{
    /// <inheritdoc />
    public void Configure(EntityTypeBuilder<BeehiveInstanceTask> builder)
    {
        // Define keys
        builder.HasKey(item => new { item.ConnectionId, item.Source });
    }
}
