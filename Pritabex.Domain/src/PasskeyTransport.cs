namespace Pritabex.Domain;

/// <summary>
/// FIDO2/WebAuthn transports a passkey credential may advertise as capable of using.
/// </summary>
public enum PasskeyTransport
{
    /// <summary>The platform authenticator built into this device (biometrics/secure enclave).</summary>
    Internal,

    /// <summary>A roaming USB security key.</summary>
    Usb,

    /// <summary>A roaming NFC security key or NFC-capable device.</summary>
    Nfc,

    /// <summary>A roaming Bluetooth LE security key.</summary>
    Ble,

    /// <summary>A device reachable over a cross-device hybrid transport.</summary>
    Hybrid,
}
