namespace Pritabex.Domain;

/// <summary>
/// A user-defined structure that fits none of the built-in vault types —
/// extra local codes, library logins, API tokens, anything. It is stored
/// as an ordered list of named fields.
/// </summary>
public sealed record CustomVaultItem : VaultItem
{
    /// <summary>
    /// Type always reads Custom. Record equality compares Fields by list reference, so identical
    /// field lists in separate instances compare unequal.
    /// </summary>
    public override VaultItemType Type => VaultItemType.Custom;

    /// <summary>The ordered list of user-defined fields. Empty by default so
    /// a fresh template can be populated incrementally by the UI.</summary>
    public IReadOnlyList<CustomItemField> Fields { get; init; } = [];
}
