/*
 * Describes one cluster as immutable, init-only settings. Id must be set in the initializer,
 * Destinations falls back to an empty array and LoadBalancing to the enum's default value, and
 * each optional section stays null when not given.
 */
using System.Collections.Generic;

namespace Titanium.Web.Proxy.Abstractions.Clusters
{
    /// <summary>One cluster: its destinations, how a destination is picked, and the per-cluster settings.</summary>
    public sealed class ClusterConfig
    {
        public required string Id
        {
            get;
            init;
        }

        /// <summary>
        /// Because of the empty-array default, a cluster built without destinations shows zero
        /// entries rather than null.
        /// </summary>
        public IReadOnlyList<DestinationConfig> Destinations
        {
            get;
            init;
        } = System.Array.Empty<DestinationConfig>();

        public LoadBalanceAlgorithm LoadBalancing
        {
            get;
            init;
        }

        public HealthCheckConfig? HealthCheck
        {
            get;
            init;
        }

        /// <summary><c>null</c> = affinity off.</summary>
        public SessionAffinityConfig? SessionAffinity
        {
            get;
            init;
        }

        public HashKeyConfig? HashKey
        {
            get;
            init;
        }

        public ClusterHttpClientConfig? HttpClient
        {
            get;
            init;
        }

        public RetryConfig? Retry
        {
            get;
            init;
        }

        public QueueConfig? Queue
        {
            get;
            init;
        }

        public ZoneAwareConfig? ZoneAware
        {
            get;
            init;
        }
    }
}
