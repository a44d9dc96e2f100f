namespace Titanium.Web.Proxy.Abstractions.Routing;

public interface ITransformEngine
{
    void ApplyRequestTransforms(IReadOnlyList<TransformConfig> transforms, TransformRequestContext context);
}

public interface IRouteTransformFactory
{
    /// <summary>
    /// Apply should only be given transforms whose kind passes CanHandle.
    /// </summary>
    bool CanHandle(string kind);
    void Apply(TransformConfig transform, TransformRequestContext context);
}
