/*
 * Registers this hive in the database at startup and keeps the stored record for later lookups.
 * Initialization first waits until the synchronized clock has loaded, then finds or creates the
 * hive row and refreshes its identity and timestamps. It then builds the SignalR connector from
 * that row, and opens the connection only when the run configuration says it is a service. Until
 * initialization finishes, the identity properties and the connector accessor throw.
 */
using System;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Aldavo.Labs.Beehive.QueenBee.Core.Abstractions;
using Aldavo.Labs.Beehive.QueenBee.Core.Connectors.SignalR;
using Entity = Aldavo.Labs.Beehive.ApiaryEntities.Entities;

namespace Aldavo.Labs.Beehive.QueenBee.Core.Services;

public class BeehiveService : AsyncInitializingService
{
    private readonly SynchronizedClock                      _synchronizedClock;
    private          SignalRConnector?                      _groundControlConnector;
    private          ApiaryEntities.Entities.Beehive? _beehive;
    /// <summary>
    /// Throws until InitializeAsync has created the connector.
    /// </summary>
    private          SignalRConnector                       GroundControlConnector => _groundControlConnector ?? throw new Exception("SignalR Hub Connector has not been initialized yet");
    public           Guid                              Id       => (_beehive ?? throw new InvalidOperationException("BeehiveService has not been initialized")).Id;
    /// <summary>
    /// Assembly and Version also throw when the stored value is null, even after initialization,
    /// because the null-conditional and the throw share one expression.
    /// </summary>
    public           string                                 Assembly => _beehive?.Assembly ?? throw new InvalidOperationException("BeehiveService has not been initialized");
    public           string                                 Version  => _beehive?.Version  ?? throw new InvalidOperationException("BeehiveService has not been initialized");
    
    public BeehiveService(IServiceProvider serviceProvider)
    {
        // The clock is resolved from the container, so it must be registered there or construction
        // fails.
        _synchronizedClock = serviceProvider.GetRequiredService<SynchronizedClock>();
    }

    /// <summary>
    /// The clock must be loaded first, because registration stamps RegisteredAt, LastRestartAt and
    /// LastHeartBeat with its UtcNow.
    /// </summary>
    protected override async Task InitializeAsync()
    {
        await _synchronizedClock.IsLoaded;
        _beehive                = await GetOrRegisterBeehiveAsync();
        // The connector is built from the saved row, so it gets the row's stored values.
        _groundControlConnector = new SignalRConnector(_beehive);
        
        // Outside service mode the connector exists but is never started.
        if (BeehiveEnvironment.Current.IsService) 
            await GroundControlConnector.StartConnectionAsync();
    }
    

    /// <summary>
    /// Looks up the row by apiary name plus assembly name, creates it if absent, overwrites the
    /// descriptive and version fields on every start, and saves before returning it.
    /// </summary>
    private async Task<Entity.Beehive> GetOrRegisterBeehiveAsync()
    {
        ApiaryEntities.ApiaryContext dbContext = BeehiveEnvironment.Database.CreateConnection();

        try
        {
            Entity.Beehive? bee = await dbContext.Beehives.FirstOrDefaultAsync(b => b.ApiaryName == BeehiveEnvironment.Identity.ApiaryName && b.Assembly == BeehiveEnvironment.Identity.AssemblyName);
            // RegisteredAt is set only when a new row is added; an existing row keeps its original
            // registration time.
            bee ??= (await dbContext.Beehives.AddAsync(new Entity.Beehive
                                                       {
                                                           ApiaryName = BeehiveEnvironment.Identity.ApiaryName,
                                                           Assembly   = BeehiveEnvironment.Identity.AssemblyName,
                                                           RegisteredAt = _synchronizedClock.UtcNow
                                                       })).Entity;
            
            bee.ApiaryOs           = BeehiveEnvironment.Identity.ApiaryOs;
            bee.ApiaryArchitecture = BeehiveEnvironment.Identity.ApiaryArchitecture;
            bee.DisplayName        = BeehiveEnvironment.Identity.DisplayName;
            bee.Description        = BeehiveEnvironment.Identity.Description;
            
            // The restart and heartbeat times are both reset to now on each initialization.
            bee.LastRestartAt      = _synchronizedClock.UtcNow;
            bee.LastHeartBeat      = _synchronizedClock.UtcNow;
            
            bee.Version            = BeehiveEnvironment.Identity.Version;
            bee.QueenBeeVersion    = BeehiveEnvironment.Identity.QueenBeeVersion;
            bee.NetFramework       = BeehiveEnvironment.Identity.NetFramework;
            
            // One save covers both the insert of a new row and the updates to an existing one.
            await dbContext.SaveChangesAsync();
            return bee;
        }
        finally
        {
            // The context is disposed in finally, even if the query or save throws.
            await dbContext.DisposeAsync();
        }
    }
}
