namespace Pritabex.Domain;

/// <summary>
/// A stored bank account. Identifiers come in three flavours because
/// international banking uses three different systems:
/// IBAN (Europe + most MENA), account-number + routing-number (US),
/// and SWIFT/BIC (cross-border wire). At least one of these should be present.
/// </summary>
public sealed record BankAccountItem : VaultItem
{
    /// <summary>
    /// Type always reads BankAccount. Only AccountHolder is required, so IBAN, account number and
    /// SWIFT/BIC may all be null together. Code reading these records must handle an account with
    /// no identifier.
    /// </summary>
    public override VaultItemType Type => VaultItemType.BankAccount;

    /// <summary>Name on the account. Required.</summary>
    public required string AccountHolder { get; init; }

    /// <summary>Bank name as the account holder usually identifies it.</summary>
    public string? BankName { get; init; }

    /// <summary>IBAN; preferred over local numbers when both are stored.</summary>
    public string? Iban { get; init; }

    /// <summary>Local account number (when IBAN is not used).</summary>
    public string? AccountNumber { get; init; }

    /// <summary>SWIFT / BIC code for wire payments.</summary>
    public string? SwiftBic { get; init; }

    /// <summary>US routing number, where applicable.</summary>
    public string? RoutingNumber { get; init; }

    /// <summary>Free-form notes.</summary>
    public string? Notes { get; init; }
}
