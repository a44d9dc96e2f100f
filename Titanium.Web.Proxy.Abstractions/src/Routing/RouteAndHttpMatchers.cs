/*
 * Route matching contracts: path, header and query match kinds, and a matcher that picks a route
 * for a request's method, host and path.
 */
namespace Titanium.Web.Proxy.Abstractions.Routing;

public enum PathMatchKind
{
    Exact, Prefix, Template, SegmentPrefix, Regex
}

public enum HeaderMatchKind
{
    Exact, Regex
}

public enum QueryMatchKind
{
    Exact, Regex
}

public interface IRouteMatcher
{
    /// <summary>
    /// Returns null when no route matches.
    /// </summary>
    RouteConfig? Match(RouteMatchContext context, IReadOnlyList<RouteConfig> routes);
}

public sealed class RouteMatchContext
{
    public string? Method { get; init; }
    public string? Host { get; init; }
    public string? Path { get; init; }
}
