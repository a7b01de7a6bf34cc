/*
 * Checks the Apiary model two ways: the SQL Server registration made by AddApiaryContext, and,
 * through the test Apiary helper, how rows are stored and what happens when a referenced row is
 * deleted.
 */
using Aldavo.Labs.Beehive.ApiaryEntities;
using Aldavo.Labs.Beehive.ApiaryEntities.Enums;
using Aldavo.Labs.Beehive.QueenBee.Tests.Support;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Aldavo.Labs.Beehive.QueenBee.Tests;

/// <summary>
/// The Apiary model of ApiaryEntities
/// </summary>
public class ApiaryModelTests
{
    [Fact]
    public void AddApiaryContext_RegistersTheContextOnSqlServer_WithTheApplicationName()
    {
        // Building the context and reading its connection string opens no connection, so the
        // server named in the string never has to answer.
        using var provider = new ServiceCollection().AddApiaryContext("Beehive.Tests", "Data Source=db.example;Initial Catalog=Apiary").BuildServiceProvider();
        using var scope = provider.CreateScope();

        var context = scope.ServiceProvider.GetRequiredService<ApiaryContext>();

        Assert.True(context.Database.IsSqlServer());
        Assert.Contains("Application Name=Beehive.Tests", context.Database.GetConnectionString());
    }

    [Fact]
    public async Task Model_StoresEnumsAsNames_AndFrequencyAsSeconds_AndNeverCascadesADelete()
    {
        using var apiary = new Apiary();
        var instructions = await apiary.AddHarvestAsync("{}", InstructionsPriority.High);
        await apiary.EnqueueAsync(instructions);
        await using var context = apiary.Context();

        // The selected columns are matched to StoredRow by name, and they come back raw, without
        // any conversion the model would apply.
        var row = await context.Database
                               .SqlQueryRaw<StoredRow>("SELECT i.Priority, i.Frequency, q.State FROM Instructions i JOIN \"Instructions.Queue\" q ON q.InstructionsId = i.Id")
                               .SingleAsync();
        Assert.Equal(new StoredRow("High", 3600, "Idle"), row);

        Assert.All(context.Model.GetEntityTypes().SelectMany(t => t.GetForeignKeys()), fk => Assert.Equal(DeleteBehavior.ClientSetNull, fk.DeleteBehavior));
        context.Instructions.Remove(await context.Instructions.SingleAsync());
        // The queue row is not loaded into this context, so nothing is nulled on the client, and
        // the database's foreign key rejects deleting the instructions that row still references.
        await Assert.ThrowsAsync<DbUpdateException>(() => context.SaveChangesAsync());
    }

    private record StoredRow(string Priority, double Frequency, string State);
}
