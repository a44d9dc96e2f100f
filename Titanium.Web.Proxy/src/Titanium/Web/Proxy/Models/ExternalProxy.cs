namespace Titanium.Web.Proxy.Models
{
    /// <summary>
    /// The upstream proxy a request is sent through.
    /// </summary>
    public interface IExternalProxy
    {
        string HostName { get; set; }

        int Port { get; set; }
    }

    public class ExternalProxy : IExternalProxy
    {
        public string HostName { get; set; }

        public int Port { get; set; }
    }
}
