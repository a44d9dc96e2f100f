using System;

namespace Titanium.Web.Proxy.Abstractions.Plugins
{
    /// <summary>Declares the plugin contract version a plugin class was built against.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    public sealed class ProxyPluginAttribute : Attribute
    {
        /// <summary>
        /// Read back by PluginTypeResolver from attribute data; only the constructor argument is
        /// used.
        /// </summary>
        public ProxyPluginAttribute(int contractVersion)
        {
            ContractVersion = contractVersion;
        }

        /// <summary>
        /// Not inherited, so a subclass without its own attribute is treated as version 1.
        /// </summary>
        public int ContractVersion
        {
            get;
        }
    }
}
