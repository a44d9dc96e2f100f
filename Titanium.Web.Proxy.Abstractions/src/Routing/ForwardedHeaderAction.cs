namespace Titanium.Web.Proxy.Abstractions.Routing;

public enum ForwardedHeaderAction
{
    /// <summary>
    /// What to do with forwarded headers that arrive on the request.
    /// </summary>
    Off, Set, Append, Remove
}
