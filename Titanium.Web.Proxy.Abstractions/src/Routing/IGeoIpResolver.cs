/*
 * Maps an IP address to a country ISO code, returning false when unknown.
 */
using System.Net;

namespace Titanium.Web.Proxy.Abstractions.Routing;

public interface IGeoIpResolver
{
    bool TryGetCountry(IPAddress address, out string? countryIsoCode);
}
