using Pritabex.Application.Accounts;

namespace Pritabex.Application.Licensing;

public interface ICompanionLicenseGrantProvider
{
    /// <summary>
    /// Needs the account session and a target platform given as a plain string.
    /// </summary>
    Task<CompanionLicenseGrant> CreateCompanionGrantAsync(
        LocalAccountSession session,
        string targetPlatform,
        CancellationToken cancellationToken = default);
}
