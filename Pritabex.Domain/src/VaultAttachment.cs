namespace Pritabex.Domain;

/// <summary>
/// A binary file or image attached to a <see cref="VaultItem"/> (e.g. a scanned license PDF, an
/// SSH public-key file, an invoice). Content is the raw bytes.
/// </summary>
public sealed record VaultAttachment
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public required string FileName { get; init; }
    public required string MediaType { get; init; }
    /// <summary>
    /// Record equality compares this array by reference, so copies holding equal bytes in separate
    /// arrays compare unequal.
    /// </summary>
    public required byte[] Content { get; init; }
    public DateTimeOffset CreatedAt { get; init; } = DateTimeOffset.UtcNow;
}
