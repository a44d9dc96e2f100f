/*
 * Rewrites a session's request or response between gRPC and JSON, reporting whether it did.
 */
namespace Titanium.Web.Proxy.Abstractions.Plugins;

public interface IGrpcJsonTranscoder
{
    ValueTask<bool> TryRewriteRequestAsync(object session, CancellationToken cancellationToken = default);
    ValueTask<bool> TryRewriteResponseAsync(object session, CancellationToken cancellationToken = default);
}
