using System;
using System.IO;
using System.Reflection;
using System.Runtime.Loader;

namespace Titanium.Web.Proxy.Abstractions.Plugins
{
    /// <summary>
    /// Collectible load context for one plugin assembly. The plugin's own dependencies resolve beside
    /// it, while every assembly the host already has (this contracts assembly above all) comes from the
    /// default context, so the plugin's classes implement the host's <c>IProxyMiddleware</c>.
    /// </summary>
    public sealed class PluginLoadContext : AssemblyLoadContext
    {
        private readonly string _path;

        public PluginLoadContext(string name, string path)
            : base(name, isCollectible: true)
        {
            _path = path;
        }

        public Assembly LoadPluginAssembly()
        {
            return LoadFromAssemblyPath(_path);
        }

        protected override Assembly? Load(AssemblyName assemblyName)
        {
            try
            {
                return Default.LoadFromAssemblyName(assemblyName);
            }
            catch (FileNotFoundException)
            {
                // Not a host assembly: look for it beside the plugin.
            }

            string? path = new AssemblyDependencyResolver(_path).ResolveAssemblyToPath(assemblyName);
            return path == null ? null : LoadFromAssemblyPath(path);
        }
    }
}
