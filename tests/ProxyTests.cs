using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;
using ConfigLib;
using EtpUtils;
using Titanium.Web.Proxy;
using Titanium.Web.Proxy.EventArguments;
using Titanium.Web.Proxy.Http;
using Titanium.Web.Proxy.Models;
using UpstreamProxy;
using Xunit;

namespace Titanium.Tests;

/// <summary>EtpUtilsWrapper's initialised state is process-wide: its users run one at a time.</summary>
[CollectionDefinition("native state")]
public class NativeStateCollection { }

/// <summary>The upstream stand-in and a local HTTP server that answers "hello" and records each request head.</summary>
public sealed class ProxyFixture : IDisposable
{
    public const string Token = "test-token-7f3a";
    /// <summary>
    /// Port 0 lets the OS choose a free port, which TargetPort reads back once the listener has
    /// started.
    /// </summary>
    private readonly TcpListener _target = new(IPAddress.Loopback, 0);

    public ProxyFixture()
    {
        Upstream = new UpstreamProxyStandIn(Token, Path.Combine(Path.GetTempPath(), "upstream-test.pem"));
        Upstream.Start();
        _target.Start();
        _ = ServeTarget();
    }

    public UpstreamProxyStandIn Upstream { get; }
    public int TargetPort => ((IPEndPoint)_target.LocalEndpoint).Port;
    public ConcurrentQueue<string> TargetHeads { get; } = new();

    /// <summary>
    /// Serves one connection at a time. It reads the head byte by byte, records it, and answers
    /// with a five-byte body and Connection: close. The client is disposed after the write, so a
    /// reader going to the end finishes.
    /// </summary>
    private async Task ServeTarget()
    {
        while (true)
        {
            using TcpClient client = await _target.AcceptTcpClientAsync();
            NetworkStream stream = client.GetStream();
            var head = new StringBuilder();
            var one = new byte[1];
            // Stopping at the blank line leaves any further bytes unread, and a zero-byte read
            // ends the loop when the client closes early.
            while (!head.ToString().EndsWith("\r\n\r\n") && await stream.ReadAsync(one) == 1)
            {
                head.Append((char)one[0]);
            }

            TargetHeads.Enqueue(head.ToString());
            await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 5\r\nConnection: close\r\n\r\nhello"));
        }
    }

    public void Dispose()
    {
        Upstream.Dispose();
        _target.Stop();
    }
}

/// <summary>
/// Shares the native state collection with NativeTests because both rely on EtpUtilsWrapper's
/// process-wide initialisation.
/// </summary>
[Collection("native state")]
public class ProxyTests : IClassFixture<ProxyFixture>
{
    private readonly ProxyFixture _fixture;
    private readonly List<string> _events = new();
    private readonly List<Exception> _failures = new();

    public ProxyTests(ProxyFixture fixture)
    {
        _fixture = fixture;
        Assert.True(EtpUtilsWrapper.Init());
    }

    private ProxyServer StartProxy(string token, bool acceptUpstream = true)
    {
        var proxy = new ProxyServer
        {
            Token = EtpUtilsWrapper.EncryptTokenWrapper(token),
            ProxyPolicy = "test-policy",
            UpstreamProxy = new ExternalProxy { HostName = "localhost", Port = _fixture.Upstream.Port },
            ServerCertificateValidationCallback = (sender, certificate, chain, errors) =>
                acceptUpstream && certificate.GetCertHashString() == _fixture.Upstream.Certificate.GetCertHashString(),
            ExceptionFunc = _failures.Add
        };
        // The handler adds under a lock because events can come from more than one connection at
        // once.
        proxy.GeneralEvent += (sender, e) =>
        {
            lock (_events) _events.Add(e.str);
            return Task.CompletedTask;
        };
        proxy.Start(IPAddress.Loopback, 0);
        return proxy;
    }

    /// <summary>
    /// Sends the whole request in one write, then reads until the far side closes; WaitAsync throws
    /// a TimeoutException after 20 seconds.
    /// </summary>
    private static async Task<string> Exchange(int port, string request)
    {
        using var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, port);
        NetworkStream stream = client.GetStream();
        await stream.WriteAsync(Encoding.ASCII.GetBytes(request));
        using var reader = new StreamReader(stream);
        return await reader.ReadToEndAsync().WaitAsync(TimeSpan.FromSeconds(20));
    }

    [Fact]
    public async Task Connect_tunnels_through_the_upstream_with_identity_headers()
    {
        ProxyServer proxy = StartProxy(ProxyFixture.Token);
        // Token holds the encrypted form, so it must differ from the plain value.
        Assert.NotEqual(ProxyFixture.Token, proxy.Token);
        string target = "127.0.0.1:" + _fixture.TargetPort;

        // The tunnelled request follows the CONNECT head at once, so it is read along with it.
        string reply = await Exchange(proxy.ListeningPort,
            $"CONNECT {target} HTTP/1.1\r\nHost: {target}\r\nUser-Agent: probe/1\r\n\r\nGET /inside HTTP/1.1\r\nHost: {target}\r\n\r\n");
        proxy.Stop();

        // The client sees the proxy's 200 first and then the target's own reply through the
        // tunnel.
        Assert.StartsWith("HTTP/1.1 200 Connection Established\r\n\r\nHTTP/1.1 200 OK", reply);
        Assert.EndsWith("hello", reply);
        Assert.Contains(_fixture.TargetHeads, h => h.StartsWith("GET /inside HTTP/1.1"));
        string head = Assert.Single(_fixture.Upstream.Heads, h => h.StartsWith($"CONNECT {target} HTTP/1.1"));
        Assert.Contains("\r\nAka-ETP-Proxy-Authorization: Bearer ***\r\n", head);
        Assert.Matches("\r\nAka-ETP-Client-Request-id: [0-9a-f-]{36}\r\n", head);
        Assert.Contains("\r\nX-Forwarded-For: 127.0.0.1\r\n", head);
        Assert.Contains($"\r\nUser-Agent: probe/1 EtpClient:{proxy.ProxyVersion}\r\n", head);
        Assert.Contains("\r\nAka-ETP-Nevada-Policy: test-policy\r\n", head);
        Assert.Matches("\r\nLorvetec-User-Agent: OS=.*,capture=proxy\r\n", head);
        Assert.Contains($"\r\nHost: {target}\r\n", head);
        // Events record the request but contain neither the plain nor the encrypted token.
        Assert.Contains(_events, e => e.StartsWith("createNevadaConnection [h:1] Processing https request"));
        Assert.DoesNotContain(_events, e => e.Contains(ProxyFixture.Token) || e.Contains(proxy.Token));
        Assert.Empty(_failures);
    }

    [Fact]
    public async Task Plain_request_goes_out_over_tls_without_a_second_client_tag()
    {
        ProxyServer proxy = StartProxy(ProxyFixture.Token);
        string url = $"http://127.0.0.1:{_fixture.TargetPort}/plain?q=1";

        string reply = await Exchange(proxy.ListeningPort,
            $"GET {url} HTTP/1.1\r\nHost: 127.0.0.1\r\nUser-Agent: app/2 EtpClient:0.9\r\n\r\n");
        proxy.Stop();

        Assert.StartsWith("HTTP/1.1 200 OK", reply);
        Assert.EndsWith("hello", reply);
        Assert.Contains(_fixture.TargetHeads, h => h.StartsWith("GET /plain?q=1 HTTP/1.1"));
        string head = Assert.Single(_fixture.Upstream.Heads, h => h.StartsWith($"GET {url} HTTP/1.1"));
        Assert.Contains("\r\nUser-Agent: app/2 EtpClient:0.9\r\n", head);
        // Every EtpClient: occurrence but one must be followed by the proxy version and
        // ",capture". The one left over is the client's 0.9 tag, so no second tag was appended to
        // User-Agent.
        Assert.Single(head.Split("EtpClient:").Skip(1), part => !part.StartsWith(proxy.ProxyVersion + ",capture"));
        Assert.Contains("\r\nAka-ETP-Proxy-Authorization: Bearer ***\r\n", head);
        Assert.Contains("\r\nX-Forwarded-For: 127.0.0.1\r\n", head);
    }

    [Fact]
    public async Task Refused_tunnel_answers_502_and_reports_the_session()
    {
        // With the wrong token the upstream answers 407, and the proxy answers the client with
        // 502. It reports a NevadaProxyException holding the session, whose inner message shows
        // the sent head without the authorization header.
        ProxyServer proxy = StartProxy("wrong-token");
        string reply = await Exchange(proxy.ListeningPort, "CONNECT localhost:1 HTTP/1.1\r\n\r\n");

        Assert.StartsWith("HTTP/1.1 502 Bad Gateway", reply);
        NevadaProxyException failure = Assert.IsType<NevadaProxyException>(Assert.Single(_failures));
        Assert.Equal("CONNECT", failure.Session.HttpClient.Request.Method);
        Assert.Contains(_events, e => e.EndsWith("CONNECT response: HTTP/1.1 407 Proxy Authentication Required"));
        Assert.Contains("Aka-ETP-Nevada-Policy: test-policy", failure.InnerException.Message);
        Assert.DoesNotContain("Aka-ETP-Proxy-Authorization", failure.InnerException.Message);

        _failures.Clear();
        // A proxy that rejects the upstream certificate also answers 502, and the reported failure
        // wraps an AuthenticationException.
        ProxyServer refusing = StartProxy(ProxyFixture.Token, acceptUpstream: false);
        reply = await Exchange(refusing.ListeningPort, "CONNECT localhost:1 HTTP/1.1\r\n\r\n");
        proxy.Stop();
        refusing.Stop();

        Assert.StartsWith("HTTP/1.1 502 Bad Gateway", reply);
        Assert.IsType<AuthenticationException>(Assert.Single(_failures).InnerException);
    }

    [Fact]
    public async Task Tunnel_without_a_session_fails_on_the_upstream_answer()
    {
        ProxyServer proxy = StartProxy(ProxyFixture.Token);
        proxy.Stop();
        var socket = new Socket(SocketType.Stream, ProtocolType.Tcp);
        await socket.ConnectAsync(IPAddress.Loopback, _fixture.Upstream.Port);

        // No session, so no authorization header: the upstream refuses, and nothing trips over the null.
        Exception failure = await Assert.ThrowsAsync<Exception>(() => NevadaTcpConnectionFactory.createNevadaConnection(socket, "localhost", 1,
            HttpVersion.Version11, null, proxy, null, new ExternalProxy { HostName = "localhost" }, default));
        // The message names the tunnel failure and the target host.
        Assert.StartsWith("Upstream proxy HTTPS failed to create a secure tunnel to localhost", failure.Message);
    }

    [Fact]
    public async Task Transparent_session_names_and_hashes_its_origin_process()
    {
        // No upstream is used; only header building is exercised.
        var proxy = new ProxyServer { Token = EtpUtilsWrapper.EncryptTokenWrapper(ProxyFixture.Token) };
        // A handler that completes later: the headers must still be in place when the call returns.
        proxy.GeneralEvent += async (sender, e) => await Task.Delay(20);
        // Only the process id is given, so the file-name header must be this process's main module
        // path and the SHA header that file's hash.
        var request = new Request { Method = "CONNECT" };
        request.RedirectContext = new RedirectContext { RemoteEndPoint = new DnsEndPoint("origin.test", 443), ProcessId = Environment.ProcessId };
        var session = new SessionEventArgsBase(7, request, true);

        await NevadaTcpConnectionFactory.addRequestExtraHeaders(proxy, session);

        string path = Process.GetCurrentProcess().MainModule.FileName;
        Assert.Equal(path, request.Headers.GetHeaders("Lorvetec-ETP-Client-File-Name").Single().Value);
        Assert.Equal(NevadaTcpConnectionFactory.getFileHash256(path), request.Headers.GetHeaders("Lorvetec-ETP-Client-File-SHA").Single().Value);
        Assert.Equal("origin.test", request.Headers.GetHeaders("Lorvetec-ETP-Origin-IP").Single().Value);
        // Redirected sessions are tagged capture=driver, against capture=proxy in the tunnel test,
        // and the origin header takes the endpoint's host name.
        Assert.EndsWith("capture=driver", request.Headers.GetHeaders("Lorvetec-User-Agent").Single().Value);
        Assert.Equal("Bearer " + ProxyFixture.Token, request.Headers.GetHeaders("Aka-ETP-Proxy-Authorization").Single().Value);

        var unreadable = new Request { Method = "CONNECT" };
        // Given a path that does not exist, the name header repeats it and the SHA header is left
        // out.
        unreadable.RedirectContext = new RedirectContext { RemoteEndPoint = new DnsEndPoint("origin.test", 443), ProcessPath = "/no/such/app" };
        await NevadaTcpConnectionFactory.addRequestExtraHeaders(proxy, new SessionEventArgsBase(8, unreadable, true));
        Assert.Equal("/no/such/app", unreadable.Headers.GetHeaders("Lorvetec-ETP-Client-File-Name").Single().Value);
        Assert.False(unreadable.Headers.HeaderExists("Lorvetec-ETP-Client-File-SHA"));
    }

    [Fact]
    public void File_hash_is_lowercase_sha256_or_empty()
    {
        string file = Path.GetTempFileName();
        File.WriteAllText(file, "abc");
        // The SHA-256 of the three bytes "abc" in lowercase hex; after deletion the missing file
        // gives an empty string rather than an exception.
        Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", NevadaTcpConnectionFactory.getFileHash256(file));
        File.Delete(file);
        Assert.Equal("", NevadaTcpConnectionFactory.getFileHash256(file));
    }

    [Fact]
    public void Testing_config_reads_the_user_file_over_the_testing_file()
    {
        // Random file names that do not exist yet: with neither file present the answer is false.
        string testing = Guid.NewGuid() + ".json", user = Guid.NewGuid() + ".json";
        Assert.False(new TestingConfig(testing, user).IsTestingOnly());

        File.WriteAllText(testing, "{ \"testing\": true }");
        Assert.True(new TestingConfig(testing, user).IsTestingOnly());

        // The user file's false overrides the testing file's true.
        File.WriteAllText(user, "{ \"testing\": false }");
        Assert.False(new TestingConfig(testing, user).IsTestingOnly());
        File.Delete(testing);
        File.Delete(user);
    }
}
