namespace Titanium.Web.Proxy.Abstractions.Clusters
{
    /// <summary>
    /// Unified health-check policy — passive outlier detection plus the opt-in
    /// probe (each an independently switchable <see cref="PassiveHealthConfig.Enabled"/>
    /// / <see cref="ActiveHealthConfig.Enabled"/>) — together with the availability policy.
    /// </summary>
    public sealed class HealthCheckConfig
    {
        /// <summary>
        /// Not nullable and has no initialiser, so the loader must set it.
        /// </summary>
        public PassiveHealthConfig Passive
        {
            get;
            init;
        }

        public ActiveHealthConfig? Active
        {
            get;
            init;
        }

        /// <summary>What to do when no proxy-destination in a cluster is healthy.</summary>
        public AvailabilityPolicy AvailabilityPolicy
        {
            // Defaults to Fail, the first enum member.
            get;
            init;
        }

        /// <summary><c>PanicThreshold</c>: when fewer than this percent of a cluster's destinations are healthy, pick draws from the whole cluster instead of only healthy destinations.</summary>
        public int PanicThresholdPercent
        {
            // The default of 0 never triggers, since the healthy share is never below 0 percent.
            get;
            init;
        }
    }

    /// <summary>What to do when a cluster has no healthy proxy-destination.</summary>
    public enum AvailabilityPolicy
    {
        /// <summary>
        /// Fail and Empty apply only when no destination in the cluster is healthy.
        /// </summary>
        Fail,
        Empty
    }
}
