// Stand-in for the maker's Aldavo.Labs.Contexts.SqlServer package, which no registry here serves:
// a DbContext base class and the SQL Server registration of a context.
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Aldavo.Labs.Contexts.SqlServer;

/// <summary>
/// Base class of the SQL Server contexts
/// </summary>
public abstract class BaseSqlServerContext : DbContext
{
    protected BaseSqlServerContext(DbContextOptions options) : base(options) { }
}

/// <summary>
/// Registration of the SQL Server contexts
/// </summary>
public static class SqlServerServiceCollectionExtensions
{
    /// <summary>
    /// Register <typeparamref name="T"/> on SQL Server, the application name set in the connection string
    /// </summary>
    public static IServiceCollection AddSqlServer<T>(this IServiceCollection serviceCollection, string appName, string connectionString)
        where T : DbContext
    {
        var builder = new SqlConnectionStringBuilder(connectionString) { ApplicationName = appName };
        return serviceCollection.AddDbContext<T>(options => options.UseSqlServer(builder.ConnectionString));
    }
}
