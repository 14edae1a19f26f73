/*
 * Supplies the dashboard and security-center data, plus the text and path helpers used by
 * filtering. UpdateRecentItems and UpdateFrequentLogins build dashboard rows from _allItems,
 * _loginUsage and _siteIcons. UpdateSecurityMetrics runs the local password analysis and fills the
 * weak and reused finding collections, whose ids ApplyFilter later uses for its security filter.
 * SearchableTextForAccess decides what text a search may match, and GetCategoryPath turns a
 * category's parent chain into a path used for labels, ordering and server grouping.
 */
using Pritabex.App.Localization;
using Pritabex.Application.Security;
using Pritabex.Application.Vaults;
using Pritabex.Domain;
using Pritabex.Security;
using Microsoft.UI.Xaml;
using System.Linq;

namespace Pritabex.App.ViewModels;

public partial class MainPageViewModel
{
    /// <summary>
    /// True only in a bucket section whose bucket defaults to server items; this switches the list
    /// to server cards grouped by path.
    /// </summary>
    private bool IsServerBucketSelected => SelectedBucket?.DefaultItemType == VaultItemType.Server;

    /// <summary>
    /// Buckets that have a SystemKey pass their stored name through localization, while other
    /// buckets show their name unchanged.
    /// </summary>
    private static string DisplayBucketName(VaultCategory bucket)
        => string.IsNullOrWhiteSpace(bucket.SystemKey) ? bucket.Name : LanguageManager.Text(bucket.Name);

    /// <summary>
    /// Relies on SetItems having sorted _allItems by newest update first, so these are the six most
    /// recently changed items.
    /// </summary>
    private void UpdateRecentItems()
    {
        RecentItems.Clear();
        foreach (var item in _allItems
                     .Take(6)
                     .Select(item => VaultPreviewItem.FromItem(item, null, _siteIcons.GetValueOrDefault(item.Id), IsItemLocked(item))))
        {
            RecentItems.Add(item);
        }
    }

    /// <summary>
    /// Shows the top five active login items by UseCount, with ties broken by the most recent
    /// LastUsedAt. Entries with zero uses, and entries whose id is not an active login item, are
    /// dropped.
    /// </summary>
    private void UpdateFrequentLogins()
    {
        // ToDictionary requires item ids to be unique among the active logins.
        var logins = _allItems.OfType<LoginItem>().ToDictionary(item => item.Id);
        var rows = _loginUsage
            .Where(entry => entry.UseCount > 0 && logins.ContainsKey(entry.ItemId))
            .OrderByDescending(entry => entry.UseCount)
            .ThenByDescending(entry => entry.LastUsedAt)
            .Take(5)
            .Select(entry =>
            {
                // Safe lookup, because the Where above kept only ids that are present in the
                // dictionary.
                var login = logins[entry.ItemId];
                return new FrequentLoginPreview(
                    login,
                    VaultPreviewItem.FromItem(login, null, _siteIcons.GetValueOrDefault(login.Id), IsItemLocked(login)),
                    LanguageManager.Format("Korišteno {0:N0} puta", entry.UseCount));
            })
            .ToList();
        FrequentLogins.Clear();
        foreach (var row in rows)
        {
            FrequentLogins.Add(row);
        }

        FrequentLoginsVisibility = rows.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        FrequentLoginsEmptyVisibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// A locked item exposes only its title and type name, so its details cannot be found by search
    /// until the license grants access.
    /// </summary>
    private string SearchableTextForAccess(VaultItem item)
    {
        if (!IsItemLocked(item))
        {
            return SearchableText(item);
        }

        return item.Title + " " + GetTypeLabelForSearch(item.Type);
    }

    /// <summary>
    /// Uses the enum member name, not the localized type label.
    /// </summary>
    private static string GetTypeLabelForSearch(VaultItemType type)
        => type.ToString();

    /// <summary>
    /// Walks up the ParentId links and pushes names onto a stack, so the root comes out first.
    /// Example: Work under Clients gives "Clients / Work". Returns null for a null or unknown id.
    /// </summary>
    private string? GetCategoryPath(Guid? categoryId)
    {
        if (!categoryId.HasValue)
        {
            return null;
        }

        var segments = new Stack<string>();
        var seen = new HashSet<Guid>();
        Guid? current = categoryId;
        while (current.HasValue)
        {
            var id = current.Value;
            // A revisited id means a ParentId cycle; the walk stops there and keeps the path built
            // so far.
            if (!seen.Add(id))
            {
                break;
            }

            var category = _allCategories.FirstOrDefault(candidate => candidate.Id == id);
            // An unknown parent also ends the walk, leaving a partial path.
            if (category is null)
            {
                break;
            }

            segments.Push(category.Name);
            current = category.ParentId;
        }

        return segments.Count == 0 ? null : string.Join(" / ", segments);
    }

    /// <summary>
    /// Counts and score come from VaultSecurityAnalyzer, and the score display is a dash when no
    /// password field was checked. Each kind of finding gets a fixed severity label. ApplyFilter
    /// depends on these collections, so this must run before it whenever items change.
    /// </summary>
    private void UpdateSecurityMetrics()
    {
        var analysis = VaultSecurityAnalyzer.Analyze(_allItems);
        WeakPasswordCount = analysis.WeakFindings.Count;
        ReusedPasswordCount = analysis.ReusedFindings.Count;
        SecurityScore = analysis.LocalHygieneScore;
        SecurityScoreDisplay = analysis.PasswordFieldsChecked == 0
            ? "—"
            : LanguageManager.Format("{0}/100", analysis.LocalHygieneScore);
        SecurityPasswordFieldsLabel = LanguageManager.Format(
            "{0} analiziranih password polja",
            analysis.PasswordFieldsChecked);

        WeakPasswordFindings.Clear();
        foreach (var finding in analysis.WeakFindings)
        {
            WeakPasswordFindings.Add(new SecurityFindingPreview(
                finding.ItemId,
                finding.ItemTitle,
                SecurityFindingLocalization.FieldLabel(finding.FieldLabel),
                BuildWeaknessLabel(finding.Weaknesses),
                LanguageManager.Text("Generišite dugu jedinstvenu lozinku i zamijenite postojeću vrijednost."))
            {
                Severity = LanguageManager.Text("Srednja")
            });
        }

        ReusedPasswordFindings.Clear();
        foreach (var finding in analysis.ReusedFindings)
        {
            ReusedPasswordFindings.Add(new SecurityFindingPreview(
                finding.ItemId,
                finding.ItemTitle,
                SecurityFindingLocalization.FieldLabel(finding.FieldLabel),
                LanguageManager.Format("Ista lozinka se koristi u {0} polja", finding.ReuseCount),
                LanguageManager.Text("Zamijenite je jedinstvenom lozinkom koja se ne koristi u drugim stavkama."))
            {
                Severity = LanguageManager.Text("Visoka")
            });
        }

        WeakFindingsVisibility = WeakPasswordFindings.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        ReusedFindingsVisibility = ReusedPasswordFindings.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        // The all-clear message needs at least one checked field and no findings. With zero
        // checked fields, a separate no-passwords message shows instead.
        LocalSecurityEmptyVisibility = analysis.PasswordFieldsChecked > 0
            && WeakPasswordFindings.Count == 0
            && ReusedPasswordFindings.Count == 0
            ? Visibility.Visible
            : Visibility.Collapsed;
        SecurityNoPasswordsVisibility = analysis.PasswordFieldsChecked == 0
            ? Visibility.Visible
            : Visibility.Collapsed;

        // With nothing analysed, the status is a no-data label, not a band taken from the default
        // score.
        if (analysis.PasswordFieldsChecked == 0)
        {
            SecurityStatusLabel = LanguageManager.Text("Nema podataka");
            return;
        }

        UpdateSecurityStatusLabel();
    }

    /// <summary>
    /// Joins one phrase per set flag, after a common prefix, in a fixed order: length, uppercase,
    /// lowercase, digit, symbol. With no flags set the list part is empty.
    /// </summary>
    private static string BuildWeaknessLabel(PasswordWeakness weaknesses)
    {
        var parts = new List<string>();
        if (weaknesses.HasFlag(PasswordWeakness.TooShort))
        {
            parts.Add(LanguageManager.Text("manje od 12 znakova"));
        }

        if (weaknesses.HasFlag(PasswordWeakness.MissingUppercase))
        {
            parts.Add(LanguageManager.Text("nema veliko slovo"));
        }

        if (weaknesses.HasFlag(PasswordWeakness.MissingLowercase))
        {
            parts.Add(LanguageManager.Text("nema malo slovo"));
        }

        if (weaknesses.HasFlag(PasswordWeakness.MissingDigit))
        {
            parts.Add(LanguageManager.Text("nema broj"));
        }

        if (weaknesses.HasFlag(PasswordWeakness.MissingSymbol))
        {
            parts.Add(LanguageManager.Text("nema simbol"));
        }
        return LanguageManager.Format("Slaba lozinka: {0}", string.Join(", ", parts));
    }

    /// <summary>
    /// Score bands are 90 and above, 75 to 89, 50 to 74, and below 50. Example: a score of 80 falls
    /// in the second band.
    /// </summary>
    private void UpdateSecurityStatusLabel()
    {
        SecurityStatusLabel = SecurityScore switch
        {
            >= 90 => LanguageManager.Text("Odlično"),
            >= 75 => LanguageManager.Text("Dobro"),
            >= 50 => LanguageManager.Text("Potrebna pažnja"),
            _ => LanguageManager.Text("Visok rizik")
        };
    }

    /// <summary>
    /// Combines the title, the fields specific to the item type, and the tags. Passwords are not
    /// included; a card number adds only its last four characters, and custom fields of password
    /// type are left out. Types not listed add only the title and tags.
    /// </summary>
    private static string SearchableText(VaultItem item)
    {
        var details = item switch
        {
            LoginItem login => $"{login.Username} {string.Join(' ', login.Websites)} {login.Notes}",
            SoftwareLicenseItem software => $"{software.ProductName} {software.Vendor} {software.AccountEmail} {software.Notes}",
            ServerItem server => $"{server.Host} {server.Username} {server.Environment} {server.Notes}",
            SecureNoteItem note => note.Content,
            SecretKeyItem key => $"{key.PublicIdentifier} {key.KeyKind} {key.Notes}",
            IdentityItem identity => $"{identity.FullName} {identity.Email} {identity.Phone} {identity.City} {identity.Country}",
            PaymentCardItem card => $"{card.CardholderName} {LastFour(card.CardNumber)} {card.Notes}",
            BankAccountItem account => $"{account.AccountHolder} {account.BankName} {account.Iban} {account.SwiftBic}",
            PasskeyItem passkey => $"{passkey.RelyingPartyId} {passkey.RelyingPartyName} {passkey.UserName} {passkey.UserDisplayName}",
            CustomVaultItem custom => string.Join(' ', custom.Fields
                .Where(field => field.FieldType != CustomFieldType.Password)
                .Select(field => field.Label + " " + field.Value)),
            _ => string.Empty
        };

        return $"{item.Title} {details} {string.Join(' ', item.Tags)}";
    }

    /// <summary>
    /// A value of four characters or fewer is returned whole.
    /// </summary>
    private static string LastFour(string value) => value.Length > 4 ? value[^4..] : value;
}
