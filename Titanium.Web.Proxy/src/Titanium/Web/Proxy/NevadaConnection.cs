/*
 * Builds a TLS connection to an upstream proxy over an already connected socket and prepares the
 * client request to travel through it. createNevadaConnection performs the TLS handshake, with
 * custom certificate callbacks only in testing mode, then calls addRequestExtraHeaders to add
 * token, policy, client and origin-process headers to the session's own request. For a non-CONNECT
 * request it rewrites User-Agent and adds X-Forwarded-For on that request and returns the stream
 * for the caller to send it. Otherwise it writes its own CONNECT request, checks the status and
 * skips the remaining response headers before returning. Any failure closes the socket and
 * rethrows.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ConfigLib;
using System.Runtime.InteropServices;

using Titanium.Web.Proxy.EventArguments;
using Titanium.Web.Proxy.Extensions;
using Titanium.Web.Proxy.Helpers;
using Titanium.Web.Proxy.Http;
using Titanium.Web.Proxy.Models;
using LoggerLib;
using System.Security;
using EtpUtils;

namespace Titanium.Web.Proxy
{
    internal class NevadaTcpConnectionFactory
    {
        // used for testing only
        private static TestingConfig testConfig = new TestingConfig("testing.json", "user.json");
        /// <summary>
        /// proxy_method == NEVADA 
        /// </summary>
        /// <param name="tcpServerSocket">Connected socket to the upstream proxy.</param>
        /// <param name="remoteHostName">PAC URL result host IP</param>
        /// <param name="remotePort">PAC URL result host port</param>
        /// <param name="httpVersion">Http version: 1.0 or 1.1</param>
        /// <param name="applicationProtocols">Application protocols used in the TLS handshake</param>
        /// <param name="proxyServer">Contains the config of https dll parameters</param>
        /// <param name="session">Contains needed request and response headers</param>
        /// <param name="externalProxy">Internal Proxy that came from PAC</param>
        /// <param name="cancellationToken">Cancellation Token</param>
        /// <returns>The Http Stream Pointer of the created connection</returns>
        public static async Task<HttpServerStream> createNevadaConnection(Socket tcpServerSocket, string remoteHostName,
            int remotePort, Version httpVersion, List<SslApplicationProtocol> applicationProtocols, ProxyServer proxyServer, SessionEventArgsBase session,
            IExternalProxy externalProxy, CancellationToken cancellationToken)
        {
            // session may be null, so its id is read through ?. and logs as empty; RemoteEndPoint
            // is dereferenced directly, so the socket must already be connected.
            await proxyServer.proxyLogger(Logger.LogLevel.INFO, String.Format("createNevadaConnection [h:{0}] Creating Nevada tunnel to {1}", session?.getClientConnectionInternalRequestId().ToString(), tcpServerSocket.RemoteEndPoint.ToString()), "createNevadaConnection");

            HttpServerStream stream = null;
            try
            {
                SslStream sslStream = null;
                // In testing mode the callbacks route certificate validation and client
                // certificate selection through the proxy server together with this session;
                // otherwise the platform's default validation applies. In both cases NetworkStream
                // owns the socket, so disposing the stream closes it.
                if (testConfig.IsTestingOnly())
                {
                    string requestId = "";
                    if (session != null && session.HttpClient.Request.Headers.HeaderExists("Aka-ETP-Client-Request-id"))
                    {
                        // Only the first value is used if the header repeats.
                        requestId = session.HttpClient.Request.Headers.GetHeaders("Aka-ETP-Client-Request-id").ElementAt(0).Value;
                    }
                    await proxyServer.InvokeGeneralEvent(Logger.LogLevel.INFO, String.Format("Request Id: {0} Creating testing SSL stream to: {1}", requestId, remoteHostName), "createNevadaConnection");
                    //validations against server certificate
                    sslStream = new SslStream(new NetworkStream(tcpServerSocket, true), false,
                        (sender, certificate, chain, sslPolicyErrors) => proxyServer.ValidateServerCertificate(sender, session, certificate, chain, sslPolicyErrors),
                        (sender, targetHost, localCertificates, remoteCertificate, acceptableIssuers) => proxyServer.SelectClientCertificate(sender, session, targetHost, localCertificates, remoteCertificate, acceptableIssuers)
                    );
                }
                else
                {
                    //default certificate validation
                    sslStream = new SslStream(new NetworkStream(tcpServerSocket, true), false);
                }

                // TargetHost is the upstream proxy's host name, not remoteHostName, because the
                // TLS session is with the proxy; it is null when externalProxy is null.
                // ClientCertificates is null, so only the testing-mode selection callback can
                // supply a client certificate.
                var sslClientAuthenticationOptions = new SslClientAuthenticationOptions
                {
                    ApplicationProtocols = applicationProtocols,
                    TargetHost = externalProxy?.HostName,
                    ClientCertificates = null,
                    EnabledSslProtocols = proxyServer.SupportedSslProtocols,
                    CertificateRevocationCheckMode = proxyServer.CheckCertificateRevocation
                };

                // Throws on handshake failure or cancellation, which sends control to the catch
                // that closes the socket.
                await sslStream.AuthenticateAsClientAsync(sslClientAuthenticationOptions, cancellationToken);

                if (session != null)
                {
                    session.TimeLine["HTTPS Established"] = DateTime.Now;
                }

                // Wraps the TLS stream with the proxy's shared buffer pool; every later write and
                // read for this connection goes through it.
                stream = new HttpServerStream(sslStream,
                    proxyServer.BufferPool, cancellationToken, true);

                string orig_user_agent = "";
                // Example with ProxyVersion V: an original "Mozilla/5.0" becomes "Mozilla/5.0
                // EtpClient:V"; an original that already contains "EtpClient:" is kept as it is,
                // so the marker is never appended twice; with no session or no User-Agent header
                // the value is "EtpClient:V" alone and orig_user_agent stays empty.
                string etp_user_agent = "EtpClient:" + proxyServer.ProxyVersion;
                if (session != null && session.HttpClient.Request.Headers.HeaderExists("User-Agent"))
                {
                    orig_user_agent = session.HttpClient.Request.Headers.GetHeaders("User-Agent").ElementAt(0).Value;
                    if (!orig_user_agent.Contains("EtpClient:"))
                    {
                        etp_user_agent = String.Format("{0} {1}", orig_user_agent, etp_user_agent);
                    }
                    else
                    {
                        etp_user_agent = orig_user_agent;
                    }
                }

                // X-Forwarded-For gets this machine's address on the socket that reaches the
                // upstream proxy; the cast requires an IP socket.
                IPAddress localaddr = ((IPEndPoint)tcpServerSocket.LocalEndPoint).Address;
                string xff_ip = localaddr.ToString();
                await proxyServer.InvokeGeneralEvent(Logger.LogLevel.WARN, String.Format("createNevadaConnection [h:{0}] XFF: {1} User-Agent: {2} ", session?.getClientConnectionInternalRequestId(), proxyServer.GetIpAddressForLog(xff_ip), etp_user_agent), "createNevadaConnection");

                if (session != null)
                {
                    // Stored on the session before the headers change; user_agent keeps the
                    // unmodified client value, which is empty when the client sent none.
                    session.xff_ip = xff_ip;
                    session.user_agent = orig_user_agent;
                    // This adds the auth, policy and identity headers to the client request
                    // itself, all of them before the request goes out.
                    await addRequestExtraHeaders(proxyServer, session);

                    // Only CONNECT goes on to the tunnel set-up below; any other method returns
                    // the stream now, and the caller sends the already modified request over it.
                    if (session.HttpClient.Request.Method != "CONNECT")
                    {
                        // == normal Encrypted request ==
                        HeaderCollection orig_headers = session.HttpClient.Request.Headers;
                        // Removing before adding leaves a single User-Agent carrying the combined
                        // value.
                        orig_headers.RemoveHeader("User-Agent");
                        orig_headers.AddHeader("User-Agent", etp_user_agent);
                        orig_headers.AddHeader("X-Forwarded-For", xff_ip);
                        // Header text is logged through RedactHeaderText so the bearer token just
                        // added is not written to the log.
                        await proxyServer.InvokeGeneralEvent(Logger.LogLevel.INFO, string.Format("createNevadaConnection [h:{0}] Processing http request to {1}:{2}\n{3}", session.getClientConnectionInternalRequestId(), proxyServer.GetHostNameForLog(remoteHostName), remotePort, RedactHeaderText(session.HttpClient.Request.HeaderText)), "createNevadaConnection");

                        return stream;

                    }
                }

                // for https requests
                var httpsConnectBytes = string.Format("{0}:{1}", remoteHostName, remotePort).GetByteString();
                // ==> HTTPS 

                var connectRequest = new ConnectRequest(httpsConnectBytes)
                {
                    IsHttps = true,
                    RequestUriString8 = httpsConnectBytes,
                    HttpVersion = httpVersion
                };

                // With a session, the CONNECT carries all of the client request's headers,
                // including the extra ones added above; without one it carries only the headers
                // set below.
                if (session != null)
                {
                    connectRequest.Headers.AddHeaders(session.HttpClient.Request.Headers);
                }
                // User-Agent and X-Forwarded-For are replaced rather than appended, so the copied
                // client values are not sent alongside the new ones.
                connectRequest.Headers.RemoveHeader("User-Agent");
                connectRequest.Headers.AddHeader("User-Agent", etp_user_agent);

                connectRequest.Headers.RemoveHeader("X-Forwarded-For");
                connectRequest.Headers.AddHeader("X-Forwarded-For", xff_ip);

                // Non-transparent sessions get Host rewritten to the same "host:port" text as the
                // request target; transparent sessions keep the copied Host, and without a session
                // no Host is set here.
                if (session != null && !session.IsTransparent)
                {
                    connectRequest.Headers.RemoveHeader("Host");
                    connectRequest.Headers.AddHeader("Host", httpsConnectBytes.GetString());
                }

                await proxyServer.InvokeGeneralEvent(Logger.LogLevel.INFO,string.Format("createNevadaConnection [h:{0}] Processing https request to {1}:{2}\n{3}", session?.getClientConnectionInternalRequestId(), proxyServer.GetHostNameForLog(remoteHostName), remotePort, RedactHeaderText(connectRequest.HeaderText)), "createNevadaConnection");
                await stream.WriteRequestAsync(connectRequest, cancellationToken);

                // Only the status line is read here; the remaining header lines are consumed after
                // the check.
                var httpStatus = await stream.ReadResponseStatus(cancellationToken);

                await proxyServer.InvokeGeneralEvent(Logger.LogLevel.WARN, string.Format("createNevadaConnection [h:{0}] CONNECT response: {1}", session?.getClientConnectionInternalRequestId(), httpStatus.ToString()), "createNevadaConnection");
               
                // It throws only when all three tests fail. Example: 407 with "Proxy
                // Authentication Required" throws, while any status whose description is "OK" or
                // "Connection Established" is accepted.
                if (httpStatus.StatusCode != 200 &&
                    !httpStatus.Description.EqualsIgnoreCase("OK") &&
                    !httpStatus.Description.EqualsIgnoreCase("Connection Established"))
                {
                    // The authorization header is dropped before the request is logged and
                    // embedded in the exception text, so the token appears in neither.
                    connectRequest.Headers.RemoveHeader("Aka-ETP-Proxy-Authorization");
                    await proxyServer.InvokeGeneralEvent(Logger.LogLevel.WARN, string.Format("createNevadaConnection [h:{0} Failed to create a secure tunnel - response: {1} request: {2}", session?.getClientConnectionInternalRequestId(), httpStatus.ToString(), connectRequest), "createNevadaConnection");

                    throw new Exception("Upstream proxy HTTPS failed to create a secure tunnel to " + proxyServer.GetHostNameForLog(remoteHostName) + " request: " + connectRequest?.ToString());

                }

                // Reads up to the empty line that ends the CONNECT response, so the next read on
                // the stream starts at tunnelled data.
                await stream.ReadAndIgnoreAllLinesAsync(cancellationToken); // ignore more headers untill the 'end'/empty line.
            }
            catch (Exception ex)
            {
                // Closing the socket here also covers failures before any stream existed; the
                // exception is rethrown as is, so the caller never receives a half-built stream.
                await proxyServer.InvokeGeneralEvent(Logger.LogLevel.ERROR, string.Format("createNevadaConnection [h:{0}] Exception when creating secure tunnel: {1}", session?.getClientConnectionInternalRequestId(), ex.Message), "createNevadaConnection");

                stream = null;
                tcpServerSocket?.Close();
                throw;
            }

            return stream;
        }

        /// <summary>
        /// Drops each line whose name starts with the authorization header name, ignoring case and
        /// leading spaces, then rejoins the rest with \n. Trailing whitespace, including the final
        /// blank line, is trimmed first; carriage returns stay on the kept lines because only \n is
        /// split.
        /// </summary>
        private static string RedactHeaderText(string headerText)
        {
            var lines = headerText.TrimEnd().Split('\n');
            return string.Join("\n", lines.Where(line => !line.TrimStart().StartsWith("Aka-ETP-Proxy-Authorization", StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>
        /// Returns the file's SHA-256 as 64 lowercase hex characters, two per byte through "x2"
        /// (byte 0x0A gives "0a"). If opening or reading throws a SystemException, such as a
        /// missing file or denied access, the result is an empty string, which callers treat as
        /// failure.
        /// </summary>
        public static string getFileHash256(string filePath)
        {
            string result;
            using var sha256 = System.Security.Cryptography.SHA256.Create();

            try
            {
                using FileStream fileStream = File.OpenRead(filePath);
                fileStream.Position = 0;
                var hashValue = sha256.ComputeHash(fileStream);
                fileStream.Close();

                StringBuilder builder = new StringBuilder();
                for (int i = 0; i < hashValue.Length; i++)
                {
                    builder.Append(hashValue[i].ToString("x2"));
                }

                result = builder.ToString();
            }
            catch (System.SystemException)
            {
                result = String.Empty;
            }

            return result;
        }

        /// <summary>
        /// Decrypts through the native wrapper, which hands the stored token back unchanged when
        /// its library was not initialized; the log line records only that the step ran, never the
        /// value.
        /// </summary>
        private static string ReadSecuredToken(string token)
        {
            string unencrypted_token = EtpUtilsWrapper.DecryptTokenWrapper(token);
            Logger.LOG("EtpUtilsWrapper: decrypted token");

            return unencrypted_token;
        }

        /// <summary>
        /// Adds headers directly to the session's client request, which is why
        /// createNevadaConnection calls it before sending that request or copying its headers into
        /// a CONNECT. The request id header is added only when the proxy server holds data for this
        /// connection's internal id.
        /// </summary>
        public static async Task addRequestExtraHeaders(ProxyServer proxyServer, SessionEventArgsBase args)
        {
            RequestMap.RequestData requestData;
            if (proxyServer.GetData(args.getClientConnectionInternalRequestId(), out requestData))
            {
                args.HttpClient.Request.Headers.AddHeader("Aka-ETP-Client-Request-id", requestData.m_requestId);
            }

            // The bearer token is decrypted again on each call from the proxy server's stored
            // value and is always added; the policy header is added only when a policy is set.
            string proxy_authorization_token = ReadSecuredToken(proxyServer.Token);
           
            args.HttpClient.Request.Headers.AddHeader("Aka-ETP-Proxy-Authorization", "Bearer " + proxy_authorization_token);
            
            string proxy_policy = proxyServer.ProxyPolicy;
            if (!string.IsNullOrEmpty(proxy_policy))
            {
                args.HttpClient.Request.Headers.AddHeader("Aka-ETP-Nevada-Policy", proxy_policy);
            }
            // OS is "Windows" on Windows and "Mac" on every other platform; capture is "driver"
            // for transparent sessions and "proxy" otherwise. Example: a non-transparent Windows
            // session gives "OS=Windows,OS-Version=<OS version
            // string>,Source=browser,Client-Version=<ProxyVersion>,capture=proxy".
            string client_user_agent = string.Format("OS={0},OS-Version={1},Source=browser,Client-Version={2},capture={3}", RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "Windows" : "Mac", Environment.OSVersion.VersionString, proxyServer.ProxyVersion, args.IsTransparent ? "driver" : "proxy");
            args.HttpClient.Request.Headers.AddHeader("Lorvetec-User-Agent", client_user_agent);

            //hostname
            args.HttpClient.Request.Headers.AddHeader("Lorvetec-ETP-Client-Machine-Name", System.Environment.MachineName);

            //process info
            if (args.IsTransparent && args.HttpClient.Request.RedirectContext != null)
            {
                // Origin headers are added only for transparent sessions that carry a redirect
                // context; the origin IP is the host of that context's remote end point.
                args.HttpClient.Request.Headers.AddHeader("Lorvetec-ETP-Origin-IP", args.HttpClient.Request.RedirectContext.RemoteEndPoint.Host);
                Int64 processId = args.HttpClient.Request.RedirectContext.ProcessId;
                var processPath = args.HttpClient.Request.RedirectContext.ProcessPath;
                // A non-zero process id replaces the context's path with one looked up from the
                // live process; if that lookup throws, the error is logged and the context's path
                // is kept.
                if (processId!=0)
                {
                    try
                    {
                        processPath = ProcessHelper.GetProcessPath((int) processId);
                    }
                    catch (Exception e)
                    {
                        await proxyServer.proxyLogger(Logger.LogLevel.ERROR, String.Format("addRequestExtraHeaders [h:{0}] Cannot find origin process by ID: {1} - {2}", args.getClientConnectionInternalRequestId(), processId, e.Message), "addRequestExtraHeaders");
                    }
                }
                // With a path, the file-name header is always added and the file is hashed; an
                // empty hash, from a file that could not be read, is only logged and the SHA
                // header is left out.
                if (!String.IsNullOrEmpty(processPath))
                {
                    await proxyServer.proxyLogger(Logger.LogLevel.WARN, String.Format("addRequestExtraHeaders [h:{0}] origin pid: {1}, process path: {2}", args.getClientConnectionInternalRequestId(), processId, processPath), "addRequestExtraHeaders");
                    args.HttpClient.Request.Headers.AddHeader("Lorvetec-ETP-Client-File-Name", processPath);
                    var hashValue = getFileHash256(processPath);
                    if (!string.IsNullOrEmpty(hashValue))
                    {
                        args.HttpClient.Request.Headers.AddHeader("Lorvetec-ETP-Client-File-SHA", hashValue);
                    }
                    else
                    {
                        await proxyServer.proxyLogger(Logger.LogLevel.ERROR, String.Format("addRequestExtraHeaders [h:{0}] getFileHash256 failed", args.getClientConnectionInternalRequestId()), "addRequestExtraHeaders");
                    }
                }
                else
                {
                    await proxyServer.proxyLogger(Logger.LogLevel.WARN, String.Format("addRequestExtraHeaders [h:{0}] origin pid: {1}, process path is empty", args.getClientConnectionInternalRequestId(), processId), "addRequestExtraHeaders");
                }
            }
        }
    }

    /// <summary>
    /// Exception that carries the session it concerns, so a handler can tell which client request
    /// failed; only code in this assembly can construct it.
    /// </summary>
    public class NevadaProxyException  : Exception
    {
        internal NevadaProxyException(string message, Exception innerException, SessionEventArgsBase session)
              : base (message, innerException)
        {
            Session = session;
        }

        public SessionEventArgsBase Session { get; }
    }
}
