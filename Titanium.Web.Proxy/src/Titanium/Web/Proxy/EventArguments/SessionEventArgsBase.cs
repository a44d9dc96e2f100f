using System;
using System.Collections.Generic;
using Titanium.Web.Proxy.Http;

namespace Titanium.Web.Proxy.EventArguments
{
    /// <summary>
    /// One client session: its request and what the proxy learned while serving it.
    /// </summary>
    public class SessionEventArgsBase
    {
        private readonly int clientConnectionId;

        public SessionEventArgsBase(int clientConnectionId, Request request, bool isTransparent)
        {
            this.clientConnectionId = clientConnectionId;
            HttpClient = new HttpWebClient(request);
            IsTransparent = isTransparent;
        }

        public string xff_ip;
        public string user_agent;

        public HttpWebClient HttpClient { get; }

        /// <summary>
        /// Name of each step of the session and when it happened.
        /// </summary>
        public Dictionary<string, DateTime> TimeLine { get; } = new Dictionary<string, DateTime>();

        /// <summary>
        /// True when the connection was redirected to the proxy rather than sent to it.
        /// </summary>
        public bool IsTransparent { get; }

        /// <summary>
        /// The number the proxy gave the client connection.
        /// </summary>
        public int getClientConnectionInternalRequestId()
        {
            return clientConnectionId;
        }
    }
}
