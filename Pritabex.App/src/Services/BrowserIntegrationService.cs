/*
 * Detects which supported browsers are installed by probing fixed install paths. It reports
 * whether the bundled extension and native messaging host files exist next to the app, and whether
 * each browser's per-user registry key points at the matching host manifest. It also launches
 * browsers or folders for the user. GetStatus and GetPreferredInstalledBrowser both rely on
 * FindBrowserExecutable, and the preference first tries the default https handler read from the
 * registry. Nothing is cached, so the file system and HKCU are read afresh on each call. The
 * launch helpers return false instead of throwing on the start errors they catch.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Windows.Storage;
using Windows.System;
using Microsoft.Win32;

namespace Pritabex.App.Services;

public static class BrowserIntegrationService
{
    /// <summary>
    /// Per-user subkeys whose default value must hold the full path of a native messaging host
    /// manifest. Chrome, Edge and Brave are checked against one shared manifest file, and Firefox
    /// against its own (see IsRegistered).
    /// </summary>
    private const string ChromeRegistryPath =
        @"Software\Google\Chrome\NativeMessagingHosts\com.pritabex.browser";
    private const string EdgeRegistryPath =
        @"Software\Microsoft\Edge\NativeMessagingHosts\com.pritabex.browser";
    private const string BraveRegistryPath =
        @"Software\BraveSoftware\Brave-Browser\NativeMessagingHosts\com.pritabex.browser";
    private const string FirefoxRegistryPath =
        @"Software\Mozilla\NativeMessagingHosts\com.pritabex.browser";
    /// <summary>
    /// Holds the ProgId of the current default handler for https links, which GetDefaultBrowser
    /// reads.
    /// </summary>
    private const string HttpsUserChoiceRegistryPath =
        @"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\https\UserChoice";

    private static readonly Uri ChromeWebStoreUri = new(
        "https://chromewebstore.google.com/detail/pritabex/elbjmohbhfhkkfdnkfehkifiomdbjgh");

    /// <summary>
    /// Both extension layouts ship under the app's base directory: the Chromium one at this root
    /// and the Firefox one in a subfolder of it.
    /// </summary>
    public static string ExtensionDirectory =>
        Path.Combine(AppContext.BaseDirectory, "BrowserExtension");

    /// <summary>
    /// Returns the folder the user loads the unpacked extension from: BrowserExtension\Firefox for
    /// Firefox, and the BrowserExtension root for every other kind.
    /// </summary>
    public static string GetExtensionDirectory(BrowserKind browser)
    {
        return browser == BrowserKind.Firefox
            ? Path.Combine(ExtensionDirectory, "Firefox")
            : ExtensionDirectory;
    }

    private static string NativeHostDirectory =>
        Path.Combine(AppContext.BaseDirectory, "NativeHost");

    private static string ChromiumNativeHostManifestPath =>
        Path.Combine(NativeHostDirectory, "com.pritabex.browser.json");

    private static string FirefoxNativeHostManifestPath =>
        Path.Combine(NativeHostDirectory, "com.pritabex.browser.firefox.json");

    public static BrowserIntegrationStatus GetStatus()
    {
        var chromeExecutable = FindBrowserExecutable(BrowserKind.Chrome);
        var edgeExecutable = FindBrowserExecutable(BrowserKind.Edge);
        var braveExecutable = FindBrowserExecutable(BrowserKind.Brave);
        var firefoxExecutable = FindBrowserExecutable(BrowserKind.Firefox);
        var operaExecutable = FindBrowserExecutable(BrowserKind.Opera);
        // The extension counts as installed only when both manifests exist, the Chromium one at
        // the root and the Firefox one in its subfolder.
        var extensionInstalled =
            File.Exists(Path.Combine(GetExtensionDirectory(BrowserKind.Chrome), "manifest.json")) &&
            File.Exists(Path.Combine(GetExtensionDirectory(BrowserKind.Firefox), "manifest.json"));
        // The host needs its executable and both manifests, so a missing Firefox manifest marks
        // the host as not installed for the Chromium browsers too.
        var nativeHostInstalled =
            File.Exists(Path.Combine(NativeHostDirectory, "Pritabex.NativeHost.exe")) &&
            File.Exists(ChromiumNativeHostManifestPath) &&
            File.Exists(FirefoxNativeHostManifestPath);

        // Registration is checked per browser against the manifest that browser would use. Opera
        // gets no registry check here, only the executable flag.
        return new BrowserIntegrationStatus(
            extensionInstalled,
            nativeHostInstalled,
            IsRegistered(ChromeRegistryPath, ChromiumNativeHostManifestPath),
            IsRegistered(EdgeRegistryPath, ChromiumNativeHostManifestPath),
            IsRegistered(BraveRegistryPath, ChromiumNativeHostManifestPath),
            IsRegistered(FirefoxRegistryPath, FirefoxNativeHostManifestPath),
            chromeExecutable is not null,
            edgeExecutable is not null,
            braveExecutable is not null,
            firefoxExecutable is not null,
            operaExecutable is not null);
    }

    /// <summary>
    /// Picks a browser for setup. It first tries the system default for https, if that browser's
    /// executable is found. Otherwise it takes the first installed browser in the fixed order
    /// Chrome, Edge, Brave, Firefox, Opera, or returns null when none is found. For example, if
    /// Firefox is the default but firefox.exe is at none of the probed paths, and Edge is
    /// installed, the result is Edge.
    /// </summary>
    public static BrowserKind? GetPreferredInstalledBrowser()
    {
        var defaultBrowser = GetDefaultBrowser();
        if (defaultBrowser is not null &&
            FindBrowserExecutable(defaultBrowser.Value) is not null)
        {
            return defaultBrowser;
        }

        foreach (var browser in new[]
                 {
                     BrowserKind.Chrome,
                     BrowserKind.Edge,
                     BrowserKind.Brave,
                     BrowserKind.Firefox,
                     BrowserKind.Opera,
                 })
        {
            if (FindBrowserExecutable(browser) is not null)
            {
                return browser;
            }
        }

        return null;
    }

    public static string GetBrowserName(BrowserKind browser)
    {
        return browser switch
        {
            BrowserKind.Chrome => "Chrome",
            BrowserKind.Edge => "Edge",
            BrowserKind.Brave => "Brave",
            BrowserKind.Firefox => "Firefox",
            BrowserKind.Opera => "Opera",
            _ => throw new ArgumentOutOfRangeException(nameof(browser)),
        };
    }

    /// <summary>
    /// Opera is included here but Firefox is not, so Firefox is never sent to a store listing by
    /// OpenOfficialStoreListing.
    /// </summary>
    public static bool HasOfficialStoreListing(BrowserKind browser)
    {
        return browser is
            BrowserKind.Chrome or
            BrowserKind.Edge or
            BrowserKind.Brave or
            BrowserKind.Opera;
    }

    /// <summary>
    /// Returns false without starting anything when the kind has no listing or its executable
    /// cannot be found.
    /// </summary>
    public static bool OpenOfficialStoreListing(BrowserKind browser)
    {
        if (!HasOfficialStoreListing(browser))
        {
            return false;
        }

        var executablePath = FindBrowserExecutable(browser);
        if (executablePath is null)
        {
            return false;
        }

        try
        {
            // Starts the browser executable itself with the store address as its only argument, so
            // the listing opens in that browser rather than in the system default.
            Process.Start(new ProcessStartInfo
            {
                FileName = executablePath,
                UseShellExecute = true,
                ArgumentList = { ChromeWebStoreUri.AbsoluteUri },
            });
            return true;
        }
        catch (Exception exception) when (
            exception is Win32Exception or InvalidOperationException)
        {
            // Start failures of these two types become false; any other exception type propagates
            // to the caller.
            return false;
        }
    }

    /// <summary>
    /// With no browser given it opens the shared BrowserExtension root. It returns false when the
    /// folder is missing, when the launcher reports failure, or on an IO or access error while
    /// resolving the folder.
    /// </summary>
    public static async Task<bool> OpenExtensionDirectoryAsync(BrowserKind? browser = null)
    {
        try
        {
            var extensionDirectory = browser is null
                ? ExtensionDirectory
                : GetExtensionDirectory(browser.Value);
            if (!Directory.Exists(extensionDirectory))
            {
                return false;
            }

            // Resolves the path to a WinRT StorageFolder so Launcher can open it in File Explorer.
            var folder = await StorageFolder.GetFolderFromPathAsync(extensionDirectory);
            return await Launcher.LaunchFolderAsync(folder);
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    public static bool OpenExtensionsPage(BrowserKind browser)
    {
        var executablePath = FindBrowserExecutable(browser);
        if (executablePath is null)
        {
            return false;
        }

        // Each browser's own internal extensions page. For Firefox it is the debugging page, where
        // an unpacked add-on is loaded temporarily.
        var address = browser switch
        {
            BrowserKind.Chrome => "chrome://extensions",
            BrowserKind.Edge => "edge://extensions",
            BrowserKind.Brave => "brave://extensions",
            BrowserKind.Firefox => "about:debugging#/runtime/this-firefox",
            BrowserKind.Opera => "opera://extensions",
            _ => throw new ArgumentOutOfRangeException(nameof(browser)),
        };

        try
        {
            // Arguments is a single raw string here, unlike ArgumentList in
            // OpenOfficialStoreListing; none of these addresses contains a space, so no quoting is
            // needed.
            Process.Start(new ProcessStartInfo
            {
                FileName = executablePath,
                Arguments = address,
                UseShellExecute = true,
            });
            return true;
        }
        catch (Exception exception) when (
            exception is Win32Exception or InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>
    /// True only when three things hold: the key exists, its default (unnamed) value is a non-blank
    /// string, and that path resolves to the same full path as the expected manifest. The
    /// comparison ignores case. A key pointing at a manifest in another install location therefore
    /// counts as not registered.
    /// </summary>
    private static bool IsRegistered(string registryPath, string expectedManifestPath)
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(registryPath);
            var manifestPath = key?.GetValue(null) as string;
            return !string.IsNullOrWhiteSpace(manifestPath) &&
                string.Equals(
                    Path.GetFullPath(manifestPath),
                    Path.GetFullPath(expectedManifestPath),
                    StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            return false;
        }
    }

    /// <summary>
    /// Maps the https UserChoice ProgId to a browser by prefix, so suffixed ProgIds still match. A
    /// missing key, a blank or unrecognised ProgId, or one of the caught read errors gives null.
    /// </summary>
    private static BrowserKind? GetDefaultBrowser()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(HttpsUserChoiceRegistryPath);
            var progId = key?.GetValue("ProgId") as string;
            if (string.IsNullOrWhiteSpace(progId))
            {
                return null;
            }

            if (progId.StartsWith("ChromeHTML", StringComparison.OrdinalIgnoreCase))
            {
                return BrowserKind.Chrome;
            }

            if (progId.StartsWith("MSEdgeHTM", StringComparison.OrdinalIgnoreCase))
            {
                return BrowserKind.Edge;
            }

            if (progId.StartsWith("BraveHTML", StringComparison.OrdinalIgnoreCase))
            {
                return BrowserKind.Brave;
            }

            // Firefox is recognised under either of two ProgId prefixes, so both are accepted.
            if (progId.StartsWith("FirefoxURL", StringComparison.OrdinalIgnoreCase) ||
                progId.StartsWith("FirefoxHTML", StringComparison.OrdinalIgnoreCase))
            {
                return BrowserKind.Firefox;
            }

            // Any ProgId starting with this prefix maps to Opera, including longer names that
            // share it.
            return progId.StartsWith("Opera", StringComparison.OrdinalIgnoreCase)
                ? BrowserKind.Opera
                : null;
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            return null;
        }
    }

    /// <summary>
    /// Returns the first candidate path that exists, checked in array order, or null. Only these
    /// fixed locations are probed, not the registry or PATH.
    /// </summary>
    private static string? FindBrowserExecutable(BrowserKind browser)
    {
        var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        var programFilesX86 =
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

        // Chromium browsers are probed at the same relative path under the 64-bit program folder,
        // then the 32-bit one, then per-user LocalAppData.
        string[] BuildCandidates(string relativePath)
        {
            return
            [
                Path.Combine(programFiles, relativePath),
                Path.Combine(programFilesX86, relativePath),
                Path.Combine(localAppData, relativePath),
            ];
        }

        var candidates = browser switch
        {
            BrowserKind.Chrome => BuildCandidates(@"Google\Chrome\Application\chrome.exe"),
            BrowserKind.Edge => BuildCandidates(@"Microsoft\Edge\Application\msedge.exe"),
            BrowserKind.Brave => BuildCandidates(@"BraveSoftware\Brave-Browser\Application\brave.exe"),
            BrowserKind.Firefox =>
            [
                Path.Combine(programFiles, @"Mozilla Firefox\firefox.exe"),
                Path.Combine(programFilesX86, @"Mozilla Firefox\firefox.exe"),
                Path.Combine(localAppData, @"Programs\Mozilla Firefox\firefox.exe"),
            ],
            BrowserKind.Opera =>
            [
                Path.Combine(localAppData, @"Programs\Opera\launcher.exe"),
                Path.Combine(localAppData, @"Programs\Opera GX\launcher.exe"),
                Path.Combine(programFiles, @"Opera\launcher.exe"),
                Path.Combine(programFilesX86, @"Opera\launcher.exe"),
            ],
            _ => throw new ArgumentOutOfRangeException(nameof(browser)),
        };

        return candidates.FirstOrDefault(File.Exists);
    }
}
