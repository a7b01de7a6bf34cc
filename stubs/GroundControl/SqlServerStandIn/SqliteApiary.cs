// Stand-in for SQL Server, which these machines lack: the ApiaryContext on EF Core's SQLite
// provider, over one file shared by the beehives and the GroundControl hub stand-in.
using Aldavo.Labs.Beehive.ApiaryEntities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Aldavo.Labs.Beehive.SqlServerStandIn;

public static class SqliteApiary
{
    /// <summary>
    /// Environment variable that holds the path of the SQLite file
    /// </summary>
    public const string FileSetting = "BEEHIVE_SQLITE_FILE";

    /// <summary>
    /// The SQLite file of the setting, or apiary.db in the temporary folder
    /// </summary>
    public static string DatabaseFile
        => Environment.GetEnvironmentVariable(FileSetting) is { Length: > 0 } file ? file : Path.Combine(Path.GetTempPath(), "apiary.db");

    /// <summary>
    /// Replace the ApiaryContext registration with SQLite on <see cref="DatabaseFile"/>, and create
    /// the schema when the file has none
    /// </summary>
    public static IServiceCollection UseSqliteApiary(this IServiceCollection services)
    {
        var options = new DbContextOptionsBuilder<ApiaryContext>().UseSqlite($"Data Source={DatabaseFile}").Options;
        using (var context = new ApiaryContext(options))
        {
            context.Database.EnsureCreated();
            context.Database.ExecuteSqlRaw("PRAGMA journal_mode=WAL;");
        }

        // The registration of the context, its options and their configurations are removed
        foreach (var registration in services.Where(s => s.ServiceType == typeof(ApiaryContext) || s.ServiceType.GenericTypeArguments.FirstOrDefault() == typeof(ApiaryContext)).ToList())
            services.Remove(registration);
        return services.AddDbContext<ApiaryContext>(builder => builder.UseSqlite($"Data Source={DatabaseFile}"));
    }
}
