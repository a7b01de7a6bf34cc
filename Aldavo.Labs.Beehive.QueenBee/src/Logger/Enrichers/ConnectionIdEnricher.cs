/*
 * Serilog enricher that tags each log event with the connection id the shared
 * GroundControlConnector holds when that event is enriched.
 */
using Aldavo.Labs.Beehive.QueenBee.Services;
using Serilog.Core;
using Serilog.Events;

namespace Aldavo.Labs.Beehive.QueenBee.Logger.Enrichers;

public class ConnectionIdEnricher : ILogEventEnricher
{
    private readonly GroundControlConnector _groundControlConnector;

    public ConnectionIdEnricher(GroundControlConnector groundControlConnector) =>
        _groundControlConnector = groundControlConnector;

    public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory) {
        // Without a connection id, events pass through untagged instead of getting an empty
        // property.
        if (string.IsNullOrEmpty(_groundControlConnector.ConnectionId)) {
            return;
        }

        var property = propertyFactory.CreateProperty(BeehiveLogger.ConnectionIdField, _groundControlConnector.ConnectionId);
        // Overwrites any connection id property already on the event.
        logEvent.AddOrUpdateProperty(property);
    }
}
