/*
 * Runs an accept loop on a TcpListener and serves each proxy client in its own task. A client's
 * request line and headers are parsed through HttpServerStream, and a socket is opened to the
 * upstream proxy, which NevadaTcpConnectionFactory turns into the upstream stream. A CONNECT then
 * gets 200 while any other request has its head sent on, and bytes are relayed both ways. Each
 * live connection holds a RequestMap entry under its id. Start must run before Stop.
 */
using System;
using System.Buffers;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Titanium.Web.Proxy.EventArguments;
using Titanium.Web.Proxy.Extensions;
using Titanium.Web.Proxy.Helpers;
using Titanium.Web.Proxy.Http;
using Titanium.Web.Proxy.Models;
using LoggerLib;

namespace Titanium.Web.Proxy
{
    /// <summary>
    /// Listens for proxy clients and forwards each one through the upstream proxy.
    /// </summary>
    public class ProxyServer
    {
        /// <summary>
        /// Keyed by connection id: an entry is added when HandleClient starts and removed in its
        /// finally, so it lasts as long as its connection is served.
        /// </summary>
        private readonly RequestMap requestMap = new RequestMap();
        private TcpListener listener;
        private CancellationTokenSource cancellation;
        /// <summary>
        /// Raised with Interlocked.Increment, so concurrent clients get distinct ids starting at 1.
        /// </summary>
        private int lastClientConnectionId;

        /// <summary>
        /// The stored token, as EtpUtilsWrapper.EncryptTokenWrapper gave it.
        /// </summary>
        public string Token { get; set; }

        public string ProxyPolicy { get; set; }

        public string ProxyVersion { get; set; } = typeof(ProxyServer).Assembly.GetName().Version.ToString();

        /// <summary>
        /// None lets the system choose.
        /// </summary>
        public SslProtocols SupportedSslProtocols { get; set; } = SslProtocols.None;

        public X509RevocationMode CheckCertificateRevocation { get; set; } = X509RevocationMode.NoCheck;

        public ArrayPool<byte> BufferPool { get; set; } = ArrayPool<byte>.Shared;

        /// <summary>
        /// The upstream proxy every client is forwarded through.
        /// </summary>
        public IExternalProxy UpstreamProxy { get; set; }

        /// <summary>
        /// Decides on the upstream certificate when set.
        /// </summary>
        public RemoteCertificateValidationCallback ServerCertificateValidationCallback { get; set; }

        /// <summary>
        /// Chooses the client certificate when set.
        /// </summary>
        public LocalCertificateSelectionCallback ClientCertificateSelectionCallback { get; set; }

        /// <summary>
        /// Gets each NevadaProxyException raised for a failed client connection.
        /// </summary>
        public Action<Exception> ExceptionFunc { get; set; }

        public event Func<object, GeneralEventArgs, Task> GeneralEvent;

        public int ListeningPort { get; private set; }

        /// <summary>
        /// Listens for proxy clients; port 0 picks a free port, which ListeningPort gives back.
        /// </summary>
        public void Start(IPAddress address, int port)
        {
            cancellation = new CancellationTokenSource();
            listener = new TcpListener(address, port);
            listener.Start();
            ListeningPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            // Not awaited: Start returns at once while the loop accepts in the background.
            _ = AcceptClients(listener, cancellation.Token);
        }

        public void Stop()
        {
            // Cancelling before stopping the listener lets the accept loop treat the exception
            // from the stopped listener as a normal end.
            cancellation.Cancel();
            listener.Stop();
        }

        private async Task AcceptClients(TcpListener tcpListener, CancellationToken cancellationToken)
        {
            // The loop ends only by an exception. One seen after cancellation is swallowed; any
            // other faults the discarded task and stops accepting.
            try
            {
                while (true)
                {
                    TcpClient client = await tcpListener.AcceptTcpClientAsync(cancellationToken);
                    _ = HandleClient(client, cancellationToken);
                }
            }
            catch (Exception) when (cancellationToken.IsCancellationRequested)
            {
            }
        }

        private async Task HandleClient(TcpClient client, CancellationToken cancellationToken)
        {
            int clientConnectionId = Interlocked.Increment(ref lastClientConnectionId);
            requestMap.Add(clientConnectionId);
            try
            {
                using (client)
                using (var clientStream = new HttpServerStream(client.GetStream(), BufferPool, cancellationToken, true))
                {
                    // A valid line has exactly three space-separated parts, such as "CONNECT
                    // example.com:443 HTTP/1.1"; end of stream or any other count closes the
                    // connection with no reply.
                    string[] requestLine = (await clientStream.ReadLineAsync(cancellationToken))?.Split(' ');
                    if (requestLine == null || requestLine.Length != 3)
                    {
                        return;
                    }

                    // The version part loses its first five characters, so "HTTP/1.1" gives
                    // version 1.1; text that then fails to parse throws into the outer catch.
                    var request = new Request
                    {
                        Method = requestLine[0],
                        RequestUriString8 = requestLine[1].GetByteString(),
                        HttpVersion = Version.Parse(requestLine[2].Substring("HTTP/".Length))
                    };
                    string line;
                    while (!string.IsNullOrEmpty(line = await clientStream.ReadLineAsync(cancellationToken)))
                    {
                        // The name is kept as is and the value is trimmed, so "Host:  a.b " adds
                        // Host with value "a.b"; a line without ':' makes Substring throw into the
                        // outer catch.
                        int colon = line.IndexOf(':');
                        request.Headers.AddHeader(line.Substring(0, colon), line.Substring(colon + 1).Trim());
                    }

                    var session = new SessionEventArgsBase(clientConnectionId, request, false);
                    // The target is the CONNECT authority, or the host of a plain request's absolute URI.
                    var target = new Uri(request.Method == "CONNECT" ? "tcp://" + requestLine[1] : requestLine[1]);

                    HttpServerStream serverStream;
                    try
                    {
                        // The socket goes to the upstream proxy, not to the target; the target's
                        // host and port travel in the factory call.
                        Socket socket = await ConnectUpstream(cancellationToken);
                        serverStream = await NevadaTcpConnectionFactory.createNevadaConnection(socket, target.Host, target.Port,
                            request.HttpVersion, null, this, session, UpstreamProxy, cancellationToken);
                    }
                    catch (Exception e)
                    {
                        // Any failure to reach the upstream gives the client a 502 that closes the
                        // connection. The error goes to ExceptionFunc wrapped with the session,
                        // not to GeneralEvent.
                        await clientStream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 502 Bad Gateway\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"), cancellationToken);
                        ExceptionFunc?.Invoke(new NevadaProxyException("Cannot reach " + GetHostNameForLog(target.Host) + " through the upstream proxy", e, session));
                        return;
                    }

                    // Leaving this block after WhenAny disposes serverStream, and the outer usings
                    // then dispose clientStream and the client, which ends the copy still running.
                    using (serverStream)
                    {
                        if (request.Method == "CONNECT")
                        {
                            // For CONNECT the proxy answers the client itself, and the relay then
                            // carries the tunnel's bytes unchanged.
                            await clientStream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection Established\r\n\r\n"), cancellationToken);
                        }
                        else
                        {
                            // The head is rebuilt from the parsed method, URI, version and
                            // headers. Body bytes already read into clientStream's buffer come out
                            // first in the relay, since its reads drain the buffer before the
                            // socket.
                            await serverStream.WriteRequestAsync(request, cancellationToken);
                        }

                        // Relay both ways until either side closes.
                        await Task.WhenAny(clientStream.CopyToAsync(serverStream, cancellationToken), serverStream.CopyToAsync(clientStream, cancellationToken));
                    }
                }
            }
            catch (Exception e)
            {
                // Errors are logged as warnings with the connection id and not rethrown, since
                // nothing awaits this task.
                await InvokeGeneralEvent(Logger.LogLevel.WARN, String.Format("HandleClient [h:{0}] {1}", clientConnectionId, e.Message), "HandleClient");
            }
            finally
            {
                // Runs on every exit, including the early returns above, so the map drops ended
                // connections.
                requestMap.Remove(clientConnectionId);
            }
        }

        private async Task<Socket> ConnectUpstream(CancellationToken cancellationToken)
        {
            // A socket of the address's own family, so its local address (sent as X-Forwarded-For) is
            // never an IPv4-mapped IPv6 one.
            Exception lastError = null;
            foreach (IPAddress address in await Dns.GetHostAddressesAsync(UpstreamProxy.HostName, cancellationToken))
            {
                var socket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                try
                {
                    await socket.ConnectAsync(address, UpstreamProxy.Port, cancellationToken);
                    return socket;
                }
                catch (SocketException e)
                {
                    // Only SocketException moves on to the next address, after the failed socket
                    // is disposed; other exceptions, such as cancellation, propagate at once.
                    socket.Dispose();
                    lastError = e;
                }
            }

            // With no resolved address, lastError is null and a HostNotFound SocketException is
            // thrown; otherwise the last connect error is rethrown.
            throw lastError ?? new SocketException((int)SocketError.HostNotFound);
        }

        public bool GetData(int clientConnectionId, out RequestMap.RequestData data)
        {
            return requestMap.Get(clientConnectionId, out data);
        }

        public string GetIpAddressForLog(string ipAddress)
        {
            return ipAddress;
        }

        public string GetHostNameForLog(string hostName)
        {
            return hostName;
        }

        /// <summary>
        /// Hands the text to every GeneralEvent handler in turn, or to Logger.LOG when there is none.
        /// </summary>
        public async Task InvokeGeneralEvent(Logger.LogLevel level, string text, string callingMethod,
            [CallerFilePath] string callingFilePath = "", [CallerLineNumber] int callingFileLineNumber = 0)
        {
            // Copied once, so an unsubscribe during the loop does not change which handlers are
            // called.
            Func<object, GeneralEventArgs, Task> handlers = GeneralEvent;
            if (handlers == null)
            {
                Logger.LOG(text, level);
                return;
            }

            var args = new GeneralEventArgs(level, text, callingMethod, callingFilePath, callingFileLineNumber);
            // Handlers run one after another in subscription order, each awaited with the same
            // args; an exception in one skips the rest.
            foreach (Func<object, GeneralEventArgs, Task> handler in handlers.GetInvocationList())
            {
                await handler(this, args);
            }
        }

        public Task proxyLogger(Logger.LogLevel level, string text, string callingMethod,
            [CallerFilePath] string callingFilePath = "", [CallerLineNumber] int callingFileLineNumber = 0)
        {
            // The caller's file and line, filled in where proxyLogger is called, are passed on
            // explicitly so this method's own location does not replace them.
            return InvokeGeneralEvent(level, text, callingMethod, callingFilePath, callingFileLineNumber);
        }

        public bool ValidateServerCertificate(object sender, SessionEventArgsBase session, X509Certificate certificate,
            X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            if (ServerCertificateValidationCallback != null)
            {
                return ServerCertificateValidationCallback(sender, certificate, chain, sslPolicyErrors);
            }

            // Without a callback, the upstream certificate is accepted only when there are no
            // policy errors.
            return sslPolicyErrors == SslPolicyErrors.None;
        }

        public X509Certificate SelectClientCertificate(object sender, SessionEventArgsBase session, string targetHost,
            X509CertificateCollection localCertificates, X509Certificate remoteCertificate, string[] acceptableIssuers)
        {
            if (ClientCertificateSelectionCallback != null)
            {
                return ClientCertificateSelectionCallback(sender, targetHost, localCertificates, remoteCertificate, acceptableIssuers);
            }

            // Without a callback, the first local certificate is offered, or null when there are
            // none.
            return localCertificates != null && localCertificates.Count > 0 ? localCertificates[0] : null;
        }
    }
}
