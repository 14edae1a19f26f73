/*
 * Holds account-side types: a Windows Hello status record, a two-factor exception derived from
 * InvalidCredentialException, user preferences with defaults, a session that owns a vault key and
 * zeroes it on dispose, and avatar center-crop geometry. The session's profile and key copies are
 * usable only until Dispose runs.
 */
using System.Security.Authentication;

namespace Pritabex.Application.Accounts;

public sealed record WindowsHelloStatus(
    bool IsEnabled,
    bool IsAvailable,
    DateTimeOffset? EnabledAt,
    string Message);

public sealed class TwoFactorRequiredException()
    : InvalidCredentialException("Unesite šestocifreni kod iz authenticator aplikacije.");

public sealed record UserPreferences
{
    public int AutoLockMinutes { get; init; } = 5;
    public int ClipboardClearSeconds { get; init; } = 30;
    public AppThemePreference Theme { get; init; } = AppThemePreference.System;
    public string Language { get; init; } = "en-US";
    public CrashReportPreference CrashReports { get; init; } = CrashReportPreference.NeverSend;
}

public sealed class LocalAccountSession : IDisposable
{
    /// <summary>
    /// Null marks the session as disposed; IsDisposed, CopyVaultKey and UpdateProfile all rely on
    /// this.
    /// </summary>
    private byte[]? _vaultKey;

    /// <summary>
    /// The array is stored without copying, so the session owns it and Dispose zeroes the caller's
    /// buffer too.
    /// </summary>
    internal LocalAccountSession(Guid accountId, LocalAccountProfile profile, byte[] vaultKey)
    {
        AccountId = accountId;
        Profile = profile;
        _vaultKey = vaultKey;
    }

    public Guid AccountId { get; }
    public LocalAccountProfile Profile { get; private set; }
    public bool IsDisposed => _vaultKey is null;

    /// <summary>
    /// Returns a fresh copy, so callers can zero their buffer without affecting the session's key.
    /// </summary>
    internal byte[] CopyVaultKey()
    {
        ObjectDisposedException.ThrowIf(_vaultKey is null, this);
        return [.. _vaultKey];
    }

    internal void UpdateProfile(LocalAccountProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        ObjectDisposedException.ThrowIf(_vaultKey is null, this);
        Profile = profile;
    }

    /// <summary>
    /// Safe to call twice, because the second call finds the key already null and returns.
    /// </summary>
    public void Dispose()
    {
        if (_vaultKey is null) return;
        System.Security.Cryptography.CryptographicOperations.ZeroMemory(_vaultKey);
        _vaultKey = null;
    }
}

public sealed record AvatarImageTransform(
    uint ScaledWidth,
    uint ScaledHeight,
    uint CropX,
    uint CropY,
    uint CropWidth,
    uint CropHeight);

public static class AvatarImageGeometry
{
    public static AvatarImageTransform CalculateCenterCrop(
        uint pixelWidth,
        uint pixelHeight,
        uint orientedPixelWidth,
        uint orientedPixelHeight,
        uint targetSize)
    {
        if (pixelWidth == 0 || pixelHeight == 0
            || orientedPixelWidth == 0 || orientedPixelHeight == 0
            || targetSize == 0)
            throw new ArgumentOutOfRangeException(nameof(pixelWidth),
                "Dimenzije profilne slike moraju biti veće od nule.");

        // The scale makes the shorter oriented side equal targetSize; e.g. oriented 400x300 with
        // target 150 gives scale 0.5, scaled 200x150, crop offset (25, 0) and a 150x150 crop.
        var scale = (double)targetSize / Math.Min(orientedPixelWidth, orientedPixelHeight);
        var scaledWidth = ScaleDimension(pixelWidth, scale);
        var scaledHeight = ScaleDimension(pixelHeight, scale);
        var scaledOrientedWidth = ScaleDimension(orientedPixelWidth, scale);
        var scaledOrientedHeight = ScaleDimension(orientedPixelHeight, scale);
        // Guards against rounding leaving a scaled side smaller than the crop square, which would
        // underflow the unsigned offset subtraction.
        if (scaledOrientedWidth < targetSize || scaledOrientedHeight < targetSize)
            throw new InvalidOperationException("Skalirana profilna slika manja je od ciljne veličine.");

        return new AvatarImageTransform(
            scaledWidth,
            scaledHeight,
            (scaledOrientedWidth - targetSize) / 2,
            (scaledOrientedHeight - targetSize) / 2,
            targetSize,
            targetSize);
    }

    private static uint ScaleDimension(uint dimension, double scale)
    {
        // Rounds half away from zero and rejects results below 1 or beyond uint range before the
        // cast.
        var scaled = Math.Round(dimension * scale, MidpointRounding.AwayFromZero);
        if (scaled is < 1 or > uint.MaxValue)
            throw new ArgumentOutOfRangeException(nameof(dimension),
                "Skalirana dimenzija slike nije podržana.");
        return (uint)scaled;
    }
}
