/*
 * Outcomes of forwarding a request: None for no error, the rest naming what failed.
 */
namespace Titanium.Web.Proxy.Abstractions.Diagnostics;

public enum ForwarderError
{
    None, NoAvailableDestination, RequestTimedOut, RequestCanceled, RequestBodyClient,
    RequestBodyDestination, ResponseHeaders, ResponseBodyClient, ResponseBodyDestination,
    UpgradeFailed, Other, PolicyDenied
}
