/*
 * Keeps one beehive's SignalR connection to GroundControl alive and posts Microsoft Teams cards
 * about its status. StartConnectionAsync starts the hub. On failure it hands off to
 * OnUnsuccessfulConnection, and a closed connection triggers OnConnectionLostAsync. Both handlers
 * wait a random 5 to 9 seconds and call StartConnectionAsync again, so retries never stop. The
 * lost-connection flag and the failure counter are shared across these calls and decide which
 * cards are sent.
 */
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using Aldavo.Labs.Beehive.ApiaryEntities.Enums;
using Aldavo.Labs.Beehive.QueenBee.Core.Logger;
using Aldavo.Labs.Beehive.QueenBee.Notifier.MicrosoftTeams;
using Serilog;

namespace Aldavo.Labs.Beehive.QueenBee.Core.Connectors.SignalR;

/// <summary>
/// <para>Handle SignalR Connection between QueenBee and GroundControl instance</para>
/// </summary>
public class SignalRConnector
{
  /// <summary>
  /// Number of failed starts between two "impossible connection" cards.
  /// </summary>
  private const int DefaultUnsuccessfulConnectionCountLimit = 20;

  /// <summary>
  /// Starts at 0, so the very first failed start sends a card, resets this to 20 and decrements it
  /// to 19. Twenty more failures later it reaches 0 again. A successful connection does not reset
  /// it.
  /// </summary>
  private int _unsuccessfulConnectionCountLimit;
  /// <summary>
  /// Set once the lost card is sent and cleared after a successful connect. This allows one lost
  /// card per outage and sends the established card only after a loss.
  /// </summary>
  private bool _notifiedConnectionLost;

  private readonly ILogger _logger;

  private readonly ApiaryEntities.Entities.Beehive _beehive;

  public SignalRConnector(ApiaryEntities.Entities.Beehive beehive)
  {
    _beehive = beehive;
    _logger = BeehiveLogger.CreateLogger<SignalRConnector>(beehive.Id, "_SignalRConnector");

    Connection = new HubConnectionBuilder()
      .WithUrl($"{BeehiveEnvironment.GroundControl.BaseUrl}{BeehiveEnvironment.GroundControl.Endpoint}?{BeehiveEnvironment.GroundControl.BeehiveIdQueryParams}={beehive.Id}")
      
      // Automatic Reconnect is designed to handle quick network losses.
      .WithAutomaticReconnect()
      
      // Keep property names as declared instead of SignalR's default naming policy
      .AddJsonProtocol(options =>
      {
        options.PayloadSerializerOptions.PropertyNamingPolicy = null;
      })
      .Build();
    
    // Call 'OnConnectionLostAsync' method when current connection X instance
    // has been lost despite automatic reconnect protocol.
    Connection.Closed += OnConnectionLostAsync;
  }
  
  public HubConnection Connection { get; }

  /// <summary>
  /// Logs and swallows any error, so a failing notification cannot break the reconnect loop.
  /// </summary>
  private async Task SendCardAsync(Func<Task> action)
  {
    try
    {
      await action();
    }
    catch (Exception e)
    {
      _logger.Error(e, "Error while sending Microsoft Teams card");
    }
  }

  public async Task StartConnectionAsync()
  {
    try
    {
      _logger.Information("Starting connection to GroundControl at " + BeehiveEnvironment.GroundControl.BaseUrl);
      await Connection.StartAsync();
      if (Connection.State == HubConnectionState.Connected)
      {
        _logger.Information("Successfully Connected to GroundControl");

        // Send notification to Microsoft Teams Channel only if a
        // connection has been lost before.
        if (_notifiedConnectionLost)
          await SendCardAsync(() => MicrosoftTeamsConnector.SendConnectionToHubEstablishedCardAsync(_beehive));

        _notifiedConnectionLost = false;
      }
    }
    catch (Exception e)
    {
      await OnUnsuccessfulConnection(e);
    }
  }

  private async Task OnConnectionLostAsync(Exception? exception)
  {
    if (!_notifiedConnectionLost)
    {
      await SendCardAsync(() => MicrosoftTeamsConnector.SendConnectionToHubLostCardAsync(_beehive, exception));
      _notifiedConnectionLost = true;
    }

    _logger.Error(exception, "Connection to SignalR Hub has been lost");
    
    // Next(5, 10) excludes 10, so the wait is 5000 to 9000 ms.
    await Task.Delay(new Random().Next(5, 10) * 1000);
    await StartConnectionAsync();
  }

  private async Task OnUnsuccessfulConnection(Exception exception)
  {
    if (_unsuccessfulConnectionCountLimit <= 0)
    {
      await SendCardAsync(() => MicrosoftTeamsConnector.SendImpossibleHubConnectionCardAsync(_beehive, exception));
      _logger.Error(exception, "Impossible to establish a valid connection to requested SignalR Hub");

      _unsuccessfulConnectionCountLimit = DefaultUnsuccessfulConnectionCountLimit;
    }

    _unsuccessfulConnectionCountLimit--;

    await Task.Delay(new Random().Next(5, 10) * 1000);
    // If this attempt fails too, its catch block re-enters this method, continuing the cycle.
    await StartConnectionAsync();
  }
} // End SignalRConnector Class
