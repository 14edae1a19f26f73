/*
 * Checks each kind of refused activation: an error status with a JSON error code, a server error
 * with an empty body, and a 200 response whose body is an error. Each case runs on a fresh copy of
 * the registered vault. The test expects the matching exception, no stored license state, and the
 * account still on the free plan without unlimited items.
 */
using System.Net;
using Pritabex.Application.Licensing;

namespace Pritabex.Tests;

/// <summary>What a refused activation does, on services built as AppServices builds them.</summary>
public class LicensingTests(StorageFixture fixture) : IClassFixture<StorageFixture>
{
    [Theory]
    [InlineData(HttpStatusCode.Forbidden, """{"error":{"code":"activation_limit_reached"}}""", typeof(LicenseActivationException), "activation_limit_reached")]
    [InlineData(HttpStatusCode.UnprocessableEntity, """{"error":{"code":"license_expired","license_expires_at":"2026-01-01T00:00:00Z"}}""", typeof(LicenseActivationException), "license_expired")]
    [InlineData(HttpStatusCode.InternalServerError, "", typeof(HttpRequestException), null)]
    [InlineData(HttpStatusCode.OK, """{"error":{"code":"invalid_license"}}""", typeof(InvalidDataException), null)]
    public async Task RefusedActivationStoresNothingAndTheAccountStaysFree(HttpStatusCode status, string body, Type error, string? code)
    {
        // Each case gets its own copied data directory, wired to a server that gives this case's
        // status and body, so one case's outcome cannot carry over to the next.
        var services = fixture.CopyVault(new RefusingLicenseServer(status, body));
        var session = fixture.Session;

        var exception = await Assert.ThrowsAnyAsync<Exception>(() => services.Licenses.ActivateAsync(session, "PRTX-1234-5678"));

        Assert.IsType(error, exception);
        // The "as" cast yields null for exceptions that are not LicenseActivationException. The
        // server-error and 200 rows therefore expect a null code, while the other two expect the
        // code taken from the body.
        Assert.Equal(code, (exception as LicenseActivationException)?.Code);
        // A null state means the refused activation wrote nothing under this account's vault key.
        Assert.Null(await services.Store.LoadLicenseStateAsync(session.AccountId, session.CopyVaultKey()));
        var licenseStatus = await services.Licenses.GetStatusAsync(session);
        Assert.Equal((LicenseValidationState.Free, false), (licenseStatus.State, licenseStatus.HasUnlimitedItems));
    }
}
