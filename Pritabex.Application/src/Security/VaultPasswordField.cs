/*
 * Flattens vault items into a list of password-bearing fields, each tagged with its item's id,
 * title and a field label, so later analysis can treat every secret the same way. Deleted items
 * are skipped. Login, server and secret-key items yield one entry only when their password or
 * passphrase is non-empty. Item types the switch does not match contribute nothing.
 */
using Pritabex.Domain;

namespace Pritabex.Application.Security;

internal sealed record VaultPasswordField(
    Guid ItemId,
    string ItemTitle,
    string FieldLabel,
    string Password);

internal static class VaultPasswordFieldExtractor
{
    public static IReadOnlyList<VaultPasswordField> Extract(IEnumerable<VaultItem> items)
    {
        var fields = new List<VaultPasswordField>();

        foreach (var item in items.Where(item => !item.IsDeleted))
        {
            switch (item)
            {
                case LoginItem login when !string.IsNullOrEmpty(login.Password):
                    fields.Add(new VaultPasswordField(
                        item.Id,
                        item.Title,
                        "Lozinka",
                        login.Password));
                    break;
                case ServerItem server when !string.IsNullOrEmpty(server.Password):
                    fields.Add(new VaultPasswordField(
                        item.Id,
                        item.Title,
                        "Lozinka servera",
                        server.Password));
                    break;
                case SecretKeyItem secretKey when !string.IsNullOrEmpty(secretKey.Passphrase):
                    fields.Add(new VaultPasswordField(
                        item.Id,
                        item.Title,
                        "Passphrase",
                        secretKey.Passphrase));
                    break;
                // This case has no guard: a custom item with no non-empty password-typed fields
                // adds nothing, and one with several adds one entry per field, in field order.
                case CustomVaultItem custom:
                    fields.AddRange(custom.Fields
                        .Where(field => field.FieldType == CustomFieldType.Password
                            && !string.IsNullOrEmpty(field.Value))
                        .Select(field => new VaultPasswordField(
                            item.Id,
                            item.Title,
                            field.Label,
                            field.Value)));
                    break;
            }
        }

        return fields;
    }
}
