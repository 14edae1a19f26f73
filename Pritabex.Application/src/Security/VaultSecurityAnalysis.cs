/*
 * Scores a vault's local password hygiene. It extracts password fields, flags each one that fails
 * any of five strength checks, and groups identical passwords to find reuse. The weak and reused
 * counts then become a score from 0 to 100. Findings are sorted case-insensitively by item title,
 * then field label; reuse findings are first ordered by how many fields share the password.
 */
using Pritabex.Domain;

namespace Pritabex.Application.Security;

public sealed record VaultSecurityAnalysisResult(
    int PasswordFieldsChecked,
    int LocalHygieneScore,
    IReadOnlyList<WeakPasswordFinding> WeakFindings,
    IReadOnlyList<ReusedPasswordFinding> ReusedFindings);

public static class VaultSecurityAnalyzer
{
    /// <summary>
    /// These are the most the score can lose: it drops by 60 when every field is weak and by 40
    /// when every field is reused, so both together reach 0.
    /// </summary>
    private const int WeakPasswordMaximumPenalty = 60;
    private const int ReusedPasswordMaximumPenalty = 40;

    public static VaultSecurityAnalysisResult Analyze(IEnumerable<VaultItem> items)
    {
        ArgumentNullException.ThrowIfNull(items);

        var passwordFields = VaultPasswordFieldExtractor.Extract(items);

        var weakFindings = passwordFields
            .Select(field => new
            {
                Field = field,
                Weaknesses = EvaluateWeaknesses(field.Password),
            })
            .Where(entry => entry.Weaknesses != PasswordWeakness.None)
            .Select(entry => new WeakPasswordFinding(
                entry.Field.ItemId,
                entry.Field.ItemTitle,
                entry.Field.FieldLabel,
                entry.Weaknesses))
            .OrderBy(finding => finding.ItemTitle, StringComparer.OrdinalIgnoreCase)
            .ThenBy(finding => finding.FieldLabel, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // Grouping is ordinal and case-sensitive, so passwords that differ only in case do not
        // count as reuse; each field in a shared group becomes its own finding carrying the group
        // size.
        var reusedFindings = passwordFields
            .GroupBy(field => field.Password, StringComparer.Ordinal)
            .Where(group => group.Count() > 1)
            .SelectMany(group => group.Select(field => new ReusedPasswordFinding(
                field.ItemId,
                field.ItemTitle,
                field.FieldLabel,
                group.Count())))
            .OrderByDescending(finding => finding.ReuseCount)
            .ThenBy(finding => finding.ItemTitle, StringComparer.OrdinalIgnoreCase)
            .ThenBy(finding => finding.FieldLabel, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        var localHygieneScore = CalculateLocalHygieneScore(
            passwordFields.Count,
            weakFindings.Length,
            reusedFindings.Length);

        return new VaultSecurityAnalysisResult(
            passwordFields.Count,
            localHygieneScore,
            weakFindings,
            reusedFindings);
    }

    public static PasswordWeakness EvaluateWeaknesses(string password)
    {
        ArgumentNullException.ThrowIfNull(password);

        var result = PasswordWeakness.None;

        if (password.Length < 12)
        {
            result |= PasswordWeakness.TooShort;
        }

        if (!password.Any(char.IsUpper))
        {
            result |= PasswordWeakness.MissingUppercase;
        }

        if (!password.Any(char.IsLower))
        {
            result |= PasswordWeakness.MissingLowercase;
        }

        if (!password.Any(char.IsDigit))
        {
            result |= PasswordWeakness.MissingDigit;
        }

        // An empty string also passes All, so it gets this flag along with TooShort and the
        // missing-class flags.
        if (password.All(char.IsLetterOrDigit))
        {
            result |= PasswordWeakness.MissingSymbol;
        }

        return result;
    }

    private static int CalculateLocalHygieneScore(int total, int weak, int reused)
    {
        if (total == 0)
        {
            return 100;
        }

        // Example: 10 fields, 3 weak and 4 reused give 3*60/10 = 18 and 4*40/10 = 16, so the score
        // is 100-18-16 = 66; a penalty of 2.5 would round up to 3.
        var weakPenalty = (int)Math.Round(
            weak * WeakPasswordMaximumPenalty / (double)total,
            MidpointRounding.AwayFromZero);
        var reusedPenalty = (int)Math.Round(
            reused * ReusedPasswordMaximumPenalty / (double)total,
            MidpointRounding.AwayFromZero);

        return Math.Clamp(100 - weakPenalty - reusedPenalty, 0, 100);
    }
}
