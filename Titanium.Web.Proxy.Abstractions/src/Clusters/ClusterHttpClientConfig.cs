using System;
using System.Collections.Concurrent;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace Titanium.Web.Proxy.Abstractions.Clusters
{
    /// <summary>
    /// Outbound HTTP client settings keyed by transport material; matching proxy-destinations share one
    /// HTTP client through <see cref="ConnectionKey"/>.
    /// </summary>
    public sealed class ClusterHttpClientConfig
    {
        public string? SslProtocols
        {
            get;
            init;
        }

        public bool AcceptAnyServerCertificate
        {
            get;
            init;
        }

        /// <summary>TLS certificate-name verification for outbound cluster calls.</summary>
        public bool VerifyHostname
        {
            // Defaults to on; turning it off alone makes the connection key include the TLS
            // fingerprint.
            get;
            init;
        } = true;

        public int? MaxConnectionsPerServer
        {
            get;
            init;
        }

        public TimeSpan? ConnectTimeout
        {
            get;
            init;
        }

        public TimeSpan? RequestTimeout
        {
            get;
            init;
        }

        /// <summary>Optional client certificate presented for proxy → destination mTLS, together with <see cref="ClientCertificateKeyPath"/>.</summary>
        public string? ClientCertificatePath
        {
            get;
            init;
        }

        public string? ClientCertificateKeyPath
        {
            get;
            init;
        }

        /// <summary>Environment-variable <em>name</em> that holds the passphrase for the client certificate/key PEM pair (never the secret itself). Omit for unencrypted PEMs.</summary>
        public string? ClientCertificatePasswordEnv
        {
            get;
            init;
        }

        /// <summary>CA bundle (PEM, multiple <c>CERTIFICATE</c> blocks) that an outbound destination server certificate must validate against. Null = the system certificate store.</summary>
        public string? CaBundlePath
        {
            get;
            init;
        }

        /// <summary>Server name presented as TLS SNI and verified against the server certificate. Null = the destination host.</summary>
        public string? ServerName
        {
            get;
            init;
        }

        /// <summary>True when any TLS transport material or verification policy is set.</summary>
        internal bool HasTlsMaterial
        {
            get
            {
                // Any one of these makes the destination use a TLS-specific client; the key path
                // and password variable alone do not count.
                return AcceptAnyServerCertificate ||
                       !VerifyHostname ||
                       ServerName is { Length: > 0 } ||
                       ClientCertificatePath is { Length: > 0 } ||
                       CaBundlePath is { Length: > 0 };
            }
        }

        private bool HasTlsFiles
        {
            get
            {
                return ClientCertificatePath is { Length: > 0 } || CaBundlePath is { Length: > 0 };
            }
        }

        /// <summary>
        /// Snapshot of the configured TLS files, read once per config.
        /// </summary>
        internal UpstreamTlsFileSnapshot TlsFiles
        {
            // Read once on first use and cached for this config instance, so later file edits take
            // effect only with a new config.
            get { return tlsFiles ??= UpstreamTlsFileSnapshot.Read(this); }
        }

        /// <summary>Outbound transport connection key, computed once per config snapshot (it is read on every request's client acquisition).</summary>
        public string ConnectionKey
        {
            // Built once per instance; an equal key means two destinations share one outbound
            // client.
            get { return connectionKey ??= this.BuildConnectionKey(); }
        }

        private string BuildConnectionKey()
        {
            // All defaults give the empty key, so every plain destination shares one default
            // client.
            if (SslProtocols == null && !AcceptAnyServerCertificate && MaxConnectionsPerServer == null &&
                ConnectTimeout == null && RequestTimeout == null && !HasTlsMaterial)
            {
                return string.Empty;
            }

            // Example: Tls12, no accept-any, 10 connections, 5 s connect, no request timeout gives
            // "Tls12|False|10|5000|".
            string key = SslProtocols + "|" + AcceptAnyServerCertificate + "|" + MaxConnectionsPerServer + "|" +
                         ConnectTimeout?.TotalMilliseconds + "|" + RequestTimeout?.TotalMilliseconds;
            // The file fingerprint is added only when certificate files, a server name or disabled
            // hostname checks change TLS behaviour.
            if (!HasTlsFiles && VerifyHostname && string.IsNullOrEmpty(ServerName))
            {
                return key;
            }

            return key + "|tls:" + TlsFiles.Fingerprint;
        }

        private string? connectionKey;

        private UpstreamTlsFileSnapshot? tlsFiles;
    }
}
