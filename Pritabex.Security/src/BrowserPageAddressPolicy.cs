using System.Net;

namespace Pritabex.Security;

/// <summary>Logins are offered only to HTTPS pages, or to HTTP pages on this computer.</summary>
public static class BrowserPageAddressPolicy
{
    public static bool IsAllowedPage(Uri address)
    {
        ArgumentNullException.ThrowIfNull(address);
        // Relative addresses and absolute ones without a host, such as file paths, are refused
        // before any scheme is checked.
        if (!address.IsAbsoluteUri || string.IsNullOrEmpty(address.Host))
        {
            return false;
        }

        if (address.Scheme == Uri.UriSchemeHttps)
        {
            return true;
        }

        // Host keeps the brackets of an IPv6 literal such as "[::1]", so they are trimmed before
        // parsing.
        return address.Scheme == Uri.UriSchemeHttp
               && (address.IsLoopback
                   || string.Equals(address.Host, "localhost", StringComparison.OrdinalIgnoreCase)
                   || (IPAddress.TryParse(address.Host.Trim('[', ']'), out var ip) && IPAddress.IsLoopback(ip)));
    }
}
