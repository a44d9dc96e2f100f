/*
 * Plugin contract constants: the supported version range, the fail-mode strings, and timeout
 * limits.
 */
namespace Titanium.Web.Proxy.Abstractions.Plugins;

public static class ProxyPluginContract
{
    public const int CurrentVersion = 1;
    public const int MinimumSupportedVersion = 1;
    public const string FailClosed = "closed";
    public const string FailOpen = "open";
    /// <summary>
    /// 1000 ms is one second; the maximum of 60000 ms is one minute.
    /// </summary>
    public const int DefaultTimeoutMilliseconds = 1000;
    public const int MaxTimeoutMilliseconds = 60000;
}
