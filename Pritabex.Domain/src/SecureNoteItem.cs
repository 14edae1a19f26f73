/*
 * Vault item holding one required block of free text, typed as SecureNote.
 */
namespace Pritabex.Domain;

/// <summary>A freeform secure note.</summary>
public sealed record SecureNoteItem : VaultItem
{
    public override VaultItemType Type => VaultItemType.SecureNote;

    public required string Content { get; init; }
}
