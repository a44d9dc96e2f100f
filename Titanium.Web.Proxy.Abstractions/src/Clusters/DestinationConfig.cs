namespace Titanium.Web.Proxy.Abstractions.Clusters
{
    /// <summary>
    /// One concrete (host, port). No scheme, no path, no query, no fragment — those
    /// belong on the proxx destination and (if present) get rejected at config-load time.
    /// </summary>
    public sealed class DestinationConfig
    {
        /// <summary>
        /// Unique id used for health state and events; it stays the same when Address changes.
        /// </summary>
        public required string Id
        {
            get;
            init;
        }

        /// <summary>Hostname (DNS), IPv4 literal, or IPv6 literal.</summary>
        public required string Address
        {
            get;
            init;
        }

        /// <summary>
        /// The default of 80 applies whether or not UseHttps is on.
        /// </summary>
        public int Port
        {
            get;
            init;
        } = 80;

        /// <summary>Selection weight for non-hash balancing. Higher value gets more requests.</summary>
        public int Weight
        {
            // With two destinations weighted 3 and 1, about three of every four non-hash picks go
            // to the first.
            get;
            init;
        } = 1;

        /// <summary>
        /// Per-destination upstream transport. OFF (default) dials plaintext HTTP to <see cref="Address"/>/<see cref="Port"/>;
        /// ON runs the upstream dial + TLS-client handshake against (host, port).
        /// </summary>
        public bool UseHttps
        {
            get;
            init;
        }

        /// <summary>
        /// When true, rewrite the outbound request's Host header to <see cref="Host"/> (falling back to
        /// <see cref="Address"/>) instead of the client's original Host. Default off — transparent forward.
        /// </summary>
        public bool UseDestinationHost
        {
            get;
            init;
        }

        /// <summary>Optional non-secret health URL for this destination.</summary>
        public string? Health
        {
            get;
            init;
        }

        /// <summary>How many seconds to cache a DNS answer for <see cref="Address"/> (only meaningful for DNS hostnames — literal IPs are never re-resolved). 0 = re-resolve on every request.</summary>
        public int DnsRefreshSeconds { get; init; }

        /// <summary>Outer HTTP Host for this proxy-destination hop; inner routed destinations still choose their own final authority.</summary>
        public string? Host { get; init; }

        /// <summary>Capacity cap — when the destination already has this many outbound in-flight
        /// requests, the proxy skips it as a pick candidate. <c>null</c>/omitted = uncapped.</summary>
        public int? MaxConcurrentRequests { get; init; }

        /// <summary>
        /// Used as it stands; defaults to 0 when omitted.
        /// </summary>
        public int Priority { get; init; }

        public bool Backup { get; init; }

        /// <summary>Seconds after becoming selectable (reactivate / restore) before full weight — 0 disables slow start.</summary>
        public int SlowStartSeconds { get; init; }

        /// <summary>
        /// Used as it stands; null when omitted.
        /// </summary>
        public string? AffinityKey
        {
            get;
            init;
        }

        public string? Zone
        {
            get;
            init;
        }
    }
}
