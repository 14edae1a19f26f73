namespace Pritabex.Domain;

/// <summary>An SSH key, API key, or similar secret-bearing credential.</summary>
public sealed record SecretKeyItem : VaultItem
{
    /// <summary>
    /// Computed on each read, so a with-copy that changes KeyKind also changes Type. Every kind
    /// other than SshPrivateKey, including any added later, reports ApiCredential.
    /// </summary>
    public override VaultItemType Type =>
        KeyKind == SecretKeyKind.SshPrivateKey
            ? VaultItemType.SshKey
            : VaultItemType.ApiCredential;

    public required SecretKeyKind KeyKind { get; init; }

    /// <summary>The key material or token.</summary>
    public required string Secret { get; init; }

    /// <summary>
    /// Some key types, for example SSH keys, derive a second value from the key as a whole,
    /// for example an SSH key's public identifier, which does not need to be kept secret.
    /// </summary>
    public string? PublicIdentifier { get; init; }
    public string? Passphrase { get; init; }
    public string? Notes { get; init; }
}
