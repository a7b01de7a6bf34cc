// Stand-in for the GroundControl server, a server that commands the beehive instances and is not
// rebuilt here: a plain SignalR hub at https://localhost:5001/ground-control (ASP.NET's development
// certificate) over the SQLite stand-in of the Apiary database. It records the connected instances,
// their tasks, heartbeats and metrics, hands the due queue elements to them, and answers their
// reassign and postpone requests.
using Aldavo.Labs.Beehive.GroundControl.Hub;
using Aldavo.Labs.Beehive.QueenBee.Core;
using Aldavo.Labs.Beehive.SqlServerStandIn;

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseUrls(BeehiveEnvironment.GroundControl.BaseUrl);
builder.Logging.AddFilter("Microsoft", LogLevel.Warning);
builder.Services.AddSignalR().AddJsonProtocol(options => options.PayloadSerializerOptions.PropertyNamingPolicy = null);
builder.Services.UseSqliteApiary();
builder.Services.AddSingleton<QueueDispatcher>();
builder.Services.AddHostedService(provider => provider.GetRequiredService<QueueDispatcher>());

var app = builder.Build();
app.MapHub<GroundControlHub>(BeehiveEnvironment.GroundControl.Endpoint);
app.Run();
