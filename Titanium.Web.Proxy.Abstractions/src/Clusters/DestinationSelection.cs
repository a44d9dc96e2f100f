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

public enum ActiveHealthKind { Http, Tcp, Grpc }

/// <summary>
/// Implemented by the host; an active probe reports each destination's state through it.
/// </summary>
public interface IClusterManager
{
    void SetDestinationState(string destinationId, DestinationState state);
}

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

public sealed class LoadBalanceContext
{
    /// <summary>
    /// The request's key, extracted per the cluster's HashKeyConfig; null when there is none.
    /// </summary>
    public string? HashKey { get; init; }
}
