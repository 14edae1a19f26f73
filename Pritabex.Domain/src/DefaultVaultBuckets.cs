namespace Pritabex.Domain;

/// <summary>The buckets every vault starts with; their Ids are fixed so every device agrees on them.</summary>
public static class DefaultVaultBuckets
{
    public static readonly Guid PasswordsId = new("5f0c1a2e-0001-4c6b-9a51-7d2b3e000001");
    public static readonly Guid NotesId = new("5f0c1a2e-0002-4c6b-9a51-7d2b3e000002");
    public static readonly Guid IdentitiesId = new("5f0c1a2e-0003-4c6b-9a51-7d2b3e000003");
    public static readonly Guid PaymentsId = new("5f0c1a2e-0004-4c6b-9a51-7d2b3e000004");
    public static readonly Guid ServersId = new("5f0c1a2e-0005-4c6b-9a51-7d2b3e000005");
    public static readonly Guid KeysId = new("5f0c1a2e-0006-4c6b-9a51-7d2b3e000006");
    public static readonly Guid LicensesId = new("5f0c1a2e-0007-4c6b-9a51-7d2b3e000007");
    public static readonly Guid PasskeysId = new("5f0c1a2e-0008-4c6b-9a51-7d2b3e000008");
    public static readonly Guid CustomId = new("5f0c1a2e-0009-4c6b-9a51-7d2b3e000009");

    /// <summary>Fresh copies of the default buckets; names are the Croatian source text, translated on display.</summary>
    public static IEnumerable<VaultCategory> Create()
    {
        yield return Bucket(PasswordsId, "passwords", "Lozinke", VaultItemType.Login, "#4F8CFF", "Key", 0);
        yield return Bucket(NotesId, "notes", "Bilješke", VaultItemType.SecureNote, "#F2B84B", "Folder", 1);
        yield return Bucket(IdentitiesId, "identities", "Identiteti", VaultItemType.Identity, "#38B27B", "Star", 2);
        yield return Bucket(PaymentsId, "payments", "Plaćanja", VaultItemType.PaymentCard, "#E2564F", "Folder", 3);
        yield return Bucket(ServersId, "servers", "Serveri", VaultItemType.Server, "#8E6CEF", "Lock", 4);
        yield return Bucket(KeysId, "keys", "Ključevi", VaultItemType.SshKey, "#2BB3C0", "Key", 5);
        yield return Bucket(LicensesId, "licenses", "Licence", VaultItemType.SoftwareLicense, "#F08A3C", "Star", 6);
        yield return Bucket(PasskeysId, "passkeys", "Passkeys", VaultItemType.Passkey, "#5A6B7D", "Lock", 7);
        yield return Bucket(CustomId, "custom", "Ostalo", VaultItemType.Custom, "#7A8594", "Folder", 8);
    }

    public static Guid ForType(VaultItemType type) => type switch
    {
        VaultItemType.Login => PasswordsId,
        VaultItemType.SecureNote => NotesId,
        VaultItemType.Identity => IdentitiesId,
        VaultItemType.PaymentCard or VaultItemType.BankAccount => PaymentsId,
        VaultItemType.Server => ServersId,
        VaultItemType.SshKey or VaultItemType.ApiCredential => KeysId,
        VaultItemType.SoftwareLicense => LicensesId,
        VaultItemType.Passkey => PasskeysId,
        _ => CustomId
    };

    private static VaultCategory Bucket(Guid id, string systemKey, string name, VaultItemType type, string color, string icon, int sortOrder) => new()
    {
        Id = id,
        SystemKey = systemKey,
        Name = name,
        IsBucket = true,
        DefaultItemType = type,
        Color = color,
        Icon = icon,
        SortOrder = sortOrder
    };
}
