namespace Pritabex.Domain;

/// <summary>
/// Personal identity details: full name, email, phone, postal address, plus
/// convenience fields for autofill (e.g. &quot;address&quot; / &quot;country&quot; sub-fields).
/// </summary>
public sealed record IdentityItem : VaultItem
{
    /// <summary>
    /// Type is computed from the class rather than stored, so a with-expression copy always stays
    /// Identity. It has no backing field, so synthesized record equality skips it; the runtime type
    /// check still separates item kinds.
    /// </summary>
    public override VaultItemType Type => VaultItemType.Identity;

    /// <summary>The full name as the user typically wants it filled. Required.</summary>
    public required string FullName { get; init; }

    /// <summary>Primary email; null when not set.</summary>
    public string? Email { get; init; }

    /// <summary>Phone, ideally in E.164. Not validated by the
    /// domain layer — phone-number parsing belongs at the UI/capture layer.</summary>
    public string? Phone { get; init; }

    /// <summary>Street + building lines (one block, may include newlines).</summary>
    public string? AddressLine { get; init; }

    /// <summary>City / region.</summary>
    public string? City { get; init; }

    /// <summary>Postal / ZIP code.</summary>
    public string? PostalCode { get; init; }

    /// <summary>Country, ideally as an ISO 3166-1 alpha-2 code.</summary>
    public string? Country { get; init; }

    /// <summary>Free-form notes (e.g. &quot;company accounts go to address B&quot;).</summary>
    public string? Notes { get; init; }
}
