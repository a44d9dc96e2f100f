namespace Titanium.Web.Proxy.Abstractions.Middleware;

public interface IProxyMiddleware
{
    /// <summary>
    /// Runs its own logic and may call next to continue the pipeline, or skip it to end the request
    /// there.
    /// </summary>
    ValueTask InvokeAsync(ProxyMiddlewareContext context, ProxyMiddlewareDelegate next,
        CancellationToken cancellationToken);
}

public delegate ValueTask ProxyMiddlewareDelegate(ProxyMiddlewareContext context,
    CancellationToken cancellationToken);

public sealed class ProxyMiddlewareContext
{
    public required MiddlewareRequestView Request { get; init; }
    /// <summary>
    /// Per-request state shared along the pipeline, such as the cache state under
    /// ResponseCacheItems.StateKey.
    /// </summary>
    public IDictionary<string, object?> Items { get; init; } = new Dictionary<string, object?>();
}
