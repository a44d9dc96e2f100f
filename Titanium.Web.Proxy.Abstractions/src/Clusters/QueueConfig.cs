namespace Titanium.Web.Proxy.Abstractions.Clusters
{
    /// <summary>
    /// Bounded per-cluster proxy-request queue: when every proxy-destination is at its concurrency cap, a new request waits for a slot for up to <see cref="TimeoutMilliseconds"/>, at most <see cref="MaxLength"/> waiting at once. A zero <see cref="TimeoutMilliseconds"/> or <see cref="MaxLength"/> = no queue (fail immediately).
    /// </summary>
    public sealed class QueueConfig
    {
        /// <summary>Maximum requests waiting for a proxy-destination slot at once (0 = no queueing).</summary>
        public int MaxLength
        {
            // Defaults allow 32 waiting requests, each for up to 200 ms.
            get;
            init;
        } = 32;

        /// <summary>How long a request waits for a destination slot before failing (0 = no queueing).</summary>
        public int TimeoutMilliseconds { get; init; } = 200;
    }
}
