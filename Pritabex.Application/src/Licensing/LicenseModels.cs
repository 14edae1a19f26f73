/*
 * License status and expiry notice enums, whose zero defaults are Free and None.
 */
namespace Pritabex.Application.Licensing;

public enum LicenseValidationState
{
    Free,
    Licensed,
    OfflineGrace,
    RequiresOnlineValidation,
    Invalid,
    Expired
}

public enum LicenseExpirationNoticeKind
{
    None,
    Expiring,
    ExpiresToday,
    Expired
}
