using System.Text.Json.Serialization;
using Pritabex.Application.Licensing;

namespace Pritabex.Application.Sync;

/// <summary>
/// Represents a paired device that can participate in encrypted vault synchronization.
/// </summary>
public sealed record PairedDevice
{
    public required Guid Id { get; init; }
    public required string Name { get; init; }
    public required string Platform { get; init; }
    public required string PublicKey { get; init; }
    public required DateTimeOffset PairedAt { get; init; }
    public DateTimeOffset? LastSeenAt { get; init; }
    public long LastCounter { get; init; }
    public bool IsRevoked { get; init; }
}

/// <summary>
/// Pairing offer produced by the trusted device and rendered as QR payload.
/// </summary>
public sealed record PairingOffer
{
    public const int ProtocolVersion = 1;

    public required Guid OfferId { get; init; }
    public required string Host { get; init; }
    public required int Port { get; init; }
    public required string ServerPublicKey { get; init; }
    public required string Secret { get; init; }
    public required DateTimeOffset ExpiresAt { get; init; }

    public string ToQrPayload() =>
        "pritabex://pair" +
        $"?v={ProtocolVersion}" +
        $"&host={Uri.EscapeDataString(Host.Contains(':', StringComparison.Ordinal) ? $"[{Host}]" : Host)}" +
        $"&port={Port}" +
        $"&sid={OfferId:D}" +
        $"&pk={Uri.EscapeDataString(ServerPublicKey)}" +
        $"&secret={Uri.EscapeDataString(Secret)}";
}

/// <summary>
/// JSON envelope moved across local-network sync connections.
/// </summary>
public sealed record TransportEnvelope
{
    public required string Nonce { get; init; }
    public required string Ciphertext { get; init; }
    public required string Tag { get; init; }
}

/// <summary>
/// First message sent by a client during pairing.
/// </summary>
public sealed record PairingClientHello
{
    public required Guid OfferId { get; init; }
    public required string ClientPublicKey { get; init; }
    public required TransportEnvelope Payload { get; init; }
}

/// <summary>
/// Payload encrypted by the client inside <see cref="PairingClientHello" />.
/// </summary>
public sealed record PairingClientPayload
{
    public required string DeviceName { get; init; }
    public required string Platform { get; init; }

    /// <summary>
    /// When true, the server should perform consumer Pro verification before replying.
    /// </summary>
    public bool RequestCompanionLicense { get; init; } = false;
}

/// <summary>
/// Payload encrypted by the server as the reply to a successful pairing handshake.
/// </summary>
public sealed record PairingServerPayload
{
    public required Guid AccountId { get; init; }
    public required Guid ServerDeviceId { get; init; }
    public required Guid DeviceId { get; init; }
    public required string VaultKey { get; init; }
    public required string ServerPublicKey { get; init; }
    public required long NextSyncCounter { get; init; }

    /// <summary>
    /// Populated when the client asked for companion verification and the server verified Pro.
    /// </summary>
    public CompanionLicenseGrant? CompanionLicenseGrant { get; init; }
}

/// <summary>
/// Finalized pairing result after both sides have proven knowledge of the same transcript.
/// </summary>
public sealed record PairingCompletion(PairedDevice Device, TransportEnvelope Response);
