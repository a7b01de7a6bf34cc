/*
 * Runs an HTTP listener on a free loopback port, publishes its address in the
 * BEEHIVE_TEAMS_WEBHOOK environment variable, and returns each posted JSON body as a JObject.
 * Construct it before the code under test reads that variable.
 */
using System.Net;
using System.Net.Sockets;
using Newtonsoft.Json.Linq;

namespace Aldavo.Labs.Beehive.QueenBee.Tests.Support;

/// <summary>
/// A local webhook set in the Teams setting, receiving the posted cards
/// </summary>
public sealed class TeamsWebhook : IDisposable
{
    private readonly HttpListener _listener = new();

    public TeamsWebhook()
    {
        // Port 0 makes the OS choose a free port, which the listener then claims.
        using var socket = new TcpListener(IPAddress.Loopback, 0);
        socket.Start();
        var address = $"http://localhost:{((IPEndPoint)socket.LocalEndpoint).Port}/";
        socket.Stop();
        _listener.Prefixes.Add(address);
        _listener.Start();
        Environment.SetEnvironmentVariable("BEEHIVE_TEAMS_WEBHOOK", address);
    }

    /// <summary>
    /// The next card posted
    /// </summary>
    public async Task<JObject> ReceiveCardAsync()
    {
        // Throws TimeoutException if no request arrives within 30 seconds.
        var context = await _listener.GetContextAsync().WaitAsync(TimeSpan.FromSeconds(30));
        using var reader = new StreamReader(context.Request.InputStream);
        var card = JObject.Parse(await reader.ReadToEndAsync());
        // Closing the response ends the poster's request.
        context.Response.Close();
        return card;
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("BEEHIVE_TEAMS_WEBHOOK", null);
        _listener.Close();
    }
}
