namespace Pritabex.BrowserBridge;

public static class BrowserBridgeConstants
{
    public const string ChromeExtensionId = "elbjmohbhfhkkfdnkfehkifiomdbjgh";
    public const string FirefoxExtensionId = "browser@pritabex.example";

    /// <summary>
    /// Chromium browsers pass the caller as "chrome-extension://ID/", Firefox passes the add-on id.
    /// </summary>
    public static bool IsAllowedOrigin(string origin) =>
        origin is $"chrome-extension://{ChromeExtensionId}/" or $"chrome-extension://{ChromeExtensionId}" or FirefoxExtensionId;
}
