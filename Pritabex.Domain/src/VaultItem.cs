using System.Text.Json.Serialization;

namespace Pritabex.Domain;

/// <summary>Common fields of every item stored in the vault.</summary>
public abstract record VaultItem
{
    public abstract VaultItemType Type { get; }

    /// <summary>A new item gets its own Id, so callers may leave it out.</summary>
    [JsonPropertyName("id")]
    public Guid Id { get; init; } = Guid.NewGuid();

    [JsonPropertyName("title")]
    public required string Title { get; init; }

    [JsonPropertyName("revision")]
    public long Revision { get; init; }

    public DateTimeOffset CreatedAt { get; init; } = DateTimeOffset.UtcNow;
    public DateTimeOffset UpdatedAt { get; init; } = DateTimeOffset.UtcNow;

    [JsonPropertyName("isDeleted")]
    public bool IsDeleted { get; init; }

    public DateTimeOffset? DeletedAt { get; init; }
    public bool IsFavorite { get; init; }
    public string? IconKey { get; init; }
    public byte[]? IconImageData { get; init; }
    public string? IconImageMediaType { get; init; }
    public Guid? BucketId { get; init; }
    public Guid? CategoryId { get; init; }
    // ISet, not IReadOnlySet: System.Text.Json can read the former back, and items are stored as JSON.
    public ISet<string> Tags { get; init; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    public IReadOnlyList<VaultAttachment> Attachments { get; init; } = [];
}
