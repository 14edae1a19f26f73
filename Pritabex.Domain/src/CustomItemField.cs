namespace Pritabex.Domain;

/// <summary>
/// A customizable field attached to any <see cref="VaultItem"/>.
/// </summary>
public sealed record CustomItemField
{
    /// <summary>Gets the stable identifier.</summary>
    public Guid Id { get; init; } = Guid.NewGuid();

    /// <summary>Gets the human-readable label.</summary>
    public required string Label { get; init; }

    /// <summary>Gets the value's display/clipboard behavior.</summary>
    public required CustomFieldType FieldType { get; init; }

    /// <summary>Gets the field value.</summary>
    public string Value { get; init; } = string.Empty;
}

/// <summary>Defines how a <see cref="CustomItemField"/> value is displayed and copied.</summary>
public enum CustomFieldType
{
    /// <summary>Plain text.</summary>
    Text,

    /// <summary>Username or login identifier.</summary>
    Username,

    /// <summary>Secret password.</summary>
    Password,

    /// <summary>Web or application URL.</summary>
    Url,

    /// <summary>Email address.</summary>
    Email,

    /// <summary>Numeric value.</summary>
    Number,

    /// <summary>Calendar date.</summary>
    Date,

    /// <summary>True/false flag.</summary>
    Checkbox,

    /// <summary>Free-form multi-line text (notes-style).</summary>
    MultilineText,
}
