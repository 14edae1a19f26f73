/*
 * Snapshot of browser-integration setup: package and native host readiness, per-browser
 * registration, and installed browsers.
 */
namespace Pritabex.App.Services;

public sealed record BrowserIntegrationStatus(
    bool ExtensionPackageReady,
    bool NativeHostReady,
    bool ChromeRegistered,
    bool EdgeRegistered,
    bool BraveRegistered,
    bool FirefoxRegistered,
    bool ChromeInstalled,
    bool EdgeInstalled,
    bool BraveInstalled,
    bool FirefoxInstalled,
    bool OperaInstalled)
{
    /// <summary>
    /// Installed flags, Opera's included, do not count; only registrations do.
    /// </summary>
    public bool IsBridgeReady =>
        ExtensionPackageReady &&
        NativeHostReady &&
        ChromeRegistered &&
        EdgeRegistered &&
        BraveRegistered &&
        FirefoxRegistered;
}
