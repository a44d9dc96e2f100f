// Stand-in for the upstream proxy server, which this machine lacks: a small TLS proxy on 127.0.0.1
// that checks the bearer token the client attaches, then tunnels CONNECT requests and forwards
// absolute-form requests to their target.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace UpstreamProxy;

public sealed class UpstreamProxyStandIn : IDisposable
{
    private const string Authorization = "Aka-ETP-Proxy-Authorization:";
    private readonly string _token;
    private readonly X509Certificate2 _certificate;
    private readonly TcpListener _listener;

    /// <summary>
    /// Makes a certificate for <c>localhost</c> and writes it as PEM to <paramref name="certificatePemPath"/>.
    /// </summary>
    public UpstreamProxyStandIn(string token, string certificatePemPath, int port = 0)
    {
        _token = token;
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName("localhost");
        request.CertificateExtensions.Add(names.Build());
        _certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
        File.WriteAllText(certificatePemPath, _certificate.ExportCertificatePem());
        _listener = new TcpListener(IPAddress.Loopback, port);
    }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    /// <summary>Every request head received, with the token value left out.</summary>
    public ConcurrentQueue<string> Heads { get; } = new();

    public X509Certificate2 Certificate => _certificate;

    public void Start()
    {
        _listener.Start();
        _ = AcceptAsync();
    }

    public void Dispose() => _listener.Stop();

    private async Task AcceptAsync()
    {
        while (true)
        {
            TcpClient client;
            try
            {
                client = await _listener.AcceptTcpClientAsync();
            }
            catch (Exception)
            {
                return;
            }

            _ = ServeAsync(client);
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        try
        {
            using (client)
            using (var tls = new SslStream(client.GetStream()))
            {
                await tls.AuthenticateAsServerAsync(_certificate);
                string head = await ReadHeadAsync(tls);
                string shown = head.Replace(_token, "***");
                Heads.Enqueue(shown);
                Console.WriteLine(shown);

                string[] lines = head.Split("\r\n");
                string[] requestLine = lines[0].Split(' ');
                if (!lines.Any(l => l.StartsWith(Authorization, StringComparison.OrdinalIgnoreCase)
                                    && l.Substring(Authorization.Length).Trim() == "Bearer " + _token))
                {
                    await WriteAsync(tls, "HTTP/1.1 407 Proxy Authentication Required\r\nContent-Length: 0\r\n\r\n");
                    return;
                }

                bool connect = requestLine[0] == "CONNECT";
                var target = new Uri(connect ? "tcp://" + requestLine[1] : requestLine[1]);
                using var upstream = new TcpClient();
                await upstream.ConnectAsync(target.Host, target.Port);
                NetworkStream targetStream = upstream.GetStream();
                if (connect)
                {
                    await WriteAsync(tls, "HTTP/1.1 200 Connection Established\r\n\r\n");
                }
                else
                {
                    // The request goes on in origin form, without the proxy's authorization.
                    IEnumerable<string> headers = lines.Skip(1).Where(l => !l.StartsWith(Authorization, StringComparison.OrdinalIgnoreCase));
                    await WriteAsync(targetStream, $"{requestLine[0]} {target.PathAndQuery} {requestLine[2]}\r\n" + string.Join("\r\n", headers));
                }

                await Task.WhenAny(tls.CopyToAsync(targetStream), targetStream.CopyToAsync(tls));
            }
        }
        catch (Exception e)
        {
            Console.WriteLine("connection failed: " + e.Message);
        }
    }

    /// <summary>Reads up to and including the blank line, one byte at a time, so nothing past it is taken.</summary>
    private static async Task<string> ReadHeadAsync(Stream stream)
    {
        var head = new StringBuilder();
        var one = new byte[1];
        while (!head.ToString().EndsWith("\r\n\r\n", StringComparison.Ordinal))
        {
            if (await stream.ReadAsync(one) == 0)
            {
                throw new IOException("connection closed inside the request head");
            }

            head.Append((char)one[0]);
        }

        return head.ToString();
    }

    private static Task WriteAsync(Stream stream, string text) => stream.WriteAsync(Encoding.ASCII.GetBytes(text)).AsTask();

    public static void Main(string[] args)
    {
        if (args.Length < 3)
        {
            Console.Error.WriteLine("usage: UpstreamProxy <token> <certificate.pem> <port>");
            Environment.Exit(2);
        }

        using var proxy = new UpstreamProxyStandIn(args[0], args[1], int.Parse(args[2]));
        proxy.Start();
        Console.WriteLine($"upstream proxy stand-in on 127.0.0.1:{proxy.Port}, certificate in {args[1]}");
        Thread.Sleep(Timeout.Infinite);
    }
}
