/*
 * How a forwarded header is handled: off, set, appended to, or removed.
 */
namespace Titanium.Web.Proxy.Abstractions.Routing;

public enum ForwardedHeaderAction
{
    Off, Set, Append, Remove
}
