using System.Text.RegularExpressions;

namespace Pritabex.Application.Vaults;

/// <summary>
/// Source-generated regexes for format recognition.
/// </summary>
internal static partial class HexFormatRegexes
{
    /// <summary>Exactly 64 hex characters.</summary>
    [GeneratedRegex("^[a-fA-F0-9]{64}$", RegexOptions.CultureInvariant)]
    public static partial Regex HexCandidateExactRegex();

    /// <summary>IP-shape recognizer.</summary>
    [GeneratedRegex(
        "^\\d{1,3}\\.\\d{1,3}\\.\\d{1,3}\\.\\d{1,3}$",
        RegexOptions.CultureInvariant)]
    public static partial Regex IpLikeRegex();
}
