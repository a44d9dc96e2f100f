using System.Collections.Generic;

namespace Titanium.Web.Proxy.Abstractions.Clusters
{
    /// <summary>
    /// Per-cluster retry selection for HTTP/1.1 and HTTP/2 outbound requests.
    /// See <see cref="RetryConfig.RetryNonIdempotent"/> and <see cref="RetryConfig.Attempts"/>.
    /// </summary>
    public sealed class RetryConfig
    {
        /// <summary>Total first-pick + retries (1 = no retry; 2 = one retry).</summary>
        public int Attempts
        {
            // Not initialised here, so an omitted value is 0.
            get;
            init;
        }

        /// <summary>When true, non-idempotent requests such as POST / PATCH may be retried too.</summary>
        public bool RetryNonIdempotent
        {
            get;
            init;
        }

        /// <summary>The status codes that count as a retryable error.</summary>
        public IReadOnlyList<int>? StatusCodes
        {
            get;
            init;
        }

        /// <summary>
        /// Optional per-try timeout. 0/omitted = no per-try cap.
        /// </summary>
        public int PerTryTimeoutMilliseconds
        {
            get;
            init;
        }

        /// <summary>
        /// 65536 bytes, which is 64 KiB of request body kept for replay on a retry.
        /// </summary>
        public int MaxBufferedBodyBytes
        {
            get;
            init;
        } = 65536;

        /// <summary>
        /// Defaults to 0 between attempts; capped by MaxBackoffMilliseconds, with 20 percent
        /// jitter.
        /// </summary>
        public int BackoffMilliseconds
        {
            get;
            init;
        }
        public int MaxBackoffMilliseconds
        {
            get;
            init;
        } = 1000;

        public int JitterPercent
        {
            get;
            init;
        } = 20;

        /// <summary>
        /// When true, honour an upstream Retry-After response header: wait its bounded duration for a
        /// retryable status or overload response instead of backoff.
        /// </summary>
        public bool HonorRetryAfter
        {
            get;
            init;
        }

        /// <summary>
        /// Per-cluster retry budget: retries may consume at most this percentage of concurrent in-flight requests
        /// (after <see cref="BudgetMinConcurrent"/>'s floor). 0 = no budget — each request's own attempt count alone
        /// bounds retries.</summary>
        public int BudgetPercent
        {
            // Example: 20 percent of 50 in-flight requests allows 10 concurrent retries; at 5 in
            // flight the floor of 3 applies rather than 1.
            get;
            init;
        }

        /// <summary>The absolute retry-budget floor at low concurrency; with <see cref="BudgetPercent"/> 0 this is ignored.</summary>
        public int BudgetMinConcurrent
        {
            get;
            init;
        } = 3;
    }
}
