using Aldavo.Labs.Beehive.ApiaryEntities;
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.Data.SqlClient;

namespace Aldavo.Labs.Beehive.QueenBee.Core.Configurations;

public class DatabaseConfiguration
{
    public const string DataSource = "db01.example";
    public const string InitialCatalog = "Yard.Beehive";
    public const string UserId = "beehive_user";
    public const string Password = "<password>";

    /// <summary>
    /// Environment variable that replaces the connection string below when it is present; an empty
    /// value means that there is no SQL Server
    /// </summary>
    public const string ConnectionStringSetting = "BEEHIVE_APIARY_CONNECTION_STRING";

    #region Sql Server Configuraton Strings

  /// <summary>
  /// Rebuilt on every read, and every new context and logger built from it reads it again.
  /// </summary>
  public string ConnectionString
  {
    get
    {
      if (Environment.GetEnvironmentVariable(ConnectionStringSetting) is { } setting)
        return setting;

      // SqlPassword authentication uses the UserID and Password given here, not Windows
      // credentials.
      SqlConnectionStringBuilder connectionStringBuilder = new()
      {
        // Actual Data Source - Public IP (with port) if working online, Computer + Local Instance Name otherwise (see SQL Server Configuration Manager)
        DataSource = DataSource,

        // Default sql server relational database space
        InitialCatalog = InitialCatalog,

        // Application Name
        ApplicationName = Assembly.GetExecutingAssembly().GetName().Name,

        // This method uses both the UserID and Password keywords to retrieve the user name and password. //
        // If both keywords are not present, or have been set to an empty string or null, the connection is considered integrated security. //
        // This means that the user's Windows account credentials are used to authenticate the application to the server. //
        // VERIFY THE SQLEXPRESS CONFIGURATION (SEE CONFIGURATION MANAGER)
        Authentication = SqlAuthenticationMethod.SqlPassword,
        UserID = UserId,
        Password = Password,

        // Commands time out after 120 seconds
        CommandTimeout = 120,

        // MARS (Multiple Active Result Sets) is now supported — a new property called MultipleActiveResultSets was added to the existing connection string property
        MultipleActiveResultSets = true,

        // Server certificate is validated against the machine's trusted certificate store
        TrustServerCertificate = false,

        // When requested, set the Application Intent to ReadOnly or ReadWrite. If true, Microsoft Azure SQL Hyperscale (read scale-out replicas) will be read-only mode
        ApplicationIntent = ApplicationIntent.ReadWrite,

        // Retry attempted connection 5 times before critical error
        ConnectRetryCount = 5
      };
      
      #endregion


      return connectionStringBuilder.ToString();
    }
  }
  
  /// <summary>
  /// New options are built on each access, so every CreateConnection call uses the current
  /// connection string.
  /// </summary>
  public DbContextOptions<ApiaryContext> DbContextOptions => new DbContextOptionsBuilder<ApiaryContext>()
    .UseSqlServer(ConnectionString)
    .Options;

    /// <summary>
    /// The caller owns the returned context and must dispose it, as every call in these files does
    /// with await using.
    /// </summary>
    public ApiaryContext CreateConnection() => new(DbContextOptions);
}
