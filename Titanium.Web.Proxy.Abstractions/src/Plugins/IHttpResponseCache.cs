/*
 * Keyed store of cached responses with per-entry time to live; Purge returns a count.
 */
using Titanium.Web.Proxy.Abstractions.Caching;

namespace Titanium.Web.Proxy.Abstractions.Plugins;

public interface IHttpResponseCache
{
    bool TryGet(string cacheKey, out CachedServe response);
    void Set(string cacheKey, CachedServe response, TimeSpan ttl);
    int Purge(string? pathPrefix = null);
    int Count { get; }
}
