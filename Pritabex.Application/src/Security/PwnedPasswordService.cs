/*
 * Hashes every extracted vault password with SHA-1, groups the hashes by their five-character
 * prefix, and queries each distinct prefix once, with at most four requests in flight. Each range
 * response is streamed, size-bounded and parsed line by line, and only non-zero counts whose
 * suffix was requested for that prefix are kept. ScanAsync then joins these matches back to the
 * candidates by full hash. It returns findings ordered by occurrence count, with candidate and
 * distinct-hash totals and a UTC timestamp. Any failed request or malformed line throws, so a scan
 * never completes on partial data.
 */
using System.Globalization;
using System.Buffers;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using Pritabex.Domain;

namespace Pritabex.Application.Security;

// Checks breach-corpus membership with Pwned Passwords' anonymity-preserving range endpoint. PRITABEX sends only the first five SHA-1 hex characters of each candidate to the API and never transmits the password, item title, username, or field label.
public sealed class PwnedPasswordService
{
    private static readonly Uri RangeEndpoint =
        new("https://api.pwnedpasswords.com/range/");

    /// <summary>
    /// A SHA-1 digest is 20 bytes, written as 40 hex characters; the first 5 form the request path
    /// and the remaining 35 are matched against response lines.
    /// </summary>
    private const int HashPrefixLength = 5;
    private const int Sha1HexLength = 40;
    /// <summary>
    /// The limit, 1,048,576 being 1024 × 1024, is applied both to an advertised Content-Length and
    /// to the running count of decoded characters.
    /// </summary>
    private const int MaximumResponseCharacters = 1_048_576;
    /// <summary>
    /// Number of range requests the semaphore in ScanAsync lets run at once.
    /// </summary>
    private const int MaximumParallelRequests = 4;

    private readonly HttpClient _httpClient;

    public PwnedPasswordService(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    public async Task<CompromisedPasswordScanResult> ScanAsync(
        IEnumerable<VaultItem> items,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(items);

        var candidates = VaultPasswordFieldExtractor.Extract(items);
        var hashedCandidates = candidates
            .Select(HashCandidate)
            .ToArray();
        // Candidates sharing a prefix, such as the same password stored in two items, share one
        // request, and that response is filtered against the set of their suffixes.
        var candidatesByPrefix = hashedCandidates
            .GroupBy(candidate => candidate.Prefix, StringComparer.Ordinal)
            .ToArray();

        using var requestGate = new SemaphoreSlim(MaximumParallelRequests);
        // Task.WhenAll rethrows a failure from any group, so one failed range query fails the
        // whole scan instead of reporting fewer findings.
        var rangeResponses = await Task.WhenAll(candidatesByPrefix.Select(async group =>
        {
            await requestGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                return await QueryRangeAsync(
                    group.Key,
                    group.Select(candidate => candidate.Suffix).ToHashSet(StringComparer.Ordinal),
                    cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                requestGate.Release();
            }
        })).ConfigureAwait(false);

        // Each prefix appears in exactly one response and every key is prefix plus suffix, so keys
        // from different responses cannot collide in ToDictionary.
        var matches = rangeResponses
            .SelectMany(group => group)
            .ToDictionary(
                pair => pair.Key,
                pair => pair.Value,
                StringComparer.Ordinal);

        // A hash that matched produces a finding for every candidate carrying it; ties on
        // occurrence count are broken by title, ignoring case.
        var findings = hashedCandidates
            .Where(candidate => matches.ContainsKey(candidate.FullHash))
            .Select(candidate => new CompromisedPasswordFinding(
                candidate.ItemId,
                candidate.ItemTitle,
                candidate.FieldLabel,
                matches[candidate.FullHash]))
            .OrderByDescending(finding => finding.Occurrences)
            .ThenBy(finding => finding.ItemTitle, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // The first total counts every password field, including duplicates; the second counts
        // distinct hashes, so two fields with the same password give 2 and 1.
        return new CompromisedPasswordScanResult(
            candidates.Count,
            hashedCandidates.Select(candidate => candidate.FullHash)
                .Distinct(StringComparer.Ordinal)
                .Count(),
            findings,
            DateTimeOffset.UtcNow);
    }

    private sealed record HashedPasswordCandidate(
        Guid ItemId,
        string ItemTitle,
        string FieldLabel,
        string FullHash,
        string Prefix,
        string Suffix);

    private async Task<IReadOnlyDictionary<string, long>> QueryRangeAsync(
        string prefix,
        IReadOnlySet<string> requestedSuffixes,
        CancellationToken cancellationToken)
    {
        // The base Uri's path ends in a slash, so resolving the prefix against it yields a path
        // such as /range/ABCDE.
        using var request = new HttpRequestMessage(
            HttpMethod.Get,
            new Uri(RangeEndpoint, prefix));

        request.Headers.UserAgent.Add(
            new ProductInfoHeaderValue("PRITABEX", "0.1"));
        // Asks the service for zero-count padding rows; ParseRangeLine accepts these and then
        // ignores them.
        request.Headers.TryAddWithoutValidation("Add-Padding", "true");
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("text/plain"));

        // ResponseHeadersRead returns before the body is buffered, which lets the length checks
        // below run while the content is streamed.
        using var response = await _httpClient
            .SendAsync(
                request,
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken)
            .ConfigureAwait(false);

        // Fail closed: a generic success status is not evidence that no password matched.
        response.EnsureSuccessStatusCode();

        // Reject impossibly large advertised bodies without buffering them in memory.
        if (response.Content.Headers.ContentLength is > MaximumResponseCharacters)
        {
            throw new InvalidDataException(
                "Odgovor servisa za provjeru lozinki je prevelik.");
        }

        await using var stream = await response.Content
            .ReadAsStreamAsync(cancellationToken)
            .ConfigureAwait(false);

        // Enforce the same bound for chunked transfers and include the decoded BOM.
        using var reader = new StreamReader(
            stream,
            new UTF8Encoding(false, true),
            detectEncodingFromByteOrderMarks: false,
            bufferSize: 16384,
            leaveOpen: false);

        var matches = new Dictionary<string, long>(StringComparer.Ordinal);
        // Counts decoded characters across all reads, not bytes; lines are rebuilt in lineBuilder
        // because one line can span two buffer reads.
        var responseCharacters = 0;
        // The rented buffer may be longer than 4096; reads use its full length, and it is cleared
        // before return in the finally block.
        var readBuffer = ArrayPool<char>.Shared.Rent(4096);
        var lineBuilder = new StringBuilder(48);

        try
        {
            int charactersRead;

            while ((charactersRead = await reader
                .ReadAsync(readBuffer.AsMemory(0, readBuffer.Length), cancellationToken)
                .ConfigureAwait(false)) > 0)
            {
                responseCharacters += charactersRead;

                if (responseCharacters > MaximumResponseCharacters)
                {
                    throw new InvalidDataException(
                        "Odgovor servisa za provjeru lozinki je prevelik.");
                }

                for (var index = 0; index < charactersRead; index++)
                {
                    var character = readBuffer[index];

                    // Dropping carriage returns lets both CRLF and LF endings produce the same
                    // line text.
                    if (character == '\r')
                    {
                        continue;
                    }

                    if (character == '\n')
                    {
                        // A line is parsed as soon as its newline arrives, so matches accumulate
                        // while the rest of the body is still being read.
                        ParseRangeLine(
                            prefix,
                            requestedSuffixes,
                            matches,
                            lineBuilder.ToString());

                        lineBuilder.Clear();
                        continue;
                    }

                    // Only 35 suffix characters, the separator, and a padded count belong on one line.
                    if (lineBuilder.Length >= 64)
                    {
                        throw new InvalidDataException(
                            "Servis za provjeru lozinki vratio je predugačak zapis.");
                    }

                    lineBuilder.Append(character);
                }
            }

            if (lineBuilder.Length > 0)
            {
                // Tolerate a final line that the service did not terminate.
                ParseRangeLine(
                    prefix,
                    requestedSuffixes,
                    matches,
                    lineBuilder.ToString());
            }

            return matches;
        }
        finally
        {
            // Suffixes and padded response noise do not justify heap churn for every scanned item.
            Array.Clear(readBuffer);
            ArrayPool<char>.Shared.Return(readBuffer);
        }
    }

    private static void ParseRangeLine(
        string prefix,
        IReadOnlySet<string> requestedSuffixes,
        IDictionary<string, long> matches,
        string line)
    {
        // With a 5-character prefix the separator must sit at index 35, as in a 35-hex-digit
        // suffix followed by ":12"; a second colon or a shorter suffix throws.
        var separatorIndex = line.IndexOf(':');

        // The API returns SUFFIX:COUNT, including zero-count padding rows, and no password data.
        if (separatorIndex != Sha1HexLength - HashPrefixLength ||
            line.LastIndexOf(':') != separatorIndex)
        {
            throw new InvalidDataException(
                "Servis za provjeru lozinki vratio je neispravan format.");
        }

        var suffix = line[..separatorIndex];

        // NumberStyles.None accepts digits only, so a sign, spaces or an empty count after the
        // colon fail parsing and throw.
        if (!suffix.All(Uri.IsHexDigit) ||
            !long.TryParse(
                line.AsSpan(separatorIndex + 1),
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out var occurrences) ||
            occurrences < 0)
        {
            throw new InvalidDataException(
                "Servis za provjeru lozinki vratio je neispravan zapis.");
        }

        // The set compares ordinally and the stored hashes are uppercase from Convert.ToHexString,
        // so a suffix matches only with identical case.
        if (occurrences > 0 && requestedSuffixes.Contains(suffix))
        {
            // Keyed by the full 40-character hash so ScanAsync can look candidates up directly.
            matches[prefix + suffix] = occurrences;
        }
    }

    private static HashedPasswordCandidate HashCandidate(
        VaultPasswordField candidate)
    {
        // Hash the UTF-8 password only; titles, fields, and item IDs never enter the digest.
        var passwordBytes = Encoding.UTF8.GetBytes(candidate.Password);
        // SHA1.HashSizeInBytes is 20, small enough for the stack, so the digest needs no heap
        // array.
        Span<byte> hashBytes = stackalloc byte[SHA1.HashSizeInBytes];

        try
        {
            SHA1.HashData(passwordBytes, hashBytes);

            // Convert.ToHexString emits 40 uppercase characters, which are split at index 5 into
            // prefix and suffix.
            var fullHash = Convert.ToHexString(hashBytes);

            return new HashedPasswordCandidate(
                candidate.ItemId,
                candidate.ItemTitle,
                candidate.FieldLabel,
                fullHash,
                fullHash[..HashPrefixLength],
                fullHash[HashPrefixLength..]);
        }
        finally
        {
            // The byte copies of the password and digest are wiped even when hashing or record
            // creation throws.
            CryptographicOperations.ZeroMemory(passwordBytes);
            CryptographicOperations.ZeroMemory(hashBytes);
        }
    }
}
