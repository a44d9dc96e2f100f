using System;
using System.Collections.Generic;

namespace Titanium.Web.Proxy.Abstractions.Plugins
{
    /// <summary>Identity and last-reload landmarks of the currently-loaded config.</summary>
    public sealed class PlusConfigStatus
    {
        public string? SchemaVersion
        {
            get;
            init;
        }

        public string? ConfigHash
        {
            get;
            init;
        }

        public DateTimeOffset? LoadedUtc
        {
            get;
            init;
        }

        public DateTimeOffset? LastReloadUtc
        {
            get;
            init;
        }

        /// <summary>
        /// Outcome text of the most recent reload, with the failure detail kept separately in
        /// LastReloadError.
        /// </summary>
        public string? LastReloadResult
        {
            get;
            init;
        }

        public string? LastReloadError
        {
            get;
            init;
        }

        /// <summary>True when the files/orchestrator are config-managed.</summary>
        public bool Managed
        {
            get;
            init;
        }

        /// <summary>True when the last load saw files that may have been edited outside the API.</summary>
        public bool Drifted
        {
            get;
            init;
        }
    }

    /// <summary>Outcome of a config reload.</summary>
    public sealed class PlusReloadResult
    {
        /// <summary>
        /// Required, so every result states success explicitly; Error is meaningful only when this
        /// is false.
        /// </summary>
        public required bool Ok
        {
            get;
            init;
        }

        public string? Error
        {
            get;
            init;
        }

        /// <summary>
        /// Identifies the config that is active after the reload.
        /// </summary>
        public string? ConfigHash
        {
            get;
            init;
        }
    }

    /// <summary>Public metadata of one certificate used by the proxy.</summary>
    public sealed class PlusCertificateInfo
    {
        public required string Name
        {
            get;
            init;
        }

        /// <summary>
        /// Required, so every listed certificate states its role even when it failed to load.
        /// </summary>
        public required string Role
        {
            get;
            init;
        }

        public string? Subject
        {
            get;
            init;
        }

        public string? Issuer
        {
            get;
            init;
        }

        public DateTimeOffset? NotAfterUtc
        {
            get;
            init;
        }

        /// <summary>
        /// Subject, Issuer and the expiry fields stay null when the certificate could not be
        /// loaded; Error then says why.
        /// </summary>
        public int? DaysToExpiry
        {
            get;
            init;
        }

        /// <summary>
        /// Summarises the expiry as text for the status endpoint.
        /// </summary>
        public string? ExpiryStatus
        {
            get;
            init;
        }

        /// <summary>Why the certificate could not be loaded, or null.</summary>
        public string? Error
        {
            get;
            init;
        }
    }

    /// <summary>
    /// Status contracts for proxies that enable the management API's config status endpoints.
    /// </summary>
    public interface IPlusHostStatus
    {
        /// <summary>The currently-loaded config's identity + last-reload landmarks.</summary>
        PlusConfigStatus GetConfigStatus();

        /// <summary>
        /// Public metadata for the proxy's certificates, each with a resolved <see cref="PlusCertificateInfo.Role"/> and
        /// <see cref="PlusCertificateInfo.Subject"/> / <see cref="PlusCertificateInfo.Issuer"/> / expiry when the
        /// certificate could be loaded. Empty when none are configured.
        /// </summary>
        IReadOnlyList<PlusCertificateInfo> GetCertificates();

        /// <summary>
        /// Optional hints about whether the files/orchestrator (presets, settings) are
        /// config-managed, and whether they were drifted by out-of-band edits at the last load. Default
        /// no-op — a proxy that doesn't use them simply reports <see cref="PlusConfigStatus.Managed"/> false.
        /// </summary>
        /// <param name="managed">true when the config store is wired and the files/orchestrator live under it.</param>
        /// <param name="drifted">true when the last load saw files already present under the store — i.e. they
        /// may have been edited outside the API.</param>
        public void SetManagedState(bool managed, bool drifted)
        {
        }
    }

    /// <summary>
    /// One destination health transition (ejected / reactivated / restored). A plain, portable shape so the
    /// management endpoint can ship it without depending on the host's envelope types.
    /// </summary>
    public sealed class DestinationHealthEvent
    {
        /// <summary>When the transition was recorded by the host.</summary>
        public required DateTimeOffset Time { get; init; }

        /// <summary>The destination's configured id (not its current address).</summary>
        public required string DestinationId { get; init; }

        /// <summary>What changed.</summary>
        public required string Kind { get; init; }

        /// <summary>What changed it (a hostname, an active-probe kind, an operator action, …).</summary>
        public required string Source { get; init; }

        /// <summary>Extra human-readable detail (e.g. the active-probe failure text), or null.</summary>
        public string? Detail { get; init; }
    }
}
