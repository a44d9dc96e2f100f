using System.Collections.Generic;

namespace Titanium.Web.Proxy.Abstractions.Clusters
{
    /// <summary>Passive health config — defaults: consecutive failures 3 → eject, 30s re-activation doubling to a 5-minute bound, 1-success half-open, 100% max-ejection; failure-rate evaluation is opt-in.</summary>
    public sealed class PassiveHealthConfig
    {
        public bool Enabled
        {
            get;
            init;
        } = true;

        /// <summary>Eject after this many consecutive failures.</summary>
        public int ConsecutiveFailures
        {
            // Three failures in a row eject a destination; a success in between resets the count.
            get;
            init;
        } = 3;

        /// <summary>Base seconds an ejected proxy-destination waits before going half-open.</summary>
        public int ReactivateAfterSeconds
        {
            get;
            init;
        } = 30;

        /// <summary>Bound on the doubling re-activation backoff (seconds).</summary>
        public int MaxBackoffSeconds
        {
            // With the defaults, re-activation waits run 30, 60, 120 and 240 s, then stay at 300
            // s.
            get;
            init;
        } = 300;

        /// <summary>Consecutive successes in half-open that restore the proxy-destination.</summary>
        public int HalfOpenSuccesses
        {
            get;
            init;
        } = 1;

        /// <summary>Never strand the whole cluster: ejection stops once this percent of the cluster would be ejected.</summary>
        public int MaxEjectionPercent
        {
            // The default of 100 lets every destination be ejected; lower it to keep some in
            // service.
            get;
            init;
        } = 100;

        /// <summary>HTTP statuses that count as proxy-destination failures (in addition to real
        /// transport exceptions).</summary>
        public IReadOnlyList<int>? FailureStatusCodes
        {
            // Null means only transport exceptions count as failures.
            get;
            init;
        }

        /// <summary>Failure-rate evaluation. null = disabled (consecutive-failures only).</summary>
        public FailureRateConfig? FailureRate
        {
            get;
            init;
        }
    }
}
