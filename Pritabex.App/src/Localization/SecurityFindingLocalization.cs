/*
 * Passes three listed field labels through the language catalog and returns any other label
 * unchanged.
 */
namespace Pritabex.App.Localization;

internal static class SecurityFindingLocalization
{
    public static string FieldLabel(string source)
    {
        return source switch
        {
            "Lozinka" => LanguageManager.Text("Lozinka"),
            "Lozinka servera" => LanguageManager.Text("Lozinka servera"),
            "Passphrase" => LanguageManager.Text("Passphrase"),
            _ => source,
        };
    }
}
