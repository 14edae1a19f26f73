using Pritabex.Application.Accounts;

namespace Pritabex.Application.Licensing;

public interface ICompanionLicenseGrantProvider
{
    /// <summary>
    /// Needs the account session and a target platform given as a plain string. Null means no
    /// grant: the device is not activated or the cached license has no unlimited items.
    /// </summary>
    Task<CompanionLicenseGrant?> CreateCompanionGrantAsync(
        LocalAccountSession session,
        string targetPlatform,
        CancellationToken cancellationToken = default);
}
