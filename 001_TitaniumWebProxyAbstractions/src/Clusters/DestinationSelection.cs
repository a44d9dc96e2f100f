using Titanium.Web.Proxy.Abstractions.Routing;

namespace Titanium.Web.Proxy.Abstractions.Clusters;

/// <summary>
/// Health and operator state of one destination.
/// </summary>
public enum DestinationState { Healthy, Unhealthy, Draining, Maintenance }

public enum LoadBalanceAlgorithm
{
    RoundRobin, Random, LeastRequests, LeastTime, PowerOfTwoChoices, FirstAlphabetical, ConsistentHash
}

public enum AffinityFailurePolicy { Redistribute, Return503 }

public enum AffinityMode { Cookie, Header }

/// <summary>
/// HealthyOrPanic names a fallback for when no destination is healthy.
/// </summary>
public enum AvailabilityPolicy { HealthyAndUnknown, HealthyOrPanic }

public enum ActiveHealthKind { Http, Tcp, Grpc }

public interface IActiveHealthProbeProvider
{
    IDisposable Start(ClusterConfig cluster, IClusterManager clusterManager);
}

public interface ILoadBalancingPolicy
{
    string Name { get; }
    /// <summary>
    /// Picks one destination from a list the caller has already filtered to eligible ones.
    /// </summary>
    DestinationConfig Pick(ClusterConfig cluster, IReadOnlyList<DestinationConfig> eligible, LoadBalanceContext context);
}
