namespace Titanium.Web.Proxy.Abstractions.Routing;

public interface IFleetRateStore
{
    /// <summary>
    /// Asks the shared store for up to want units under the key.
    /// </summary>
    ValueTask<FleetLeaseResult> LeaseAsync(string key, int want, FleetRateSpec spec,
        CancellationToken cancellationToken = default);
}
