/*
 * Loads one middleware plugin from the command line and runs it against a single request. The
 * arguments give the assembly, method and URL, then an optional type name and key=value settings.
 * The assembly is probed, loaded into its own PluginLoadContext, its type resolved and built with
 * the settings, then invoked once with a next step that only prints. Exit code 2 means bad usage,
 * 1 a failed probe or resolve, and 0 a completed run.
 */
using System.Reflection;
using Titanium.Web.Proxy.Abstractions.Middleware;
using Titanium.Web.Proxy.Abstractions.Plugins;

// A host loading one middleware plugin:
//   PluginHostExample <assembly> <method> <url> [typeName] [key=value ...]
if (args.Length < 3)
{
    Console.Error.WriteLine("usage: PluginHostExample <assembly> <method> <url> [typeName] [key=value ...]");
    return 2;
}

string assemblyPath = args[0];
var request = new Uri(args[2]);
// The first extra argument without '=' is the type name: for "Ns.Deny deny=/x" it is "Ns.Deny",
// and null when every extra argument has '='.
string? typeName = args.Skip(3).FirstOrDefault(a => !a.Contains('='));
// Split at the first '=' only, so "q=a=b" gives key q and value "a=b"; a repeated key makes
// ToDictionary throw.
Dictionary<string, string> settings = args.Skip(3).Where(a => a.Contains('='))
    .Select(a => a.Split('=', 2)).ToDictionary(kv => kv[0], kv => kv[1]);

string? reason = PluginTypeResolver.Probe(assemblyPath, typeName);
Console.WriteLine("probe: " + (reason ?? "ok"));
if (reason != null)
{
    return 1;
}

var context = new PluginLoadContext("plugin:" + Path.GetFileName(assemblyPath), Path.GetFullPath(assemblyPath));
Assembly assembly = context.LoadPluginAssembly();
if (!PluginTypeResolver.TryResolve(assembly, typeName, out Type? type, out string? error))
{
    Console.WriteLine("plugin " + error);
    return 1;
}

IProxyMiddleware middleware = PluginTypeResolver.Create(type!, settings);
Console.WriteLine("created " + type!.FullName);

var middlewareContext = new ProxyMiddlewareContext
{
    Request = new MiddlewareRequestView
    {
        Method = args[1],
        Path = request.AbsolutePath,
        Host = request.Authority,
        IsHttps = request.Scheme == Uri.UriSchemeHttps,
    },
};
await middleware.InvokeAsync(middlewareContext, (ctx, ct) =>
{
    Console.WriteLine("next called");
    return ValueTask.CompletedTask;
}, CancellationToken.None);

foreach (KeyValuePair<string, object?> item in middlewareContext.Items)
{
    Console.WriteLine($"item {item.Key} = {item.Value}");
}

return 0;

namespace PluginHostExample
{
    /// <summary>
    /// Answers 403 for paths under the <c>deny</c> setting (default <c>/admin</c>) and passes every
    /// other request on.
    /// </summary>
    public sealed class PathDenyMiddleware : IProxyMiddleware
    {
        private readonly string _deny;

        public PathDenyMiddleware(IReadOnlyDictionary<string, string> settings)
        {
            _deny = settings.TryGetValue("deny", out string? deny) ? deny : "/admin";
        }

        public ValueTask InvokeAsync(ProxyMiddlewareContext context, ProxyMiddlewareDelegate next,
            CancellationToken cancellationToken)
        {
            // Ordinal prefix test: with "/admin", both "/admin/x" and "/administrator" are denied,
            // but "/Admin" passes.
            if (context.Request.Path.StartsWith(_deny, StringComparison.Ordinal))
            {
                // Next is not called, so the host's "next called" line is not printed.
                context.Items["status"] = 403;
                return ValueTask.CompletedTask;
            }

            return next(context, cancellationToken);
        }
    }
}
