namespace Pritabex.Domain;

/// <summary>A website or application login: username, password, optional TOTP secret.</summary>
public sealed record LoginItem : VaultItem
{
    public override VaultItemType Type => VaultItemType.Login;

    public required string Username { get; init; }
    public required string Password { get; init; }
    /// <summary>
    /// Defaults to an empty list when omitted; record equality compares the list by reference, not
    /// by contents.
    /// </summary>
    public IReadOnlyList<Uri> Websites { get; init; } = [];

    /// <summary>Base32 TOTP shared secret, if two-factor authentication uses one.</summary>
    public string? TotpSecret { get; init; }
    public string? Notes { get; init; }
}
