using Aldavo.Labs.Beehive.QueenBee;
using Aldavo.Labs.Beehive.QueenBee.Core;
using Aldavo.Labs.Beehive.SqlServerStandIn;
using Beehive.Example;
using Microsoft.Extensions.Hosting;

// A beehive microservice: its WorkerBee runs the HarvestTask, interactively or as a service
await Host.CreateDefaultBuilder(args).RunBeehiveAsync((_, services) =>
{
    services.AddWorkerBee<HoneyWorkerBee>();

    // An empty connection string means no SQL Server: the Apiary database is the SQLite stand-in
    if (string.IsNullOrEmpty(BeehiveEnvironment.Database.ConnectionString))
        services.UseSqliteApiary();
});
