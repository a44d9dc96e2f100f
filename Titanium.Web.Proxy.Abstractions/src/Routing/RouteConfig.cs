/*
 * Route settings as init-only objects: a route names its cluster by ClusterId, which may be left
 * null, and lists its transforms and policies. TransformConfig and RoutePolicyConfig carry only a
 * Kind string that the handler side matches.
 */
using System.Collections.Generic;

namespace Titanium.Web.Proxy.Abstractions.Routing
{
    /// <summary>One route: the cluster it forwards to, with its transforms and policies.</summary>
    public sealed class RouteConfig
    {
        public required string RouteId
        {
            get;
            init;
        }

        public string? ClusterId
        {
            get;
            init;
        }

        /// <summary>
        /// Empty by default, so a route without transforms enumerates nothing instead of being
        /// null.
        /// </summary>
        public IReadOnlyList<TransformConfig> Transforms
        {
            get;
            init;
        } = System.Array.Empty<TransformConfig>();

        public IReadOnlyList<RoutePolicyConfig> Policies
        {
            get;
            init;
        } = System.Array.Empty<RoutePolicyConfig>();
    }

    public sealed class TransformConfig
    {
        /// <summary>Matched by <c>IRouteTransformFactory.CanHandle</c>.</summary>
        public required string Kind
        {
            get;
            init;
        }
    }

    public sealed class RoutePolicyConfig
    {
        /// <summary>Matched by <c>IRoutePolicyHandler.Kind</c>.</summary>
        public required string Kind
        {
            get;
            init;
        }
    }
}
