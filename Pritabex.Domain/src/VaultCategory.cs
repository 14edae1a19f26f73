using System.Text.Json.Serialization;

namespace Pritabex.Domain;

/// <summary>A bucket (IsBucket) or a category inside one; buckets with a SystemKey are the defaults.</summary>
public sealed record VaultCategory
{
    [JsonPropertyName("id")]
    public Guid Id { get; init; } = Guid.NewGuid();

    public required string Name { get; init; }
    public string? Color { get; init; }
    public string? Icon { get; init; }
    public int SortOrder { get; init; }
    public Guid? BucketId { get; init; }
    public Guid? ParentId { get; init; }
    public bool IsBucket { get; init; }
    public bool IsVisibleInSidebar { get; init; } = true;
    public VaultItemType? DefaultItemType { get; init; }
    public string? SystemKey { get; init; }

    [JsonPropertyName("revision")]
    public long Revision { get; init; }

    public DateTimeOffset CreatedAt { get; init; } = DateTimeOffset.UtcNow;
    public DateTimeOffset UpdatedAt { get; init; } = DateTimeOffset.UtcNow;
    public bool IsDeleted { get; init; }
}
