/*
 * Leases request capacity from a rate limit shared across a fleet: want units under a key, limited
 * per window.
 */
namespace Titanium.Web.Proxy.Abstractions.Routing;

public interface IFleetRateStore
{
    ValueTask<FleetLeaseResult> LeaseAsync(string key, int want, FleetRateSpec spec,
        CancellationToken cancellationToken = default);
}

public sealed class FleetRateSpec
{
    public int Limit { get; init; }
    public int WindowSeconds { get; init; }
}

public sealed class FleetLeaseResult
{
    public bool Granted { get; init; }
}
