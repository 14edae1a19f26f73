/*
 * Finds a small icon for a website by turning the address into an HTTPS origin and downloading
 * that origin's home page. It collects scored icon candidates from the page's link tags and adds
 * /favicon.ico as a low-score fallback. It then tries up to eight distinct candidates, best score
 * first, and returns the first one that passes raster validation. Every request goes through
 * FetchBytesAsync, which follows redirects one hop at a time, keeps every hop on the origin's
 * HTTPS host and port, and caps the body size.
 */
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace Pritabex.Application.Branding
{
    /// <summary>
    /// Fetches a small, validated site icon from a website over HTTPS.
    /// </summary>
    public sealed partial class SiteIconFetcher
    {
        private readonly HttpClient _httpClient;
        /// <summary>
        /// These are byte caps for the page and for each image. The dimension limit is passed to
        /// image validation and is also used to discard declared sizes that are out of range.
        /// </summary>
        private const int MaximumHtmlBytes = 512 * 1024;
        private const int MaximumImageBytes = 256 * 1024;
        private const int MaximumImageDimension = 1024;
        private const int MaximumRedirects = 3;
        private const int MaximumIconCandidates = 8;

        public SiteIconFetcher(HttpClient httpClient)
        {
            _httpClient = httpClient;
        }

        /// <summary>
        /// Returns null if the address cannot be normalized or if no candidate yields an image that
        /// validates.
        /// </summary>
        public async Task<SiteIconImage?> FetchAsync(Uri website, CancellationToken cancellationToken = default)
        {
            var origin = NormalizeOrigin(website);
            if (origin is null)
            {
                return null;
            }

            List<IconCandidate> candidates = [];
            var page = await FetchBytesAsync(origin, "text/html,application/xhtml+xml;q=0.9", MaximumHtmlBytes, origin, cancellationToken).ConfigureAwait(false);
            if (page is not null)
            {
                candidates.AddRange(ParseIconCandidates(page.Value.Bytes, page.Value.FinalUri, origin));
            }
            // Parsed candidates always score at least 32, so this fallback at score 1 is tried
            // after them. If the page also links /favicon.ico, DistinctBy keeps the higher-scored
            // copy.
            candidates.Add(new IconCandidate(new Uri(origin, "/favicon.ico"), Score: 1));

            // Sorting comes before DistinctBy so each URI keeps its best score. For example,
            // scores 180, 64, 64 (same URI as the 180), and 1 become 180, 64, 1 before Take caps
            // the list at eight.
            foreach (var candidate in candidates.OrderByDescending(static candidate => candidate.Score).DistinctBy(static candidate => candidate.Uri.AbsoluteUri, StringComparer.OrdinalIgnoreCase).Take(MaximumIconCandidates))
            {
                var fetched = await FetchBytesAsync(candidate.Uri, "image/png,image/x-icon,image/vnd.microsoft.icon,image/jpeg,image/gif,image/bmp;q=0.8,*/*;q=0.2", MaximumImageBytes, origin, cancellationToken).ConfigureAwait(false);
                // A candidate that fails to download or validate is skipped, and the loop moves on
                // to the next candidate.
                if (fetched is not null && RasterImageValidator.TryValidate(fetched.Value.Bytes, MaximumImageDimension, 1024L * 1024, out var image))
                {
                    return new SiteIconImage(fetched.Value.Bytes, image.MediaType);
                }
            }

            return null;
        }

        /// <summary>
        /// Candidates with a higher Score are tried earlier.
        /// </summary>
        private readonly record struct IconCandidate(Uri Uri, int Score);
        /// <summary>
        /// FinalUri is the address after any redirects, so relative hrefs resolve against the page
        /// that was actually served.
        /// </summary>
        private readonly record struct FetchResult(byte[] Bytes, Uri FinalUri);

        private async Task<FetchResult?> FetchBytesAsync(Uri uri, string accept, int maximumBytes, Uri allowedOrigin, CancellationToken cancellationToken)
        {
            var currentUri = uri;
            // At most MaximumRedirects + 1 = 4 requests are sent. Each hop is rechecked against
            // the origin, so a redirect to another host, port or scheme ends in null.
            for (var redirectCount = 0; redirectCount <= MaximumRedirects; redirectCount++)
            {
                if (!IsAllowedUri(currentUri, allowedOrigin))
                {
                    return null;
                }

                using var request = new HttpRequestMessage(HttpMethod.Get, currentUri);
                request.Headers.UserAgent.Add(new System.Net.Http.Headers.ProductInfoHeaderValue("PRITABEX", "0.1"));
                request.Headers.TryAddWithoutValidation("Accept", accept);
                // The host reference may contain connection material. Never forward it.
                request.Headers.Referrer = null;

                // ResponseHeadersRead makes the headers available before the body, so the
                // Content-Length check can reject a response without downloading it.
                using var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
                if (IsRedirect(response.StatusCode))
                {
                    // A redirect on the fourth request (redirectCount 3) has no hop left and gives
                    // null.
                    if (response.Headers.Location is null || redirectCount == MaximumRedirects)
                    {
                        return null;
                    }
                    // A relative Location is resolved against the URI that produced the redirect.
                    currentUri = response.Headers.Location.IsAbsoluteUri
                        ? response.Headers.Location
                        : new Uri(currentUri, response.Headers.Location);
                    continue;
                }

                // A missing Content-Length passes this check, and ReadLimitedAsync then enforces
                // the cap while reading.
                if (!response.IsSuccessStatusCode || response.Content.Headers.ContentLength > maximumBytes)
                {
                    return null;
                }

                await using var source = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
                var content = await ReadLimitedAsync(source, maximumBytes, cancellationToken).ConfigureAwait(false);
                return content is null ? null : new FetchResult(content, currentUri);
            }

            return null;
        }

        private static IEnumerable<IconCandidate> ParseIconCandidates(byte[] htmlBytes, Uri documentUri, Uri allowedOrigin)
        {
            // The page is decoded as UTF-8 whatever charset it declares. Candidates are produced
            // lazily as the caller enumerates them.
            var html = Encoding.UTF8.GetString(htmlBytes);
            foreach (Match match in LinkTagRegex().Matches(html))
            {
                Dictionary<string, string> attributes = new(StringComparer.OrdinalIgnoreCase);
                foreach (Match attribute in AttributeRegex().Matches(match.Value))
                {
                    var name = attribute.Groups["name"].Value;
                    var value = attribute.Groups["double"].Success ? attribute.Groups["double"].Value
                        : attribute.Groups["single"].Success ? attribute.Groups["single"].Value
                        : attribute.Groups["bare"].Value;
                    // If an attribute repeats, the later value overwrites the earlier one.
                    attributes[name] = WebUtility.HtmlDecode(value);
                }

                // The rel value is split on whitespace and must contain one of the three icon
                // tokens. The href must resolve against the document URI to an address on the
                // allowed origin.
                if (!attributes.TryGetValue("rel", out var rel)
                    || !rel.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
                        .Any(token => token.Equals("icon", StringComparison.OrdinalIgnoreCase)
                            || token.Equals("apple-touch-icon", StringComparison.OrdinalIgnoreCase)
                            || token.Equals("apple-touch-icon-precomposed", StringComparison.OrdinalIgnoreCase))
                    || !attributes.TryGetValue("href", out var href)
                    || !Uri.TryCreate(documentUri, href.Trim(), out var iconUri)
                    || !IsAllowedUri(iconUri, allowedOrigin))
                {
                    continue;
                }

                // For example, rel="icon" with sizes="16x16 64x64" scores max(32, 64) = 64. With
                // sizes="any" it stays at 32, because the size parser returns 0.
                var score = rel.Contains("apple-touch", StringComparison.OrdinalIgnoreCase) ? 180 : 32;
                if (attributes.TryGetValue("sizes", out var sizes))
                {
                    score = Math.Max(score, ParseLargestDeclaredSize(sizes));
                }

                yield return new IconCandidate(iconUri, score);
            }
        }

        /// <summary>
        /// Each token is read as WIDTHxHEIGHT, with x or X as the separator, and counts as the
        /// smaller of its two sides. Tokens that do not parse or fall outside 1..1024 are ignored.
        /// For example, "48x32 2048x2048" gives 32, and a value with no usable token gives 0.
        /// </summary>
        private static int ParseLargestDeclaredSize(string value)
        {
            var largest = 0;
            foreach (var token in value.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
            {
                var separator = token.IndexOf('x', StringComparison.OrdinalIgnoreCase);
                if (separator <= 0
                    || !int.TryParse(token.AsSpan(0, separator), out var width)
                    || !int.TryParse(token.AsSpan(separator + 1), out var height)
                    || width <= 0
                    || width > MaximumImageDimension
                    || height <= 0
                    || height > MaximumImageDimension)
                {
                    continue;
                }
                largest = Math.Max(largest, Math.Min(width, height));
            }

            return largest;
        }

        /// <summary>
        /// Accepts only absolute http or https addresses that have a host and no user info, and
        /// accepts http only on its default port. The path and query are dropped.
        /// </summary>
        private static Uri? NormalizeOrigin(Uri website)
        {
            if (!website.IsAbsoluteUri
                || (!string.Equals(website.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(website.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase))
                || string.IsNullOrWhiteSpace(website.IdnHost)
                || !string.IsNullOrEmpty(website.UserInfo)
                || (string.Equals(website.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) && !website.IsDefaultPort))
            {
                return null;
            }

            var port = string.Equals(website.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)
                ? -1
                : website.Port;
            return new UriBuilder(Uri.UriSchemeHttps, website.IdnHost, port, "/").Uri;
        }

        /// <summary>
        /// A URI passes only if it is an absolute HTTPS URI with no user info whose host and port
        /// match the origin's.
        /// </summary>
        private static bool IsAllowedUri(Uri candidate, Uri allowedOrigin)
            => candidate.IsAbsoluteUri
               && string.Equals(candidate.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
               && string.IsNullOrEmpty(candidate.UserInfo)
               && string.Equals(candidate.IdnHost, allowedOrigin.IdnHost, StringComparison.OrdinalIgnoreCase)
               && candidate.Port == allowedOrigin.Port;

        /// <summary>
        /// Status 300 and 304 are not counted as redirects, so FetchBytesAsync treats them as
        /// failures.
        /// </summary>
        private static bool IsRedirect(HttpStatusCode statusCode)
            => statusCode is HttpStatusCode.MovedPermanently or HttpStatusCode.Found or HttpStatusCode.SeeOther
                or HttpStatusCode.TemporaryRedirect or HttpStatusCode.PermanentRedirect;

        /// <summary>
        /// Reads in 16 KiB chunks and returns null as soon as the running total would exceed the
        /// cap. A body of exactly maximumBytes is accepted.
        /// </summary>
        private static async Task<byte[]?> ReadLimitedAsync(Stream stream, int maximumBytes, CancellationToken cancellationToken)
        {
            using var memory = new MemoryStream(Math.Min(maximumBytes, 32 * 1024));
            var buffer = new byte[16 * 1024];
            try
            {
                while (true)
                {
                    var read = await stream.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
                    if (read == 0)
                    {
                        return memory.ToArray();
                    }
                    if (memory.Length + read > maximumBytes)
                    {
                        return null;
                    }
                    memory.Write(buffer, 0, read);
                }
            }
            finally
            {
                // The scratch buffer is zeroed whether reading ends normally, at the cap, or by
                // exception.
                Array.Clear(buffer);
            }
        }

        /// <summary>
        /// Matches each &lt;link tag, case-insensitively, from its name up to the first '&gt;'.
        /// </summary>
        [GeneratedRegex(@"<link\b[^>]*>", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
        private static partial Regex LinkTagRegex();

        /// <summary>
        /// An attribute value may be double-quoted, single-quoted or bare. A name without '=' gets
        /// an empty value, and the tag name itself is also captured as one of these valueless
        /// names.
        /// </summary>
        [GeneratedRegex(@"(?<name>[^\s=/>]+)\s*(?:=\s*(?:""(?<double>[^""]*)""|'(?<single>[^']*)'|(?<bare>[^\s>]+)))?", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
        private static partial Regex AttributeRegex();
    }
}
