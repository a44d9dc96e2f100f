/*
 * Lets code report destination health events and others subscribe to them.
 */
namespace Titanium.Web.Proxy.Abstractions.Plugins;

public interface IDestinationHealthEvents
{
    event Action<DestinationHealthEvent>? HealthEvent;
    void ReportHealthEvent(DestinationHealthEvent healthEvent);
}
