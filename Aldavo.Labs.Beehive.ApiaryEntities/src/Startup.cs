using Microsoft.Extensions.DependencyInjection;
using Aldavo.Labs.Contexts.SqlServer;

namespace Aldavo.Labs.Beehive.ApiaryEntities;

/// <summary>
/// Provide extension for startup configuration
/// </summary>
public static class Startup
{
    /// <summary>
    /// Register <see cref="ApiaryContext"/> context on the dependency injection system and apply all migration needed
    /// to keep the database up to date
    /// </summary>
    /// <param name="serviceCollection">Service collection</param>
    /// <param name="appName">Current application name </param>
    /// <param name="connectionString">Database connection string</param>
    /// <returns>New service collection</returns>
    public static IServiceCollection AddApiaryContext(this IServiceCollection serviceCollection, string appName, string connectionString)
    {
        // Every registration goes through AddSqlServer, which receives the application name and
        // the connection string as given; no null or empty check is made here, so a bad value
        // shows up only when the context is built or opened.
        return serviceCollection.AddSqlServer<ApiaryContext>(appName, connectionString);
    }
}
