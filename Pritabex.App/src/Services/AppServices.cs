/*
 * Builds and holds, as one process-wide instance, every application service the desktop app uses.
 * It wires them from shared pieces such as the local data directory, one account store object and
 * the license manager. The constructor creates everything eagerly and in dependency order, and
 * gives each outbound HTTP role its own client, handler and timeout. SetSessionAsync takes an
 * unlocked account session, starts the browser autofill pipe, loads preferences and initializes
 * licensing, then starts LAN sync and the passkey provider when the license and feature switch
 * allow. Lock reverses this: it stops those servers, clears clipboard and icon memory, and
 * disposes the session.
 */
using Pritabex.Application.Accounts;
using Pritabex.Application.Backups;
using Pritabex.Application.Branding;
using Pritabex.Application.Browser;
using Pritabex.Application.Diagnostics;
using Pritabex.Application.Imports;
using Pritabex.Application.Licensing;
using Pritabex.Application.Onboarding;
using Pritabex.Application.Passkeys;
using Pritabex.Application.Security;
using Pritabex.Application.Sync;
using Pritabex.Application.Transfers;
using Pritabex.Application.Updates;
using Pritabex.Application.Vaults;
using Pritabex.Security;
using Pritabex.Storage.Accounts;
using Pritabex.Storage.Branding;
using Microsoft.UI.Xaml;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Pritabex.App.Services;

public sealed class AppServices
{
    /// <summary>
    /// Base64 text handed to LicenseManager as the public key for checking license signatures.
    /// </summary>
    private const string LicenseSigningPublicKey = "YFGkvrbOZtZvULNA7HWH8IAUhGr15V4ByyqkDIOXrNI=";
    /// <summary>
    /// PEM-encoded public key handed to ApplicationUpdateService; the raw string literal strips the
    /// indentation up to the closing quotes, so each PEM line starts at column zero.
    /// </summary>
    private const string UpdateSigningPublicKey = """
        -----BEGIN PUBLIC KEY-----
        MIICIjANBgkqhkiG9w0BAQEFAAOCAg8AMIICCgKCAgEArU9W4jFapVo1VDHZ7jZf
        nJB+orXY3AsnH251fEG6M0KDjuf0sbevxWelsBj7k8r/2QQumZq4w502IbZsl+8d
        OUQl4y3k81lSxWO1fkPbGXQjllIYYNL8M3IcqiClwpcNZUGnEZOlF2sJqJ2b+vXI
        E2u7x1MrYtBvw1J2mh3XjtP6Q62huXRvAhVk2hWcF1BKA2cWRiAoBmxIgVMdYJzP
        Q+AzpBGECqa4OeJ1t2hlxj1QBaclJE++UU9IvdVBnbcAycj4CMwUo3R+gN1D9pmw
        3W/W11XORD3AC0hFC0E+e1lRuSGTrqPnBBjCRlP/C6R2c5lWB9p+h69PVYHYNtzg
        5WVbtJDRH+WxqiG5JUqkVUtwNR+Z5bkA3zpjFPAeVdNyoqkLC1TOB3oLvHwTJq4j
        n0LEFV2UD2vOMNLSRV8iIGw02qJ8KYUzyeIvt9T0EsJRrgte3rIpiq/obLYSlHBA
        NF2WfnXJyGaUY+8cJhVHYvIjWiODnzSUoxkSUwkvi6N5lHLfTq15h6J5rGKwzbAx
        7ORW87yzkURR/m3tcvZVaaVn5gmzqmevbwyXs33mExsjt7PkelxtF5IV+2ZWspnm
        yf0JQ0q1nHGat3lSghOl7n67dCrppbR4s9YyLir24Y7gDr/NQnIsWY3ONn6JeMK9
        LDVuxtplrGUnLRSW+I1E3m0CAwEAAQ==
        -----END PUBLIC KEY-----
        """;

    /// <summary>
    /// Created once when the type is initialized; the private constructor stops other code from
    /// building a second set of stores and pipe servers.
    /// </summary>
    public static AppServices Current { get; } = new();
    /// <summary>
    /// Holds defaults until SetSessionAsync loads the account's saved preferences; after that only
    /// a successful SavePreferencesAsync replaces it, and Lock does not reset it.
    /// </summary>
    public UserPreferences Preferences { get; private set; } = new();

    private AppServices()
    {
        // Resolves to LocalApplicationData\PRITABEX\Data; the checklist, account, icon cache and
        // update stores and the crash and prompt files all live under this folder.
        DataDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "PRITABEX",
            "Data");
        FirstRunChecklistStore = new FirstRunChecklistStore(DataDirectory);
        CrashReportStore = new CrashReportStore(Path.Combine(DataDirectory, "pending-crash-report.json"));
        // With redirects off, a redirect response is returned as is rather than followed, and with
        // cookies off no cookie state carries between support calls; requests give up after 20
        // seconds.
        var supportHttpClient = new HttpClient(new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            AutomaticDecompression = System.Net.DecompressionMethods.All,
            UseCookies = false
        })
        {
            Timeout = TimeSpan.FromSeconds(20)
        };
        SupportApiClient = new SupportApiClient(
            supportHttpClient,
            new Uri("https://vendor.example/api/v1/apps/pritabex/support"));
        // Links the pending crash report file to the support API client.
        CrashReportCoordinator = new CrashReportCoordinator(CrashReportStore, SupportApiClient);
        // One LocalAccountStore object is shared by the account, backup, license, item, category,
        // sync and usage services, and it is exposed through its interface as AccountStore.
        var store = new LocalAccountStore(DataDirectory);
        AccountStore = store;
        // The lambda reads App.Window only when the provider calls it, so the window does not need
        // to exist while this singleton is constructed.
        var windowsHelloKeyProvider = new WindowsHelloKeyProvider(
            () => WinRT.Interop.WindowNative.GetWindowHandle(App.Window));
        AccountService = new LocalAccountService(
            store,
            new VaultKeyProtector(),
            windowsHelloKeyProvider: windowsHelloKeyProvider);
        BackupService = new VaultBackupService(
            store,
            new PortableBackupProtector(),
            new VaultKeyProtector());
        var vaultKeyProtector = new VaultKeyProtector();
        var licenseHttpClient = new System.Net.Http.HttpClient(new System.Net.Http.SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            AutomaticDecompression = System.Net.DecompressionMethods.All,
            UseCookies = false
        })
        {
            // The license client times out after 15 seconds.
            Timeout = TimeSpan.FromSeconds(15)
        };
        // The machine name is passed as a delegate, so it is read whenever the manager asks for it
        // rather than fixed at startup.
        LicenseManager = new LicenseManager(
            store,
            vaultKeyProtector,
            licenseHttpClient,
            new Uri("https://license.vendor.example/"),
            LicenseSigningPublicKey,
            platform: "windows",
            deviceName: () => Environment.MachineName,
            deviceProtector: new WindowsLicenseDeviceProtector());
        // Needs LicenseManager, so the license manager must be constructed before this line.
        VaultItemService = new VaultItemService(
            store,
            new VaultKeyProtector(),
            LicenseManager);
        VaultCategoryService = new VaultCategoryService(
            store,
            new VaultKeyProtector());
        VaultOrganizationService = new VaultOrganizationService(VaultCategoryService);
        // The same store object fills three parameters and the same LicenseManager fills two.
        DeviceSyncService = new DeviceSyncService(
            store,
            store,
            store,
            new VaultKeyProtector(),
            LicenseManager,
            LicenseManager);
        // Built here but started only in SetSessionAsync, and only when the license allows it.
        LanSyncServer = new LanSyncServer(DeviceSyncService);
        LastPassImportService = new LastPassImportService(VaultItemService, VaultCategoryService);
        WinScpImportService = new WinScpImportService(VaultItemService, VaultCategoryService);
        VaultExchangeService = new VaultExchangeService(VaultItemService, VaultCategoryService);
        LoginUsageService = new LoginUsageService(store, new VaultKeyProtector());
        BrowserAutofillService = new BrowserAutofillService(VaultItemService, LoginUsageService);
        BrowserLaunchIntentService = new BrowserLaunchIntentService();
        BrowserLoginCaptureService = new BrowserLoginCaptureService(VaultItemService);
        PasskeyCredentialService = new PasskeyCredentialService();
        // The request handler combines item lookup, passkey credentials and a Windows request
        // validator; the pipe server is started only in SetSessionAsync.
        PasskeyProviderServer = new PasskeyProviderPipeServer(new PasskeyBridgeRequestHandler(
            VaultItemService,
            PasskeyCredentialService,
            new WindowsPasskeyPlatformRequestValidator()));
        // Only redirects are turned off here; decompression and cookies keep the handler defaults.
        // Timeout is 20 seconds.
        var compromisedPasswordHttpClient = new HttpClient(new SocketsHttpHandler
        {
            AllowAutoRedirect = false
        })
        {
            Timeout = TimeSpan.FromSeconds(20)
        };
        CompromisedPasswordService = new PwnedPasswordService(compromisedPasswordHttpClient);
        var siteIconCacheStore = new EncryptedSiteIconCacheStore(DataDirectory);
        // The icon client has the shortest timeout, 8 seconds; fetched icons go to the encrypted
        // cache under DataDirectory.
        var siteIconHttpClient = new HttpClient(new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            AutomaticDecompression = System.Net.DecompressionMethods.All,
            UseCookies = false
        })
        {
            Timeout = TimeSpan.FromSeconds(8)
        };
        SiteIconService = new SiteIconService(
            siteIconCacheStore,
            new SiteIconFetcher(siteIconHttpClient),
            new VaultKeyProtector());
        var updateHttpClient = new HttpClient(new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            AutomaticDecompression = System.Net.DecompressionMethods.All,
            UseCookies = false
        })
        {
            // Ten minutes, far longer than the other clients' timeouts.
            Timeout = TimeSpan.FromMinutes(10)
        };
        UpdateService = new ApplicationUpdateService(
            updateHttpClient,
            new Uri("https://vendor.example/api/v1/apps/pritabex/update"),
            UpdateSigningPublicKey);
        // Stored as update-prompt.json inside DataDirectory.
        UpdatePromptPreferenceStore = new UpdatePromptPreferenceStore(
            Path.Combine(DataDirectory, "update-prompt.json"));
        UpdateCoordinator = new UpdateCoordinator(
            UpdateService,
            UpdatePromptPreferenceStore,
            DataDirectory);
        // Built last because it needs the autofill, login capture and launch intent services
        // created above.
        BrowserAutofillServer = new BrowserAutofillPipeServer(
            BrowserAutofillService,
            BrowserLoginCaptureService,
            BrowserLaunchIntentService);
    }

    public string DataDirectory { get; }
    public FirstRunChecklistStore FirstRunChecklistStore { get; }
    public CrashReportStore CrashReportStore { get; }
    public SupportApiClient SupportApiClient { get; }
    public CrashReportCoordinator CrashReportCoordinator { get; }
    public ILocalAccountStore AccountStore { get; }
    public LocalAccountService AccountService { get; }
    public VaultBackupService BackupService { get; }
    public LicenseManager LicenseManager { get; }
    public VaultItemService VaultItemService { get; }
    public VaultCategoryService VaultCategoryService { get; }
    public VaultOrganizationService VaultOrganizationService { get; }
    public DeviceSyncService DeviceSyncService { get; }
    public LanSyncServer LanSyncServer { get; }
    public LastPassImportService LastPassImportService { get; }
    public WinScpImportService WinScpImportService { get; }
    public VaultExchangeService VaultExchangeService { get; }
    public BrowserAutofillService BrowserAutofillService { get; }
    public LoginUsageService LoginUsageService { get; }
    public BrowserLaunchIntentService BrowserLaunchIntentService { get; }
    public BrowserLoginCaptureService BrowserLoginCaptureService { get; }
    public PasskeyCredentialService PasskeyCredentialService { get; }
    public PasskeyProviderPipeServer PasskeyProviderServer { get; }
    public PwnedPasswordService CompromisedPasswordService { get; }
    public SiteIconService SiteIconService { get; }
    public ApplicationUpdateService UpdateService { get; }
    public UpdatePromptPreferenceStore UpdatePromptPreferenceStore { get; }
    public UpdateCoordinator UpdateCoordinator { get; }
    public BrowserAutofillPipeServer BrowserAutofillServer { get; }
    public LocalAccountSession? Session { get; private set; }
    /// <summary>
    /// True only when a session is set and not yet disposed; false after Lock and before the first
    /// SetSessionAsync.
    /// </summary>
    public bool IsUnlocked => Session is { IsDisposed: false };

    /// <summary>
    /// Returns an already completed task; no setup runs here and the token is not observed.
    /// </summary>
    public Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// The order of steps matters: Session is set and the autofill pipe started before preferences
    /// load, and LicenseManager.InitializeAsync must finish before GetStatusAsync so the status
    /// reflects this session.
    /// </summary>
    public async Task SetSessionAsync(LocalAccountSession session, CancellationToken cancellationToken = default)
    {
        Session = session;
        // The browser extension reaches the vault only while it is unlocked; Lock stops this again.
        BrowserAutofillServer.Start(session);
        Preferences = await AccountService.LoadPreferencesAsync(session, cancellationToken);
        await LicenseManager.InitializeAsync(session, cancellationToken).ConfigureAwait(false);
        var licenseStatusForSync = await LicenseManager.GetStatusAsync(cancellationToken).ConfigureAwait(false);
        // LAN sync receives the paired devices as read at this moment, together with the license
        // expiry.
        if (licenseStatusForSync.CanUseSyncCompanion)
        {
            var pairedDevices = await DeviceSyncService.GetDevicesAsync(session, cancellationToken);
            LanSyncServer.Start(session, pairedDevices, licenseStatusForSync.ExpiresAt);
        }

        // The passkey provider runs only while the product switch allows passkeys.
        if (ProductFeatures.PasskeysEnabled)
        {
            PasskeyProviderServer.Start(session);
        }
    }

    /// <summary>
    /// Stops the three servers that were started with the session and drops cached icons before
    /// disposing the session, so none of them is left holding a disposed session; the
    /// null-conditional dispose lets this run when no session is set.
    /// </summary>
    public void Lock()
    {
        SensitiveClipboardService.ClearIfOwned();
        BrowserAutofillServer.Stop();
        PasskeyProviderServer.Stop();
        LanSyncServer.Stop();
        SiteIconService.ClearMemoryCache();
        Session?.Dispose();
        Session = null;
    }

    public async Task SavePreferencesAsync(UserPreferences preferences, CancellationToken cancellationToken = default)
    {
        // Reads Session once, so the check and the save use the same instance; throws
        // InvalidOperationException when there is no session or it has been disposed.
        var session = Session;
        if (session is null || session.IsDisposed)
        {
            throw new InvalidOperationException("Trezor nije otključan.");
        }

        await AccountService.SavePreferencesAsync(session, preferences, cancellationToken);
        // Set only after the save returns, so a failed save leaves the in-memory preferences
        // unchanged.
        Preferences = preferences;
    }

    /// <summary>
    /// Light and Dark map one to one; any other value, including an undefined enum value, falls
    /// back to ElementTheme.Default.
    /// </summary>
    public static ElementTheme ToElementTheme(AppThemePreference preference)
    {
        return preference switch
        {
            AppThemePreference.Light => ElementTheme.Light,
            AppThemePreference.Dark => ElementTheme.Dark,
            _ => ElementTheme.Default
        };
    }
}
