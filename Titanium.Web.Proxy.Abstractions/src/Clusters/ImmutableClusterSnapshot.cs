using System;
using System.Collections.Generic;
namespace Titanium.Web.Proxy.Abstractions.Clusters;

/// <summary>
/// Snapshot of every cluster's effective configuration plus the health state for
/// every proxy-destination. Held read-only after publish. A new snapshot is constructed on each reload.
/// </summary>
public sealed class ImmutableClusterSnapshot
{
    /// <summary>
    /// Shared by every snapshot built through the public constructor, so those snapshots carry no
    /// runtime state.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, object> EmptyRuntimes = new Dictionary<string, object>(StringComparer.Ordinal);

    /// <summary>
    /// Public constructor for callers that have no per-cluster runtimes.
    /// </summary>
    public ImmutableClusterSnapshot(
        IReadOnlyDictionary<string, ClusterConfig> clusters,
        IReadOnlyDictionary<string, DestinationState> destinationStates)
        : this(clusters, destinationStates, EmptyRuntimes)
    {
    }

    /// <summary>
    /// Internal constructor used only when per-cluster runtime state must ride along with the
    /// snapshot.
    /// </summary>
    internal ImmutableClusterSnapshot(
        IReadOnlyDictionary<string, ClusterConfig> clusters,
        IReadOnlyDictionary<string, DestinationState> destinationStates,
        IReadOnlyDictionary<string, object> runtimes)
    {
        // The dictionaries are stored as given, and the snapshot treats them as read-only.
        Clusters = clusters;
        DestinationStates = destinationStates;
        Runtimes = runtimes;
    }

    /// <summary>Empty snapshot used when no config is configured.</summary>
    public static ImmutableClusterSnapshot Empty { get; } = new(
        new Dictionary<string, ClusterConfig>(), new Dictionary<string, DestinationState>());

    /// <summary>Map of cluster-id → compiled cluster configuration.</summary>
    public IReadOnlyDictionary<string, ClusterConfig> Clusters
    {
        get;
    }

    /// <summary>Map of destination-id → live health state.</summary>
    public IReadOnlyDictionary<string, DestinationState> DestinationStates
    {
        get;
    }

    /// <summary>Per-cluster runtime state carried by this snapshot.</summary>
    internal IReadOnlyDictionary<string, object> Runtimes
    {
        get;
    }
}
