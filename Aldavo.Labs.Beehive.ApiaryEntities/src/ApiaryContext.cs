using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Aldavo.Labs.Beehive.ApiaryEntities.Entities;
using System.Linq;
using System.Reflection;
using Aldavo.Labs.Contexts.SqlServer;

namespace Aldavo.Labs.Beehive.ApiaryEntities;

/// <summary>
/// Database context
/// </summary>
public class ApiaryContext: BaseSqlServerContext
{
    /// <summary>
    /// Create an instance of the <see cref="ApiaryContext"/> class
    /// </summary>
    /// <param name="options">Database configuration options</param>
    public ApiaryContext(DbContextOptions<ApiaryContext> options): base(options) { }

    /// <summary>
    /// Reference to beehives table
    /// </summary>
    public DbSet<Entities.Beehive> Beehives => Set<Entities.Beehive>();

    /// <summary>
    /// Reference to beehive instances table
    /// </summary>
    public DbSet<BeehiveInstance> BeehiveInstances => Set<BeehiveInstance>();

    /// <summary>
    /// Reference to beehive instance tasks table
    /// </summary>
    public DbSet<BeehiveInstanceTask> BeehiveInstanceTasks => Set<BeehiveInstanceTask>();

    /// <summary>
    /// Reference to beehive instance metrics table
    /// </summary>
    public DbSet<BeehiveInstanceMetric> BeehiveInstanceMetrics => Set<BeehiveInstanceMetric>();

    /// <summary>
    /// Reference to instructions table
    /// </summary>
    public DbSet<Instructions> Instructions => Set<Instructions>();

    /// <summary>
    /// Reference to enqueued instructions table
    /// </summary>
    public DbSet<EnqueuedInstructions> EnqueuedInstructions => Set<EnqueuedInstructions>();

    /// <summary>
    /// Reference to instructions assignments table
    /// </summary>
    public DbSet<EnqueuedInstructionsAssignment> EnqueuedInstructionsAssignments => Set<EnqueuedInstructionsAssignment>();

    /// <summary>
    /// Reference to instructions states table
    /// </summary>
    public DbSet<EnqueuedInstructionsState> EnqueuedInstructionsStates => Set<EnqueuedInstructionsState>();

    /// <summary>
    /// Reference to instructions report table
    /// </summary>
    public DbSet<EnqueuedInstructionsReport> EnqueuedInstructionsReports => Set<EnqueuedInstructionsReport>();

    /// <summary>
    /// Configure entities
    /// </summary>
    /// <param name="modelBuilder">Builder for entity model</param>
    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // Apply all configurations
        modelBuilder.ApplyConfigurationsFromAssembly(typeof(ApiaryContext).Assembly);
        
        // Change cascade behaviour to avoid exception (SQL Server limit to three cascade level; cycles are not permitted)
        //      see https://github.com/aspnet/EntityFramework/issues/4109
        modelBuilder.Model.GetEntityTypes()
                          .SelectMany(t => t.GetForeignKeys())
                          .Where(fk => !fk.IsOwnership)
                          .ToList()
                          .ForEach(fk => fk.DeleteBehavior = DeleteBehavior.ClientSetNull);

        // Store enum values as strings
        modelBuilder.Model.GetEntityTypes()
                          .SelectMany(t => t.GetProperties())
                          .Where(p => p.ClrType.BaseType != null && p.ClrType.BaseType == typeof(Enum))
                          .ToList()
                          .ForEach(p => p.SetValueConverter(
                              Activator.CreateInstance(typeof(EnumToStringConverter<>).MakeGenericType(p.ClrType),
                                                       new ConverterMappingHints()) as ValueConverter));
        
        // Runs after the cascade and enum passes, so whatever the base context does to the model
        // comes last and can override them. Every non-ownership foreign key has been switched to
        // ClientSetNull, so deleting a principal never cascades in SQL Server; dependents that are
        // not loaded keep their key values and the delete can fail on the constraint. Only
        // properties whose type derives directly from Enum get the string converter, so nullable
        // enums such as the report exit state are skipped and stay numeric. Example: an instance
        // state saved as "Connected", not 2, so renaming a member breaks existing rows while
        // renumbering does not. ApplyConfigurationsFromAssembly must come first, because these
        // passes only see keys and properties already in the model.
        base.OnModelCreating(modelBuilder);
    }
}
