/*
 * Request transforms: an engine applies a route's list of transforms to a mutable request context,
 * and each factory claims transform kinds through CanHandle and applies one.
 */
namespace Titanium.Web.Proxy.Abstractions.Routing;

public interface ITransformEngine
{
    void ApplyRequestTransforms(IReadOnlyList<TransformConfig> transforms, TransformRequestContext context);
}

public interface IRouteTransformFactory
{
    bool CanHandle(string kind);
    void Apply(TransformConfig transform, TransformRequestContext context);
}

public sealed class TransformRequestContext
{
    /// <summary>
    /// Settable, so a transform can rewrite the outbound path.
    /// </summary>
    public string? Path { get; set; }
    /// <summary>
    /// Keys compare ordinally ignoring case, so "Host" and "host" name one header, as in HTTP.
    /// </summary>
    public IDictionary<string, string> Headers { get; init; } =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
}
