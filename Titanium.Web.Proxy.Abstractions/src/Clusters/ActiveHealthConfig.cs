using System.Collections.Generic;

namespace Titanium.Web.Proxy.Abstractions.Clusters
{
    /// <summary>Active health probing of a cluster's destinations.</summary>
    public sealed class ActiveHealthConfig
    {
        /// <summary>
        /// Off by default; the other settings take effect only when this is true.
        /// </summary>
        public bool Enabled
        {
            get;
            init;
        }

        /// <summary>Kind — <c>http_get</c> or <c>grpc_health_v1</c>, which probes the
        /// standard <c>grpc.health.v1.Health/Check</c> method.</summary>
        public ActiveHealthKind Kind
        {
            get;
            init;
        }

        /// <summary>
        /// Defaults: a probe every 15 s with 10 percent jitter, each timing out after 5 s.
        /// </summary>
        public int IntervalSeconds
        {
            get;
            init;
        } = 15;

        public int JitterPercent
        {
            get;
            init;
        } = 10;

        public int TimeoutSeconds
        {
            get;
            init;
        } = 5;

        /// <summary>The HTTP path probed on the destination. For <c>http_get</c> the request is
        /// <c>GET &lt;path&gt;?&lt;Query&gt;</c>. For <c>grpc_health_v1</c> it must be a gRPC
        /// request path (<c>/&lt;service&gt;/&lt;method&gt;</c>,
        /// e.g. <c>/grpc.health.v1.Health/Check</c>).</summary>
        public string Path
        {
            // The default "/" fits http_get only; grpc_health_v1 needs a /service/method path.
            get;
            init;
        } = "/";

        /// <summary><c>grpc_health_v1</c> only: the protobuf service name in the request (empty =
        /// the server's overall status, per the health-check spec). Ignored for <c>http_get</c>.</summary>
        public string? GrpcService
        {
            get;
            init;
        }

        /// <summary><c>http_get</c> only: optional query string — appended as
        /// <c>path?query</c> verbatim, so encode it yourself (e.g. <c>deep=1&amp;v=2</c>).
        /// Ignored for <c>grpc_health_v1</c>.</summary>
        public string? Query
        {
            get;
            init;
        }

        /// <summary>
        /// Two probe successes in a row mark a destination healthy, and two failures in a row mark
        /// it unhealthy.
        /// </summary>
        public int HealthyThreshold
        {
            get;
            init;
        } = 2;

        public int UnhealthyThreshold
        {
            get;
            init;
        } = 2;

        /// <summary>HTTP status codes that count as healthy for an <c>http_get</c> probe.</summary>
        public IReadOnlyList<int>? ExpectedStatus
        {
            // Null leaves the healthy status set to the prober.
            get;
            init;
        }
    }
}
