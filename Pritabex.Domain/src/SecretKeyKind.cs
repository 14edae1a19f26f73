namespace Pritabex.Domain;

/// <summary>
/// Classifies the stored key material of a <see cref="VaultItemType.SshKey"/> or
/// <see cref="VaultItemType.ApiCredential"/> vault item.
/// </summary>
public enum SecretKeyKind
{
    /// <summary>An SSH private key (typically PEM/OpenSSH formatted).</summary>
    SshPrivateKey,

    /// <summary>An opaque API token or bearer token.</summary>
    ApiToken,

    /// <summary>An OAuth/client-credential secret.</summary>
    ClientSecret,

    /// <summary>A PEM/DER certificate or private key pair.</summary>
    Certificate,

    /// <summary>A one-time recovery code or backup code set.</summary>
    RecoveryCode,

    /// <summary>Any other secret material not covered above.</summary>
    Other,
}
