/*
 * Reads an upstream client's TLS files (client certificate, key, CA bundle) into memory once. It
 * also derives a SHA-256 fingerprint over those bytes, the server name, the hostname-verification
 * flag, the password environment setting and any error, so snapshots taken from the same inputs
 * get the same fingerprint. Read catches unreadable-file errors of the handled kinds and records
 * them in Error instead of throwing.
 */
using System.Security.Cryptography;
using System.Text;

namespace Titanium.Web.Proxy.Abstractions.Clusters;

internal sealed class UpstreamTlsFileSnapshot
{
    private UpstreamTlsFileSnapshot(byte[]? certificate, byte[]? key, byte[]? caBundle, string? error, string fingerprint)
    {
        Certificate = certificate;
        Key = key;
        CaBundle = caBundle;
        Error = error;
        Fingerprint = fingerprint;
    }

    internal byte[]? Certificate { get; }
    internal byte[]? Key { get; }
    internal byte[]? CaBundle { get; }
    internal string? Error { get; }
    internal string Fingerprint { get; }

    /// <summary>
    /// Only the first read error is kept, because ReadFile assigns with ??=. The check for a key
    /// given without a certificate runs only when every read succeeded. The error text also goes
    /// into the fingerprint.
    /// </summary>
    internal static UpstreamTlsFileSnapshot Read(ClusterHttpClientConfig config)
    {
        string? error = null;
        byte[]? cert = ReadFile(config.ClientCertificatePath, "clientCertificatePath", ref error);
        byte[]? key = ReadFile(config.ClientCertificateKeyPath, "clientCertificateKeyPath", ref error);
        byte[]? caBundle = ReadFile(config.CaBundlePath, "caBundlePath", ref error);

        if (error is null && !string.IsNullOrEmpty(config.ClientCertificateKeyPath) && string.IsNullOrEmpty(config.ClientCertificatePath))
            error = "clientCertificateKeyPath requires clientCertificatePath.";

        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        Append(hash, "sn", config.ServerName);
        Append(hash, "vh", config.VerifyHostname ? "1" : "0");
        Append(hash, "pw", config.ClientCertificatePasswordEnv);
        Append(hash, "cert", cert);
        Append(hash, "key", key);
        Append(hash, "ca", caBundle);
        Append(hash, "err", error);
        // Thirty-two hash bytes become a 64-character lowercase hex string.
        string fingerprint = Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
        return new UpstreamTlsFileSnapshot(cert, key, caBundle, error, fingerprint);
    }

    /// <summary>
    /// A null or empty path returns null and leaves error untouched. Only the four listed exception
    /// types are caught; any other propagates out of Read.
    /// </summary>
    private static byte[]? ReadFile(string? path, string setting, ref string? error)
    {
        if (string.IsNullOrEmpty(path)) return null;
        try { return File.ReadAllBytes(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            error ??= $"{setting} '{path}' cannot be read: {ex.Message}";
            return null;
        }
    }

    private static void Append(IncrementalHash hash, string label, string? value)
        => Append(hash, label, value is null ? null : Encoding.UTF8.GetBytes(value));

    /// <summary>
    /// Each field is hashed as its label, then its length as a 4-byte int in platform byte order,
    /// then its bytes. Null uses length -1 and empty uses 0, so the two differ, and the length
    /// prefix keeps "ab"+"c" apart from "a"+"bc".
    /// </summary>
    private static void Append(IncrementalHash hash, string label, byte[]? value)
    {
        hash.AppendData(Encoding.UTF8.GetBytes(label));
        hash.AppendData(BitConverter.GetBytes(value?.Length ?? -1));
        if (value is not null)
            hash.AppendData(value);
    }
}
