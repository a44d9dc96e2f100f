namespace Titanium.Web.Proxy.Abstractions.Plugins;

public interface IHttpResponseCache
{
    bool TryGet(string cacheKey, out CachedHttpResponse response);
    void Set(string cacheKey, CachedHttpResponse response, TimeSpan ttl);
    /// <summary>
    /// A null prefix purges every entry; returns the number removed.
    /// </summary>
    int Purge(string? pathPrefix = null);
    int Count { get; }
}
