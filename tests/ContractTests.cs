/*
 * Checks the public contracts of the proxy's abstraction types. It covers the codec registry's
 * name keying, the config provider's generations and subscriptions, CIDR parsing and matching, CA
 * file loading, and the cluster client's connection key. ContentCodecs is reached only through
 * static calls, so its state outlives a single test, and the codec test resets it before starting.
 * Self-signed ECDSA certificates made by Certificate serve as distinct CA content. They are
 * written to temp files that the tests delete at their end.
 */
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Titanium.Web.Proxy.Abstractions.Clusters;
using Titanium.Web.Proxy.Abstractions.Compression;
using Titanium.Web.Proxy.Abstractions.Configuration;
using Titanium.Web.Proxy.Abstractions.Network;
using Titanium.Web.Proxy.Abstractions.Routing;
using Xunit;

namespace Titanium.Tests;

public class ContractTests
{
    /// <summary>
    /// The name is kept exactly as the test passes it, untrimmed and in any case, so the registry's
    /// own trimming and case folding are what the assertions see; both streams are plain gzip.
    /// </summary>
    private sealed class NamedCodec : IContentCodec
    {
        public NamedCodec(string name) => Name = name;
        public string Name { get; }
        public Stream CreateCompressor(Stream sink, CompressionLevel level, bool leaveOpen = true) => new GZipStream(sink, level, leaveOpen);
        public Stream CreateDecompressor(Stream source, bool leaveOpen = true) => new GZipStream(source, CompressionMode.Decompress, leaveOpen);
    }

    [Fact]
    public void Codec_registry_keys_on_trimmed_case_insensitive_names()
    {
        ContentCodecs.ResetForTests();
        var first = new NamedCodec(" GZip ");
        ContentCodecs.Register(first);
        Assert.True(ContentCodecs.TryGet("gzip", out IContentCodec found));
        Assert.Same(first, found);

        // A second codec whose name differs only in case and spacing replaces the first instead of
        // sitting beside it.
        var replacement = new NamedCodec("GZIP");
        ContentCodecs.Register(replacement);
        Assert.True(ContentCodecs.TryGet(" gzip", out found));
        Assert.Same(replacement, found);

        // A name of only whitespace trims to nothing, so registering it throws and looking it up
        // fails.
        Assert.Throws<ArgumentException>(() => ContentCodecs.Register(new NamedCodec(" ")));
        Assert.False(ContentCodecs.TryGet(" ", out _));

        // Unregister trims and folds case like TryGet and returns true only when it removed
        // something, so the repeat call gives false.
        Assert.True(ContentCodecs.Unregister("Gzip "));
        Assert.False(ContentCodecs.IsRegistered("gzip"));
        Assert.False(ContentCodecs.Unregister("gzip"));
    }

    [Fact]
    public void Config_provider_publishes_rising_generations_to_current_subscribers()
    {
        var provider = new InMemoryProxyConfigProvider();
        // A new provider starts at generation 0, and the Update before Subscribe raises it to 1
        // without the later subscriber hearing of it.
        Assert.Equal(0, provider.Current.Generation);
        provider.Update(Array.Empty<RouteConfig>(), Array.Empty<ClusterConfig>());

        var seen = new List<ProxyConfigSnapshot>();
        IDisposable subscription = provider.Subscribe(seen.Add);
        var routes = new[] { new RouteConfig { RouteId = "r1", ClusterId = "c1" } };
        provider.Update(routes, new[] { new ClusterConfig { Id = "c1" } });

        // Only the update made after Subscribe reaches the list, as generation 2; it carries the
        // caller's route array by reference, and that same snapshot becomes Current.
        ProxyConfigSnapshot snapshot = Assert.Single(seen);
        Assert.Equal(2, snapshot.Generation);
        Assert.Same(routes, snapshot.Routes);
        Assert.Same(snapshot, provider.Current);

        // After the subscription is disposed, updates still raise the generation to 3 but no
        // longer reach the list.
        subscription.Dispose();
        provider.Update(routes, Array.Empty<ClusterConfig>());
        Assert.Single(seen);
        Assert.Equal(3, provider.Current.Generation);
    }

    [Theory]
    [InlineData("10.0.0.5", "10.0.0.5", true)]
    [InlineData("10.0.0.5", "10.0.0.6", false)]
    [InlineData("10.1.16.0/20", "10.1.31.255", true)]
    [InlineData("10.1.16.0/20", "10.1.32.0", false)]
    [InlineData("::ffff:10.1.16.0/20", "10.1.17.1", true)]
    [InlineData("10.1.16.0/20", "::ffff:10.1.17.1", true)]
    [InlineData("10.0.0.0/8", "::1", false)]
    [InlineData("fd00::/8", "fdff::1", true)]
    public void Cidr_prefix_matches_on_its_prefix_bits(string prefix, string address, bool expected)
    {
        Assert.True(CidrPrefix.TryParse(prefix, out CidrPrefix parsed));
        Assert.Equal(expected, parsed.Contains(IPAddress.Parse(address)));
    }

    /// <summary>
    /// A prefix length above 32 or below 0, a host name or blank text is refused, and the out value
    /// is left null.
    /// </summary>
    [Theory]
    [InlineData("10.0.0.0/33")]
    [InlineData("10.0.0.0/-1")]
    [InlineData("host.example/8")]
    [InlineData(" ")]
    public void Cidr_prefix_rejects_bad_text(string text)
    {
        Assert.False(CidrPrefix.TryParse(text, out CidrPrefix parsed));
        Assert.Null(parsed);
    }

    /// <summary>
    /// Valid for one day; used only as distinct certificate content with its own thumbprint.
    /// </summary>
    private static X509Certificate2 Certificate(string name)
    {
        using var key = ECDsa.Create();
        return new CertificateRequest("CN=" + name, key, HashAlgorithmName.SHA256)
            .CreateSelfSigned(DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddDays(1));
    }

    [Fact]
    public void Ca_files_load_a_pem_bundle_or_one_der_certificate()
    {
        X509Certificate2 first = Certificate("first"), second = Certificate("second");
        string bundle = Path.GetTempFileName();
        File.WriteAllText(bundle, first.ExportCertificatePem() + "\n" + second.ExportCertificatePem());

        // A PEM bundle yields every certificate in file order, while Parse also accepts the raw
        // DER bytes of one certificate.
        X509Certificate2Collection loaded = ClientCertificateAuthorityFiles.Load(bundle);
        Assert.Equal(new[] { first.Thumbprint, second.Thumbprint }, loaded.Select(c => c.Thumbprint));

        X509Certificate2 der = Assert.Single(ClientCertificateAuthorityFiles.Parse(first.RawData));
        Assert.Equal(first.Thumbprint, der.Thumbprint);
        File.Delete(bundle);
    }

    [Fact]
    public void Connection_key_follows_the_transport_settings_and_ca_content()
    {
        // A default config gives an empty key. Otherwise the values are joined with '|': the
        // protocols, a False flag, the connection limit, the timeout in milliseconds (5 seconds
        // gives 5000) and a CA part, which is empty here.
        Assert.Equal("", new ClusterHttpClientConfig().ConnectionKey);
        Assert.Equal("Tls12|False|10|5000|", new ClusterHttpClientConfig
        {
            SslProtocols = "Tls12", MaxConnectionsPerServer = 10, ConnectTimeout = TimeSpan.FromSeconds(5)
        }.ConnectionKey);

        string ca = Path.GetTempFileName();
        File.WriteAllText(ca, Certificate("ca").ExportCertificatePem());
        // With only a CA path, the leading fields are empty and the key ends in a tls: part that
        // follows the file's content. The same file gives the same key and new content a new one.
        // A deleted file still gives a tls: key, different from the last readable one.
        string withCa = new ClusterHttpClientConfig { CaBundlePath = ca }.ConnectionKey;
        Assert.StartsWith("|False||||tls:", withCa);
        Assert.Equal(withCa, new ClusterHttpClientConfig { CaBundlePath = ca }.ConnectionKey);

        File.WriteAllText(ca, Certificate("other").ExportCertificatePem());
        string withOtherCa = new ClusterHttpClientConfig { CaBundlePath = ca }.ConnectionKey;
        Assert.NotEqual(withCa, withOtherCa);

        File.Delete(ca);
        string unreadable = new ClusterHttpClientConfig { CaBundlePath = ca }.ConnectionKey;
        Assert.NotEqual(withOtherCa, unreadable);
        Assert.StartsWith("|False||||tls:", unreadable);
    }
}
