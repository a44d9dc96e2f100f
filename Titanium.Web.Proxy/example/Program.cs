/*
 * Runs the proxy on the loopback address until Enter or Ctrl+C. It initializes EtpUtilsWrapper and
 * passes the token through EncryptTokenWrapper. It points the server at the upstream host and port
 * from the arguments and prints each general event and each failed connection. Then it starts
 * listening and blocks until a stop signal before calling Stop.
 */
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using EtpUtils;
using LoggerLib;
using Titanium.Web.Proxy;
using Titanium.Web.Proxy.Models;

namespace ProxyExample
{
    /// <summary>
    /// Starts the proxy as the client program does:
    ///   ProxyExample &lt;upstream-host&gt; &lt;upstream-port&gt; &lt;token&gt; [policy] [local-port]
    /// </summary>
    public class Program
    {
        public static void Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.Error.WriteLine("usage: ProxyExample <upstream-host> <upstream-port> <token> [policy] [local-port]");
                Environment.Exit(2);
            }

            bool initialized = EtpUtilsWrapper.Init();
            // A failed Init is only logged; the server is still built and started.
            Logger.LOG(initialized ? "EtpUtilsWrapper.Init succeeded" : "EtpUtilsWrapper.Init failed: tokens pass through", Logger.LogLevel.INFO);

            var proxyServer = new ProxyServer
            {
                Token = EtpUtilsWrapper.EncryptTokenWrapper(args[2]),
                ProxyPolicy = args.Length > 3 ? args[3] : "default",
                UpstreamProxy = new ExternalProxy { HostName = args[0], Port = int.Parse(args[1]) }
            };
            proxyServer.GeneralEvent += (sender, e) =>
            {
                Console.WriteLine(String.Format("[{0}] {1}: {2}", e.logLevel, e.callingMethod, e.str));
                return Task.CompletedTask;
            };
            proxyServer.ExceptionFunc = e => Console.WriteLine("failed: " + e.Message + " - " + e.InnerException?.Message);

            // The policy defaults to "default" and the port to 8080; a non-numeric port argument
            // makes int.Parse throw before anything listens.
            proxyServer.Start(IPAddress.Loopback, args.Length > 4 ? int.Parse(args[4]) : 8080);
            Console.WriteLine(String.Format("proxy listening on 127.0.0.1:{0}; Enter or Ctrl+C stops it", proxyServer.ListeningPort));

            var stopped = new ManualResetEventSlim();
            Console.CancelKeyPress += (sender, e) =>
            {
                // Cancelling the event keeps the process alive, so Stop runs after the wait.
                e.Cancel = true;
                stopped.Set();
            };
            Task.Run(() =>
            {
                // A closed standard input (a run in the background) is not Enter.
                if (Console.ReadLine() != null)
                {
                    stopped.Set();
                }
            });
            // Either signal releases this wait; both may fire, and a second Set changes nothing.
            stopped.Wait();
            proxyServer.Stop();
        }
    }
}
