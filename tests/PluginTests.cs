/*
 * Tests plugin discovery and creation through PluginTypeResolver. The middleware classes declared
 * here serve as fixtures, and the PluginHostExample assembly serves as a real plugin. The resolver
 * is pointed at one of two assemblies. One is this test assembly, which holds several
 * IProxyMiddleware classes, so a type name is needed. The other is the example assembly, loaded
 * through its own PluginLoadContext. Each failure case checks that the returned reason text
 * contains the expected phrase.
 */
using PluginHostExample;
using Titanium.Web.Proxy.Abstractions.Middleware;
using Titanium.Web.Proxy.Abstractions.Plugins;
using Xunit;

namespace Titanium.Tests;

/// <summary>
/// It has both a settings constructor and a parameterless one, so the Settings property shows which
/// one Create chose; every fixture class here just passes the call on to next.
/// </summary>
public sealed class SettingsPlugin : IProxyMiddleware
{
    public SettingsPlugin() { }
    public SettingsPlugin(IReadOnlyDictionary<string, string> settings) => Settings = settings;
    public IReadOnlyDictionary<string, string> Settings { get; }
    public ValueTask InvokeAsync(ProxyMiddlewareContext context, ProxyMiddlewareDelegate next, CancellationToken cancellationToken) => next(context, cancellationToken);
}

public sealed class ParameterlessPlugin : IProxyMiddleware
{
    public ValueTask InvokeAsync(ProxyMiddlewareContext context, ProxyMiddlewareDelegate next, CancellationToken cancellationToken) => next(context, cancellationToken);
}

/// <summary>
/// Its only constructor takes an int, which the resolver has no value for, so it is rejected.
/// </summary>
public sealed class NoUsableConstructorPlugin : IProxyMiddleware
{
    public NoUsableConstructorPlugin(int size) { }
    public ValueTask InvokeAsync(ProxyMiddlewareContext context, ProxyMiddlewareDelegate next, CancellationToken cancellationToken) => next(context, cancellationToken);
}

/// <summary>
/// Declares contract version 2, above the single version this host accepts.
/// </summary>
[ProxyPlugin(2)]
public sealed class FutureContractPlugin : IProxyMiddleware
{
    public ValueTask InvokeAsync(ProxyMiddlewareContext context, ProxyMiddlewareDelegate next, CancellationToken cancellationToken) => next(context, cancellationToken);
}

public class PluginTests
{
    /// <summary>
    /// The file the host loaded the example plugin's assembly from.
    /// </summary>
    private static readonly string ExampleAssembly = typeof(PathDenyMiddleware).Assembly.Location;

    [Fact]
    public async Task Host_loads_creates_and_runs_the_example_plugin()
    {
        // With no type name, Probe returns null when the assembly loads and a plugin class is
        // found.
        Assert.Null(PluginTypeResolver.Probe(ExampleAssembly, null));

        var context = new PluginLoadContext("test", ExampleAssembly);
        Assert.True(PluginTypeResolver.TryResolve(context.LoadPluginAssembly(), null, out Type type, out string error), error);
        // The type comes from the plugin's own load context, so it is a different Type object from
        // the host's PathDenyMiddleware even though both come from the same file.
        Assert.NotEqual(typeof(PathDenyMiddleware), type); // loaded apart from the host's copy
        // With deny set to /private, a request under that path stops with status 403 in Items and
        // next is not called; /admin is passed on.
        IProxyMiddleware plugin = PluginTypeResolver.Create(type, new Dictionary<string, string> { ["deny"] = "/private" });

        var denied = new ProxyMiddlewareContext { Request = new MiddlewareRequestView { Method = "GET", Path = "/private/x", Host = "h" } };
        bool nextCalled = false;
        await plugin.InvokeAsync(denied, (c, t) => { nextCalled = true; return ValueTask.CompletedTask; }, default);
        Assert.False(nextCalled);
        Assert.Equal(403, denied.Items["status"]);

        var allowed = new ProxyMiddlewareContext { Request = new MiddlewareRequestView { Method = "GET", Path = "/admin", Host = "h" } };
        await plugin.InvokeAsync(allowed, (c, t) => { nextCalled = true; return ValueTask.CompletedTask; }, default);
        Assert.True(nextCalled);
    }

    /// <summary>
    /// Without a name, this assembly's several plugin classes leave the choice open, so resolution
    /// fails. With a name, each rejection reason shows up in the error text and the out type is
    /// null.
    /// </summary>
    [Theory]
    [InlineData("Titanium.Tests.SettingsPlugin", null)]
    [InlineData("Titanium.Tests.Missing", "the assembly has no type 'Titanium.Tests.Missing'")]
    [InlineData("Titanium.Tests.PluginTests", "does not implement IProxyMiddleware")]
    [InlineData("Titanium.Tests.NoUsableConstructorPlugin", "needs a public constructor")]
    [InlineData("Titanium.Tests.FutureContractPlugin", "declares plugin contract version 2; this host supports 1 to 1")]
    [InlineData(null, "several plugin classes")]
    public void TryResolve_picks_the_named_class_or_says_why_not(string typeName, string expectedError)
    {
        bool resolved = PluginTypeResolver.TryResolve(typeof(PluginTests).Assembly, typeName, out Type type, out string error);

        Assert.Equal(expectedError == null, resolved);
        if (expectedError == null)
        {
            Assert.Equal(typeof(SettingsPlugin), type);
        }
        else
        {
            Assert.Null(type);
            Assert.Contains(expectedError, error);
        }
    }

    [Fact]
    public void TryResolve_reports_an_assembly_without_plugins()
    {
        // The resolver's own assembly has no plugin classes, and the blank name gives the
        // missing-classes error rather than a missing-type one.
        Assert.False(PluginTypeResolver.TryResolve(typeof(PluginTypeResolver).Assembly, " ", out _, out string error));
        Assert.Equal("the assembly has no public class that implements IProxyMiddleware", error);
    }

    [Fact]
    public void Create_prefers_the_settings_constructor_and_never_passes_null()
    {
        var settings = new Dictionary<string, string> { ["a"] = "1" };
        Assert.Same(settings, ((SettingsPlugin)PluginTypeResolver.Create(typeof(SettingsPlugin), settings)).Settings);
        // A null dictionary reaches the settings constructor as an empty one. A class without a
        // settings constructor is built with its parameterless one even when settings are given.
        Assert.Empty(((SettingsPlugin)PluginTypeResolver.Create(typeof(SettingsPlugin), null)).Settings);
        Assert.IsType<ParameterlessPlugin>(PluginTypeResolver.Create(typeof(ParameterlessPlugin), settings));
    }

    [Fact]
    public void Probe_gives_a_reason_for_a_missing_or_broken_file()
    {
        // Probe reports a blank path, then a missing file, then a file that is not an assembly,
        // then a type name the assembly lacks.
        Assert.Equal("no assembly path is set", PluginTypeResolver.Probe(" ", null));
        Assert.Equal("assembly 'no-such.dll' does not exist", PluginTypeResolver.Probe("no-such.dll", null));

        string garbage = Path.GetTempFileName();
        File.WriteAllText(garbage, "not an assembly");
        Assert.StartsWith($"assembly '{garbage}' cannot be loaded: ", PluginTypeResolver.Probe(garbage, null));
        File.Delete(garbage);

        Assert.Contains("has no type 'Nope'", PluginTypeResolver.Probe(ExampleAssembly, "Nope"));
    }
}
