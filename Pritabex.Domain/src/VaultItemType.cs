namespace Pritabex.Domain;

/// <summary>
/// Categorizes the kind of secret stored in a <see cref="VaultItem"/>.
/// </summary>
public enum VaultItemType
{
    /// <summary>Username and password login.</summary>
    Login,

    /// <summary>Software license key.</summary>
    SoftwareLicense,

    /// <summary>Free-form secure note.</summary>
    SecureNote,

    /// <summary>Personal identity details (name, contact, document numbers).</summary>
    Identity,

    /// <summary>Payment card details.</summary>
    PaymentCard,

    /// <summary>Bank account details.</summary>
    BankAccount,

    /// <summary>Server or infrastructure credentials.</summary>
    Server,

    /// <summary>SSH private key material.</summary>
    SshKey,

    /// <summary>API credential / token.</summary>
    ApiCredential,

    /// <summary>Passkey (WebAuthn/FIDO2) credential.</summary>
    Passkey,

    /// <summary>User-defined item shape driven by <see cref="CustomVaultItem.Fields"/>.</summary>
    Custom,
}
