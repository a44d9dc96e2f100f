using System;
using System.Text;
using Titanium.Web.Proxy.Models;

namespace Titanium.Web.Proxy.Http
{
    public class Request
    {
        public string Method { get; set; }

        public ByteString RequestUriString8 { get; set; }

        public Version HttpVersion { get; set; } = new Version(1, 1);

        public bool IsHttps { get; set; }

        public HeaderCollection Headers { get; } = new HeaderCollection();

        /// <summary>
        /// Set for a transparent session, null for a proxy client.
        /// </summary>
        public RedirectContext RedirectContext { get; set; }

        /// <summary>
        /// The request line, the header lines and the blank line that ends them.
        /// </summary>
        public string HeaderText
        {
            get
            {
                var sb = new StringBuilder();
                sb.Append(String.Format("{0} {1} HTTP/{2}.{3}\r\n", Method, RequestUriString8.GetString(), HttpVersion.Major, HttpVersion.Minor));
                foreach (HttpHeader header in Headers)
                {
                    sb.Append(header.ToString()).Append("\r\n");
                }

                return sb.Append("\r\n").ToString();
            }
        }

        public override string ToString()
        {
            return HeaderText;
        }
    }

    public class ConnectRequest : Request
    {
        public ConnectRequest(ByteString authority)
        {
            Method = "CONNECT";
            RequestUriString8 = authority;
        }
    }

    /// <summary>
    /// The client side of a session: the request it sent.
    /// </summary>
    public class HttpWebClient
    {
        public HttpWebClient(Request request)
        {
            Request = request;
        }

        public Request Request { get; }
    }
}
