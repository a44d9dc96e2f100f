namespace Titanium.Web.Proxy.Abstractions.Clusters
{
    /// <summary>Failure-rate outlier config — absolute threshold plus minimum request volume.</summary>
    public sealed class FailureRateConfig
    {
        /// <summary>Eject when the window's failure ratio reaches this (0.5 = 50%) AND the minimum-requests floor is met.</summary>
        public double Threshold
        {
            // Example: 10 failures in 20 requests is 0.5, which ejects; 10 failures in 19 requests
            // does not, because the floor is unmet.
            get;
            init;
        } = 0.5;

        /// <summary>The evaluation window in seconds.</summary>
        public int WindowSeconds
        {
            get;
            init;
        } = 60;

        /// <summary>Never evict on failure-rate alone until the window has seen at least this many requests.</summary>
        public int MinimumRequests
        {
            get;
            init;
        } = 20;
    }
}
