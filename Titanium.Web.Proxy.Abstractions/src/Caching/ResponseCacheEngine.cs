/*
 * Contract between the proxy and a response cache engine. The host reports the origin's status,
 * headers and body framing to OnOriginResponse, and the OriginDecision it gets back says whether
 * to pass the response through, serve a cached copy, or store the body. A body tee from
 * CreateBodyTee collects bytes for CompleteStore, which takes a CacheStorePlan. Per-request state
 * travels under ResponseCacheItems.StateKey.
 */
namespace Titanium.Web.Proxy.Abstractions.Caching;

public interface IResponseCacheEngine
{
    int MaxEntryBytes { get; }
    ICacheBodyTee? CreateBodyTee(long expectedLength);
    OriginDecision OnOriginResponse(ICacheRequestState state, int statusCode,
        IReadOnlyList<KeyValuePair<string, string>> headers, bool hasBody, long contentLength, bool chunked);
    void CompleteStore(ICacheRequestState state, CacheStorePlan plan, byte[] body, long expectedLength);
    (string? Etag, string? LastModified) ConditionalValidators(ICacheRequestState state);
}

public interface ICacheRequestState { IResponseCacheEngine Owner { get; } void Abandon(); }
public interface ICacheBodyTee : IDisposable { void Append(byte[] source, int offset, int count); byte[] ToArray(); }

public enum OriginAction { Pass, Serve, StoreBuffered, StoreStreamed }

public abstract class CacheStorePlan { }

public readonly struct OriginDecision
{
    public OriginAction Action { get; init; }
    public CachedServe? Serve { get; init; }
    public CacheStorePlan? Plan { get; init; }
    public long ContentLength { get; init; }

    /// <summary>
    /// The default value has Action Pass (the first enum member, value 0), null Serve and Plan, and
    /// ContentLength 0.
    /// </summary>
    public static OriginDecision Pass => default;
}

public sealed class CachedServe
{
    public required int StatusCode { get; init; }
    public required List<KeyValuePair<string, string>> Headers { get; init; }
    public required byte[] Body { get; init; }
}

public interface IHttpResponseCacheStats { long Bytes { get; } }

public static class ResponseCacheItems
{
    public const string StateKey = "twp.cache.state";
}
