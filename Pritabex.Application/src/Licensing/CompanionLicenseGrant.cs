/*
 * Immutable record describing a licence grant for a companion product.
 */
namespace Pritabex.Application.Licensing;

public sealed record CompanionLicenseGrant(
    string Product,
    string GrantToken,
    string TargetPlatform,
    DateTimeOffset ExpiresAt);
