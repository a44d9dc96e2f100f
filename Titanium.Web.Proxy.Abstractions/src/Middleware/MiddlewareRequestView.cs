using System;
using System.Collections.Generic;

namespace Titanium.Web.Proxy.Abstractions.Middleware
{
    /// <summary>
    /// Read-only request facts a middleware may match on — method, parsed path, Host, body length,
    /// Authorization and TLS flag. Headers are reachable through <see cref="GetHeaderValues"/>.
    /// </summary>
    public sealed class MiddlewareRequestView
    {
        /// <summary>
        /// Request facts are captured when the view is built and are never updated afterwards.
        /// </summary>
        public required string Method
        {
            get;
            init;
        }

        /// <summary>Path with the query string stripped.</summary>
        public required string Path
        {
            get;
            init;
        }

        public required string Host
        {
            get;
            init;
        }

        /// <summary>Real Content-Length of the request body, or -1 when unframed (chunked).</summary>
        public long ContentLength
        {
            // Not required, so it stays 0 when the creator does not set it; -1 is the only
            // unframed marker.
            get;
            init;
        }

        /// <summary>
        /// Lazy request-header lookup for callers that need the whole set (e.g. JWT issuer
        /// matching). Values are untrusted.
        /// </summary>
        public Func<string, IReadOnlyList<string>> GetHeaderValues
        {
            // Not required, so it stays null when the creator does not set it.
            get;
            init;
        }

        /// <summary>Raw value of the first Authorization header, when present.</summary>
        public string? Authorization
        {
            get;
            init;
        }

        /// <summary>True when the connection to Host is terminated over TLS.</summary>
        public bool IsHttps
        {
            get;
            init;
        }
    }
}
