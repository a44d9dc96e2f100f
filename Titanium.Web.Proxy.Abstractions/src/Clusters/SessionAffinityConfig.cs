namespace Titanium.Web.Proxy.Abstractions.Clusters
{
    /// <summary>
    /// Session affinity pins a repeat hash-key request to the same destination for as long as
    /// it stays healthy. <c>null</c> on <see cref="ClusterConfig"/> = affinity off.
    /// </summary>
    public sealed class SessionAffinityConfig
    {
        /// <summary>
        /// The enum has only HashKey, so the default value already selects it.
        /// </summary>
        public AffinityMode Mode
        {
            get;
            init;
        }

        public string? CookieName
        {
            get;
            init;
        }

        public string? HeaderName
        {
            get;
            init;
        }

        /// <summary>
        /// Defaults to Failover, the first enum member.
        /// </summary>
        public AffinityFailurePolicy FailurePolicy
        {
            get;
            init;
        }
    }

    /// <summary>What to do when the remembered destination is no longer pickable.</summary>
    public enum AffinityFailurePolicy
    {
        /// <summary>
        /// Failover, Wait and FailFast apply only once the pinned destination can no longer be
        /// picked.
        /// </summary>
        Failover,
        Wait,
        FailFast
    }

    /// <summary>Only supported session-affinity mode.</summary>
    public enum AffinityMode
    {
        HashKey
    }
}
