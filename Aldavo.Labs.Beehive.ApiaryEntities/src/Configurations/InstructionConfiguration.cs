using System;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Aldavo.Labs.Beehive.ApiaryEntities.Entities;

namespace Aldavo.Labs.Beehive.ApiaryEntities.Configurations;

/// <summary>
/// Configure <see cref="Instructions"/> entity
/// </summary>
public class InstructionConfiguration: IEntityTypeConfiguration<Instructions>
{
    /// <summary>
    /// Configure entity
    /// </summary>
    /// <param name="builder">Entity builder</param>
    public void Configure(EntityTypeBuilder<Instructions> builder)
    {
        // Timespan type convert to double
        builder.Property(e => e.Frequency)
               .HasConversion(
                   v => v.TotalSeconds,
                   v => TimeSpan.FromSeconds(v)
               );
    }
}
