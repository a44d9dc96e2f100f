using Titanium.Web.Proxy.Abstractions.Clusters;
using Titanium.Web.Proxy.Abstractions.Routing;

namespace Titanium.Web.Proxy.Abstractions.Plugins;

public enum ConfigEditKind
{
    UpsertRoute, RemoveRoute, UpsertCluster, RemoveCluster
}

public interface IConfigEditor
{
    /// <summary>
    /// Checks a proposed route and cluster set without applying it; returns the errors found.
    /// </summary>
    IReadOnlyList<string> ValidateCandidate(IReadOnlyList<RouteConfig> routes,
        IReadOnlyList<ClusterConfig> clusters);
    /// <summary>
    /// The actor names who made the edit.
    /// </summary>
    Task<ConfigEditResult> ApplyEditAsync(ConfigEdit edit, string actor,
        CancellationToken cancellationToken = default);
    /// <summary>
    /// Removes every stored live edit and leaves only the base configuration.
    /// </summary>
    Task<ConfigEditResult> ClearOverlayAsync(string actor, CancellationToken cancellationToken = default);
    OverlayStatus GetOverlayStatus();
}

public interface IConfigApplier
{
    /// <summary>
    /// The hash is passed in alongside the YAML rather than computed here.
    /// </summary>
    Task<ConfigApplyResult> ApplyAsync(string yaml, string configHash,
        CancellationToken cancellationToken = default);
}
