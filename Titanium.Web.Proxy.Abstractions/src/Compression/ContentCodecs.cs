using System;
using System.Collections.Concurrent;

namespace Titanium.Web.Proxy.Abstractions.Compression
{
    /// <summary>
    /// Process-wide registry used by the fixed PROXXY encoders/decoders. Built-ins are registered by
    /// the proxy host; embedders may replace or extend entries by token (case-insensitive) before proxy startup.
    /// </summary>
    public static class ContentCodecs
    {
        /// <summary>
        /// Keys are trimmed names compared case-insensitively, so "GZip " and "gzip" share one
        /// entry.
        /// </summary>
        private static readonly ConcurrentDictionary<string, IContentCodec> Codecs =
            new ConcurrentDictionary<string, IContentCodec>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Register an additive codec or replace an existing one with the same name.</summary>
        public static void Register(IContentCodec codec)
        {
            ArgumentNullException.ThrowIfNull(codec);
            // A codec with a blank name is rejected, since it could never be looked up.
            if (string.IsNullOrWhiteSpace(codec.Name))
            {
                throw new ArgumentException("Codec name is required.", nameof(codec));
            }

            // Last registration wins for a name, which is how a built-in gets replaced.
            Codecs[codec.Name.Trim()] = codec;
        }

        /// <summary>Remove a codec by its name. Built-ins may be replaced again by registering them.</summary>
        public static bool Unregister(string name)
        {
            // A blank name is treated as absent and returns false rather than throwing.
            return !string.IsNullOrWhiteSpace(name) && Codecs.TryRemove(name.Trim(), out _);
        }

        /// <summary>True when a codec with <paramref name="name"/> is currently available.</summary>
        public static bool IsRegistered(string name)
        {
            return !string.IsNullOrWhiteSpace(name) && Codecs.ContainsKey(name.Trim());
        }

        /// <summary>Resolve a codec by name.</summary>
        public static bool TryGet(string name, out IContentCodec codec)
        {
            codec = null;
            if (string.IsNullOrWhiteSpace(name))
            {
                return false;
            }

            return Codecs.TryGetValue(name.Trim(), out codec);
        }

        /// <summary>Test-only reset hook. Does not restore built-ins.</summary>
        internal static void ResetForTests()
        {
            // Also removes built-ins; tests must register what they need again.
            Codecs.Clear();
        }
    }
}
