/*
 * Exception for a failed licence activation, optionally carrying an error code plus the licence
 * expiry and server dates.
 */
namespace Pritabex.Application.Licensing;

public sealed class LicenseActivationException(
    string message,
    string? code = null,
    DateTimeOffset? licenseExpiresAt = null,
    DateTimeOffset? serverDate = null) : InvalidOperationException(message)
{
    public string? Code { get; } = code;
    public DateTimeOffset? LicenseExpiresAt { get; } = licenseExpiresAt;
    public DateTimeOffset? ServerDate { get; } = serverDate;
}
