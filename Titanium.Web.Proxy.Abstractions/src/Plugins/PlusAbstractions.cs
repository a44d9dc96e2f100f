/*
 * Extension points for add-on modules. Modules and inspector view providers each declare the
 * abstractions version they require. Route policy handlers evaluate a policy of their Kind against
 * a session and return a verdict. Plugin engines of a given Kind build middleware from a plugin
 * configuration.
 */
namespace Titanium.Web.Proxy.Abstractions.Plugins;

public interface ITitaniumPlusModule
{
    Version RequiredAbstractionsVersion { get; }
    void Apply(PlusActivationContext context);
}

public interface IPlusInspectorViewProvider
{
    Version RequiredAbstractionsVersion { get; }
    IReadOnlyList<object> CreatePanels(InspectorPanelContext context);
}

public interface IRoutePolicyHandler
{
    string Kind { get; }
    ValueTask<RoutePolicyVerdict> EvaluateAsync(object session, Routing.RouteConfig route,
        Routing.RoutePolicyConfig policy, CancellationToken cancellationToken = default);
}

public interface IPluginEngine
{
    string Kind { get; }
    /// <summary>
    /// When this returns false, error carries the reason.
    /// </summary>
    bool TryCreate(PluginConfig config, Microsoft.Extensions.Logging.ILogger logger,
        out Middleware.IProxyMiddleware? middleware, out string error);
}

public sealed class RoutePolicyVerdict
{
    public required bool Allowed { get; init; }
    /// <summary>
    /// The status answered to the client when the policy denies; null leaves it to the host.
    /// </summary>
    public int? StatusCode { get; init; }
    public string? Reason { get; init; }
}

public sealed class PlusActivationContext { }

public sealed class InspectorPanelContext { }
