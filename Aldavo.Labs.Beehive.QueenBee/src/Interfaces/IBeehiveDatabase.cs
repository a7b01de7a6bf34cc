using Microsoft.EntityFrameworkCore;
using Aldavo.Labs.Beehive.ApiaryEntities;

namespace Aldavo.Labs.Beehive.QueenBee.Interfaces;

/// <summary>
/// Database access contract; CreateConnection returns a new ApiaryContext, which the caller owns
/// and disposes.
/// </summary>
public interface IBeehiveDatabase
{
    /// <summary>
    /// Get the connection string
    /// </summary>
    public string ConnectionString { get; }
    
    /// <summary>
    /// Context to use when creating a new connection
    /// </summary>
    public DbContextOptions<ApiaryContext> DbContextOptions { get; }
    
    /// <summary>
    /// Create a new context for a specific connection.
    /// </summary>
    /// <returns>Apiary DataContext</returns>
    public ApiaryContext CreateConnection();
}
