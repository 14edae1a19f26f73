namespace Pritabex.Domain;

/// <summary>A remote host you connect to (SSH or RDP).</summary>
public sealed record ServerItem : VaultItem
{
    public override VaultItemType Type => VaultItemType.Server;

    public required string Host { get; init; }
    /// <summary>
    /// Null leaves the port unspecified; no range check applies here.
    /// </summary>
    public int? Port { get; init; }

    /// <summary>For example "ssh" or "rdp"; null when the protocol isn't decided yet.</summary>
    public string? Protocol { get; init; }
    public string? Username { get; init; }

    /// <summary>Account password, when the server is accessed with a password rather than a key.</summary>
    public string? Password { get; init; }

    /// <summary>
    /// The vault id of an <see cref="SecretKeyKind.SshPrivateKey"/>-kind <see cref="SecretKeyItem"/> used
    /// to authenticate to this server, if key-based rather than password-based access is used.
    /// </summary>
    public Guid? SshKeyItemId { get; init; }

    /// <summary>Free-form environment label, e.g. "production", "staging", "lab".</summary>
    public string? Environment { get; init; }
    public string? Notes { get; init; }
}
