using System;
using System.Collections.Generic;

namespace Titanium.Web.Proxy.Abstractions.Plugins
{
    /// <summary>
    /// One <c>plugins:</c> YAML entry. Immutable after load; validated in
    /// <c>ProxyYamlConfigLoader.ValidatePlugins</c>.
    /// </summary>
    public sealed class PluginConfig
    {
        /// <summary>Operator-authored unique name.</summary>
        public string? Name
        {
            // Names are unique across entries, and the loader rejects duplicates.
            get;
            init;
        }

        /// <summary>Transport kind.</summary>
        public string? Kind
        {
            get;
            init;
        }

        public string? Assembly
        {
            get;
            init;
        }

        public string? File
        {
            get;
            init;
        }

        /// <summary>
        /// Used as it stands; its meaning is set by the loader.
        /// </summary>
        public string? VmId
        {
            get;
            init;
        }

        /// <summary>Bounded opt-ins: <c>Auto</c> (default — let PROXXY infer; preserve ordinary streaming),
        /// <c>RequestBuffered</c>, <c>ResponseBuffered</c>, <c>FullBuffered</c>, <c>None</c>. See <c>ValidatePlugins</c>.</summary>
        public string? BodyMode
        {
            get;
            init;
        }

        /// <summary>Locations the wasm guest may call through <c>host.v1.http</c> / <c>host.v1.http-request</c>. <c>host:port</c>, port optional (any port on that host); hosts are literal or <c>*.suffix</c> wildcards; <c>*</c> matches any destination PROXXY itself can reach.</summary>
        public IReadOnlyList<string>? CalloutHosts
        {
            get;
            init;
        }

        /// <summary>
        /// Null keeps every host default; each omitted key inside also falls back to its default.
        /// </summary>
        public PluginLimitsConfig? Limits
        {
            get;
            init;
        }

        /// <summary>Full type name inside the assembly; null = discover the single plugin class.</summary>
        public string? TypeName
        {
            // Resolved by ordinal full-name match, so nested types need the runtime name with '+'.
            get;
            init;
        }

        /// <summary>
        /// Passed to the plugin's dictionary constructor; null arrives as an empty dictionary.
        /// </summary>
        public IReadOnlyDictionary<string, string>? Settings
        {
            get;
            init;
        }

        /// <summary>What a failing middleware surfaces to the client.</summary>
        public string? FailMode
        {
            get;
            init;
        }

        /// <summary>
        /// Null leaves the host's default timeout in place.
        /// </summary>
        public int? TimeoutMs
        {
            get;
            init;
        }
    }

    /// <summary>
    /// Resource limits under a plugin's <c>limits:</c> YAML key — one shape shared by WASM and
    /// process plugins (unknown keys are ignored so plugins can read their own limits from the raw
    /// entry node). Omitted keys keep the host default.
    /// </summary>
    public sealed class PluginLimitsConfig
    {
        /// <summary>Guest linear-memory ceiling in MiB.</summary>
        public int? MemoryMb
        {
            get;
            init;
        }

        /// <summary>Fixed per-call instruction budget.</summary>
        public long? MaxInstructions
        {
            get;
            init;
        }

        /// <summary>Cumulative per-pooled-instance fuel budget across calls.</summary>
        public long? Fuel
        {
            get;
            init;
        }

        /// <summary>Instances kept warm per plugin pool and per plugin callout pool.</summary>
        public int? PoolSize
        {
            get;
            init;
        }

        /// <summary>Concurrent <c>host.v1.http</c> callouts per plugin.</summary>
        public int? CalloutConcurrency
        {
            get;
            init;
        }

        /// <summary>Maximum plugin-readable/modifiable buffered request or response body bytes for one transaction.</summary>
        public long? BufferedBodyBytes
        {
            get;
            init;
        }

        /// <summary>Per-plugin <c>host.v1.shared-data</c> VM byte budget.</summary>
        public long? SharedDataBytes
        {
            get;
            init;
        }

        /// <summary>Byte budget of one plugin's proxy→VM event queue.</summary>
        public long? QueueBytes
        {
            get;
            init;
        }

        /// <summary>Per-call epoch deadline (ms) for guest wall time.</summary>
        public int? EpochDeadlineMs
        {
            get;
            init;
        }
    }
}
