using System;
using System.Net;

namespace Titanium.Web.Proxy.Models
{
    /// <summary>
    /// What a transparent redirect hands over for a session: the original remote end point and the
    /// process that opened the connection.
    /// </summary>
    public class RedirectContext
    {
        public DnsEndPoint RemoteEndPoint { get; set; }

        public Int64 ProcessId { get; set; }

        public string ProcessPath { get; set; }
    }
}
