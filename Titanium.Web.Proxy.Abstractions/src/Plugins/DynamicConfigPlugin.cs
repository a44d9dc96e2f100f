/*
 * Contracts for changing the proxy configuration at runtime. An editor validates candidate routes
 * and clusters, applies single upsert or remove edits as an overlay attributed to an actor, clears
 * that overlay, and reports its status. An applier loads a full YAML configuration together with
 * its hash.
 */
using Titanium.Web.Proxy.Abstractions.Clusters;
using Titanium.Web.Proxy.Abstractions.Routing;

namespace Titanium.Web.Proxy.Abstractions.Plugins;

public enum ConfigEditKind
{
    UpsertRoute, RemoveRoute, UpsertCluster, RemoveCluster
}

public interface IConfigEditor
{
    IReadOnlyList<string> ValidateCandidate(IReadOnlyList<RouteConfig> routes,
        IReadOnlyList<ClusterConfig> clusters);
    Task<ConfigEditResult> ApplyEditAsync(ConfigEdit edit, string actor,
        CancellationToken cancellationToken = default);
    Task<ConfigEditResult> ClearOverlayAsync(string actor, CancellationToken cancellationToken = default);
    OverlayStatus GetOverlayStatus();
}

public interface IConfigApplier
{
    Task<PlusReloadResult> ApplyAsync(string yaml, string configHash,
        CancellationToken cancellationToken = default);
}

/// <summary>
/// Kind decides which member counts: upserts carry Route or Cluster, removes carry Id.
/// </summary>
public sealed class ConfigEdit
{
    public ConfigEditKind Kind { get; init; }
    public RouteConfig? Route { get; init; }
    public ClusterConfig? Cluster { get; init; }
    /// <summary>
    /// The route or cluster id that a remove names.
    /// </summary>
    public string? Id { get; init; }
}

public sealed class ConfigEditResult
{
    /// <summary>
    /// When Ok is false, Errors holds the messages; Errors defaults to an empty array, never null.
    /// </summary>
    public required bool Ok { get; init; }
    public IReadOnlyList<string> Errors { get; init; } = Array.Empty<string>();
    public string? ConfigHash { get; init; }
}

/// <summary>
/// Summarises the overlay: how many edits it holds, and who made the last one and when.
/// </summary>
public sealed class OverlayStatus
{
    public int EditCount { get; init; }
    public string? LastActor { get; init; }
    public DateTimeOffset? LastEditUtc { get; init; }
}
