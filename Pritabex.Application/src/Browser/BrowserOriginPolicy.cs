/*
 * Validates page addresses for browser login features and reduces them to an origin of scheme, IDN
 * host, port and a cleaned page URI. It also decides whether a stored login's websites belong to
 * that origin.
 */
namespace Pritabex.Application.Browser;

internal static class BrowserOriginPolicy
{
    private const int MaximumPageUrlLength = 2048;

    public static BrowserOrigin ParseAllowedOrigin(string? pageUrl)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(pageUrl);
        if (pageUrl.Length > MaximumPageUrlLength ||
            !Uri.TryCreate(pageUrl, UriKind.Absolute, out var uri) ||
            !Pritabex.Security.BrowserPageAddressPolicy.IsAllowedPage(uri))
        {
            throw new ArgumentException("Rad s prijavama preglednika dozvoljen je samo na HTTPS ili lokalnoj HTTP adresi.", nameof(pageUrl));
        }

        // IdnHost gives the ASCII form of the host, matching the website.IdnHost comparison in
        // Matches.
        return new BrowserOrigin(uri.Scheme, uri.IdnHost, uri.Port, NormalizePageUri(uri));
    }

    public static bool Matches(Domain.LoginItem login, BrowserOrigin pageOrigin) =>
        login.Websites.Any(website => Matches(website, pageOrigin));

    public static bool Matches(Uri website, BrowserOrigin pageOrigin) =>
        Pritabex.Security.BrowserPageAddressPolicy.IsAllowedPage(website) &&
        string.Equals(website.Scheme, pageOrigin.Scheme, StringComparison.OrdinalIgnoreCase) &&
        string.Equals(website.IdnHost, pageOrigin.Host, StringComparison.OrdinalIgnoreCase) &&
        website.Port == pageOrigin.Port;

    /// <summary>
    /// Strips the fragment and user-info before the URI is stored or saved.
    /// </summary>
    private static Uri NormalizePageUri(Uri uri) =>
        new UriBuilder(uri) { Fragment = string.Empty, UserName = string.Empty, Password = string.Empty }.Uri;
}

internal sealed record BrowserOrigin(string Scheme, string Host, int Port, Uri PageUri);
