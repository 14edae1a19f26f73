namespace Pritabex.Domain;

/// <summary>
/// A stored credit / debit card. The card number and CVV are the sensitive
/// parts; everything else is descriptive metadata used for autofill at checkout.
/// </summary>
public sealed record PaymentCardItem : VaultItem
{
    /// <summary>
    /// Type has no setter or backing field, so it always reads PaymentCard. Object initializers
    /// must set CardholderName and CardNumber; a with-expression copy carries over every value it
    /// does not replace.
    /// </summary>
    public override VaultItemType Type => VaultItemType.PaymentCard;

    /// <summary>Cardholder name exactly as printed on the card. Required.</summary>
    public required string CardholderName { get; init; }

    /// <summary>PAN (primary account number). Sensitive; required.</summary>
    public required string CardNumber { get; init; }

    /// <summary>Expiration month (1..12).</summary>
    public string? ExpirationMonth { get; init; }

    /// <summary>Expiration year, four-digit. May be null if the user has not
    /// stored the expiry.</summary>
    public string? ExpirationYear { get; init; }

    /// <summary>Card security code (CVV / CVC). Sensitive; optional.</summary>
    public string? SecurityCode { get; init; }

    /// <summary>Billing address linked to this card, when different from the
    /// vault&apos;s identity address.</summary>
    public string? BillingAddress { get; init; }

    /// <summary>Free-form notes (e.g. &quot;corporate card; reimburse via HR&quot;).</summary>
    public string? Notes { get; init; }
}
