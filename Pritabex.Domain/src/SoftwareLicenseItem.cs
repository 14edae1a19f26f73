/*
 * Vault item recording a software licence: a required product name and key, plus optional vendor,
 * buyer, order and date details.
 */
namespace Pritabex.Domain;

/// <summary>A software product licence or serial number.</summary>
public sealed record SoftwareLicenseItem : VaultItem
{
    public override VaultItemType Type => VaultItemType.SoftwareLicense;

    public required string ProductName { get; init; }
    public string? Vendor { get; init; }

    /// <summary>The licence/serial key itself.</summary>
    public required string LicenseKey { get; init; }
    public string? LicensedTo { get; init; }
    public string? AccountEmail { get; init; }
    public string? OrderReference { get; init; }
    public DateOnly? PurchasedOn { get; init; }
    /// <summary>
    /// A calendar day with no time or zone; null leaves it unset, and nothing here compares it with
    /// PurchasedOn.
    /// </summary>
    public DateOnly? ExpiresOn { get; init; }
    public string? Notes { get; init; }
}
