namespace Pritabex.Domain;

/// <summary>
/// A WebAuthn passkey: a P-256 private key plus the metadata needed
/// to answer assertion requests from RPs.
/// </summary>
public sealed record PasskeyItem : VaultItem
{
    /// <summary>
    /// Type always reads Passkey. Record equality compares the byte-array members by reference, not
    /// by content. Two passkeys holding identical key bytes in separate arrays are unequal. A
    /// with-expression copy shares the same array instances as its source. Writing into UserHandle,
    /// CredentialId or key bytes of one instance therefore changes the other too.
    /// </summary>
    public override VaultItemType Type => VaultItemType.Passkey;

    /// <summary>The RP ID (host) this credential belongs to, e.g. &quot;example.com&quot;.
    /// Required.</summary>
    public required string RelyingPartyId { get; init; }

    /// <summary>Human-readable name of the RP (e.g. &quot;Example.com&quot;). Optional.</summary>
    public string? RelyingPartyName { get; init; }

    /// <summary>The user handle provided by the RP at registration. Required.</summary>
    public required byte[] UserHandle { get; init; }

    /// <summary>Name of the user this credential belongs to. May be
    /// empty string (not null) when the RP did not supply one.</summary>
    public required string UserName { get; init; }

    /// <summary>User display name (the &quot;friendly&quot; name from the RP).
    /// Distinct from <see cref="UserName"/>; per WebAuthn we keep both.</summary>
    public string? UserDisplayName { get; init; }

    /// <summary>Raw credential id. Required.</summary>
    public required byte[] CredentialId { get; init; }

    /// <summary>PKCS#8 encoding of the P-256 private key. Required.</summary>
    public required byte[] PrivateKeyPkcs8 { get; init; }

    /// <summary>SubjectPublicKeyInfo encoding of the P-256 public key. Required.</summary>
    public required byte[] PublicKeySpki { get; init; }

    /// <summary>COSE algorithm identifier; defaults to -7 (ES256, the WebAuthn
    /// default for P-256 ECDSA).</summary>
    public int CoseAlgorithm { get; init; } = -7;

    /// <summary>WebAuthn signature counter. 0 means the credential has never
    /// been used.</summary>
    public uint SignatureCount { get; init; }

    /// <summary>Whether this credential can be discovered without the RP
    /// supplying an allowCredentials list — WebAuthn &quot;resident key&quot; (= true) vs.
    /// &quot;non-discoverable&quot; (= false). Defaults to true.</summary>
    public bool IsDiscoverable { get; init; } = true;

    /// <summary>Transports the user-agent may advertise to the RP. Empty by default.</summary>
    public IReadOnlyList<PasskeyTransport> Transports { get; init; } = [];

    /// <summary>When the user last signed an assertion with this passkey.
    /// Null for never-used credentials.</summary>
    public DateTimeOffset? LastUsedAt { get; init; }
}
