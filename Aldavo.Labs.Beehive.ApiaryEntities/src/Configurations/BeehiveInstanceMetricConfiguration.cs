using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Aldavo.Labs.Beehive.ApiaryEntities.Entities;

namespace Aldavo.Labs.Beehive.ApiaryEntities.Configurations;

/// <inheritdoc />
public class BeehiveInstanceMetricConfiguration: IEntityTypeConfiguration<BeehiveInstanceMetric>
{
    /// <inheritdoc />
    public void Configure(EntityTypeBuilder<BeehiveInstanceMetric> builder)
    {
        // Define keys
        builder.HasKey(item => new { item.ConnectionId, item.TimeStamp });
    }
}
