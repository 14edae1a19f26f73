/*
 * Classifies a licence status at a given moment as None, Expired, ExpiresToday or Expiring, with
 * whole days remaining. Only statuses with a commercial expiration claim and an expiry date
 * produce a notice.
 */
namespace Pritabex.Application.Licensing;

public sealed record LicenseExpirationNotice(
    LicenseExpirationNoticeKind Kind,
    DateTimeOffset? ExpiresAt,
    int DaysRemaining)
{
    public static LicenseExpirationNotice None { get; } = new(
        LicenseExpirationNoticeKind.None,
        null,
        0);

    public static LicenseExpirationNotice Evaluate(
        LicenseStatus status,
        DateTimeOffset now,
        int warningPeriodDays = 7)
    {
        ArgumentNullException.ThrowIfNull(status);
        ArgumentOutOfRangeException.ThrowIfNegative(warningPeriodDays);

        if (status.HasCommercialExpirationClaim is false ||
            status.LicenseExpiresAt is not { } expiresAt)
        {
            return None;
        }

        // Expiry at or before now counts as already expired.
        if (expiresAt <= now)
        {
            return new LicenseExpirationNotice(
                LicenseExpirationNoticeKind.Expired,
                expiresAt,
                0);
        }

        // Compares calendar days in the caller's offset, so an expiry at 23:00 today with now at
        // 09:00 is ExpiresToday, not Expiring.
        if (expiresAt.ToOffset(now.Offset).Date == now.Date)
        {
            return new LicenseExpirationNotice(
                LicenseExpirationNoticeKind.ExpiresToday,
                expiresAt,
                0);
        }

        var remaining = expiresAt - now;
        // Exactly warningPeriodDays away still warns; a zero period suppresses all future-day
        // warnings.
        if (remaining > TimeSpan.FromDays(warningPeriodDays))
        {
            return None;
        }

        // Partial days round up, so 2.3 days remaining becomes 3.
        var daysRemaining = Math.Max(1, (int)Math.Ceiling(remaining.TotalDays));
        return new LicenseExpirationNotice(
            LicenseExpirationNoticeKind.Expiring,
            expiresAt,
            daysRemaining);
    }
}
