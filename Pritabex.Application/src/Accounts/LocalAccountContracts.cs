namespace Pritabex.Application.Accounts;

/// <summary>
/// Persisted account envelope. Format version 2 is the current layout;
/// version 1 is the oldest supported one.
/// </summary>
public sealed record LocalAccountDocument
{
    public const int CurrentFormatVersion = 2;
    public const int MinimumSupportedFormatVersion = 1;

    /// <summary>
    /// Defaults to CurrentFormatVersion, so a document built without setting it is stamped 2;
    /// supported values run from 1 to 2.
    /// </summary>
    public int FormatVersion { get; init; } = CurrentFormatVersion;
    public required Guid AccountId { get; init; }
    public required DateTimeOffset CreatedAt { get; init; }
    public required Pritabex.Security.PasswordProtectedKey PasswordKey { get; init; }
    public required Pritabex.Security.ProtectedPayload RecoveryKey { get; init; }
    /// <summary>
    /// Nullable, so readers must handle an account with no stored profile.
    /// </summary>
    public Pritabex.Security.ProtectedPayload? Profile { get; init; }
}

public sealed record LocalAccountProfile(
    string DisplayName,
    string Email)
{
    public byte[]? Avatar { get; init; }
}

/// <summary>
/// The compiler-generated ToString lists every member, so formatting or logging this record writes
/// out MasterPassword.
/// </summary>
public sealed record RegisterLocalAccountRequest(
    string DisplayName,
    string Email,
    string MasterPassword);

/// <summary>
/// Returned at registration, carrying the plaintext recovery code the caller
/// must show to the user.
/// </summary>
public sealed record RegistrationResult(
    LocalAccountSession Session,
    string RecoveryCode);

/// <summary>
/// Public 2FA state shown by the Account page: whether 2FA is on and when it
/// was enabled. Never carries TOTP key material.
/// </summary>
public sealed record TwoFactorStatus(
    bool IsEnabled,
    DateTimeOffset? EnabledAt);

/// <summary>
/// The data the Account page renders while a user is enrolling: the secret,
/// the otpauth URI (the "manual entry" recovery path), and the single-use
/// recovery codes.
/// </summary>
public sealed record TwoFactorEnrollment(
    string SecretBase32,
    string ProvisioningUri,
    IReadOnlyList<string> RecoveryCodes);

/// <summary>
/// Local convenience meant to let a user unlock without the master password.
/// </summary>
public sealed record WindowsHelloBinding
{
    public const int CurrentFormatVersion = 1;

    public int FormatVersion { get; init; } = CurrentFormatVersion;
    public required Guid AccountId { get; init; }
    public required string ProviderId { get; init; }
    public required DateTimeOffset EnabledAt { get; init; }
    /// <summary>
    /// Record equality and with-copies treat this array by reference: equal key bytes don't make
    /// two bindings equal, and a copy shares the same array.
    /// </summary>
    public required byte[] ProtectedVaultKey { get; init; }
}

public sealed record WindowsHelloAvailability(
    bool IsAvailable,
    string Message);
