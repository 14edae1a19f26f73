/*
 * Code-behind for the settings page, which shows and changes the signed-in account's profile,
 * security, license, backups, data exchange and preferences. The Loaded handler fills every
 * section from AppServices.Current and the current session, and then runs the 2FA, Windows Hello
 * and license status reads. Most handlers that touch the vault first check the session and send
 * the user to the unlock page if it is missing or disposed. Each handler disables its buttons
 * while it awaits a service call and turns them back on afterwards. Results go to one status
 * banner through ShowStatus and HideStatus. Inside dialogs, a Closing handler with a deferral
 * keeps the dialog open when the entered input is rejected.
 */
using Pritabex.Application.Accounts;
using Pritabex.Application.Imports;
using Pritabex.Application.Licensing;
using Pritabex.Application.Onboarding;
using Pritabex.Application.Sync;
using Pritabex.App.Controls;
using Pritabex.App.Services;
using Pritabex.App.Localization;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using QRCoder;
using System.Diagnostics;
using System.ComponentModel;
using System.Reflection;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Authentication;
using System.Security.Cryptography;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using WinRT.Interop;

namespace Pritabex.App;

public sealed partial class SettingsPage : Page
{
    /// <summary>
    /// Holds the recovery code from the latest successful rotation so the copy button can put it on
    /// the clipboard. It stays null until RotateRecoveryButton_OnClick succeeds, and only a later
    /// rotation replaces it.
    /// </summary>
    private string? _newRecoveryCode;
    /// <summary>
    /// Cached 2FA state from the last successful RefreshTwoFactorStatusAsync. The toggle handler
    /// reads it to choose between the enable and disable dialogs, so after a failed refresh the
    /// previous value still decides.
    /// </summary>
    private bool _twoFactorEnabled;
    /// <summary>
    /// Same role as _twoFactorEnabled but for Windows Hello. Only RefreshWindowsHelloStatusAsync
    /// writes it, and it keeps its old value when that read fails.
    /// </summary>
    private bool _windowsHelloEnabled;
    /// <summary>
    /// Theme chosen with the toggle buttons but not yet stored. SelectThemeOption writes it and
    /// SavePreferencesAsync copies it into the saved preferences, so clicking a theme button alone
    /// persists nothing.
    /// </summary>
    private AppThemePreference _selectedTheme;
    /// <summary>
    /// Section tag passed as the navigation parameter. The Loaded handler reads it once and clears
    /// it.
    /// </summary>
    private string? _requestedSection;

    /// <summary>
    /// Maps the integration status onto the page. The status text depends only on IsBridgeReady.
    /// Each browser button needs both the packaged extension and that browser to be installed,
    /// while the folder button needs only the package.
    /// </summary>
    private void RefreshBrowserIntegrationStatus()
    {
        var status = BrowserIntegrationService.GetStatus();
        BrowserIntegrationStatusText.Text = status.IsBridgeReady
            ? LanguageManager.Text("Native Messaging komponenta je spremna za Chrome, Edge, Brave, Firefox i Operu.")
            : LanguageManager.Text("Komponente proširenja nisu potpuno instalirane. Pokrenite najnoviji PRITABEX installer.");
        OpenChromeExtensionButton.IsEnabled = status.ExtensionPackageReady && status.ChromeInstalled;
        OpenEdgeExtensionButton.IsEnabled = status.ExtensionPackageReady && status.EdgeInstalled;
        OpenBraveExtensionButton.IsEnabled = status.ExtensionPackageReady && status.BraveInstalled;
        OpenFirefoxExtensionButton.IsEnabled = status.ExtensionPackageReady && status.FirefoxInstalled;
        OpenOperaExtensionButton.IsEnabled = status.ExtensionPackageReady && status.OperaInstalled;
        OpenExtensionFolderButton.IsEnabled = status.ExtensionPackageReady;
    }

    /// <summary>
    /// Each browser button forwards to ShowBrowserExtensionSetupAsync with its own BrowserKind.
    /// These handlers are async void because XAML event handlers must return void.
    /// </summary>
    private async void OpenChromeExtensionButton_OnClick(object sender, RoutedEventArgs e)
        => await ShowBrowserExtensionSetupAsync(BrowserKind.Chrome);

    private async void OpenEdgeExtensionButton_OnClick(object sender, RoutedEventArgs e)
        => await ShowBrowserExtensionSetupAsync(BrowserKind.Edge);

    private async void OpenBraveExtensionButton_OnClick(object sender, RoutedEventArgs e)
        => await ShowBrowserExtensionSetupAsync(BrowserKind.Brave);

    private async void OpenFirefoxExtensionButton_OnClick(object sender, RoutedEventArgs e)
        => await ShowBrowserExtensionSetupAsync(BrowserKind.Firefox);

    private async void OpenOperaExtensionButton_OnClick(object sender, RoutedEventArgs e)
        => await ShowBrowserExtensionSetupAsync(BrowserKind.Opera);

    /// <summary>
    /// Opens the folder holding the packaged extension. A false result from the service becomes an
    /// error banner.
    /// </summary>
    private async void OpenExtensionFolderButton_OnClick(object sender, RoutedEventArgs e)
    {
        HideStatus();
        var opened = await BrowserIntegrationService.OpenExtensionDirectoryAsync();
        if (!opened)
        {
            ShowStatus("Paket proširenja nije pronađen. Ažurirajte PRITABEX installer.", InfoBarSeverity.Error);
        }
    }

    /// <summary>
    /// Clears any old banner first so that a failure message never appears next to a stale one. The
    /// setup dialog returns false when it could not open the browser or the package.
    /// </summary>
    private async Task ShowBrowserExtensionSetupAsync(BrowserKind browser)
    {
        HideStatus();
        var opened = await BrowserExtensionSetupDialog.ShowAsync(XamlRoot, browser);
        if (!opened) ShowStatus("Nije moguće otvoriti preglednik ili ugrađeni paket proširenja.", InfoBarSeverity.Error);
    }

    /// <summary>
    /// Rebuilds every license label from a freshly read status and the current item count. The
    /// activate, refresh and deactivate handlers call it after both successful and failed attempts,
    /// so the labels and the main window's edition follow what the license manager reports at that
    /// moment.
    /// </summary>
    private async Task RefreshLicenseStatusAsync(LocalAccountSession session)
    {
        var status = await AppServices.Current.LicenseManager.GetStatusAsync(session);
        // The item count comes from loading this session's full vault item list; only its Count is
        // used.
        var itemCount = (await AppServices.Current.VaultItemService.LoadAsync(session)).Count;
        // Expired needs all three conditions: a commercial expiry claim, a known expiry date, and
        // that date being at or before now. Example: a claim whose date was yesterday gives
        // expired, while a claim with no date never does.
        var expired = status.HasCommercialExpirationClaim
                      && status.LicenseExpiresAt is { } expiresAt
                      && expiresAt <= DateTimeOffset.Now;

        // Expiry wins over the plan. An expired license gets the expired label even if
        // HasUnlimitedItems is still true.
        LicensePlanText.Text = expired
            ? LanguageManager.Text("PRITABEX Pro · istekla")
            : status.HasUnlimitedItems ? LanguageManager.Text("PRITABEX Pro") : LanguageManager.Text("Besplatna verzija");

        // When not expired, the details follow the validation state. Licensed formats ExpiresAt,
        // OfflineGrace formats GraceUntil, and any state not listed, such as Free, falls to the
        // activation hint.
        LicenseDetailsText.Text = expired
            ? LanguageManager.Format("PRITABEX Pro licenca je istekla {0:d}. Produžite je na N.O.V.A. App Hubu; isti ključ i uređaji ostaju povezani.",
                status.LicenseExpiresAt?.ToLocalTime())
            : status.State switch
        {
            LicenseValidationState.Licensed => LanguageManager.Format("Licenca je provjerena. Sljedeća online provjera najkasnije {0:g}.",
                status.ExpiresAt?.ToLocalTime()),
            LicenseValidationState.OfflineGrace => LanguageManager.Format("PRITABEX Pro radi u sigurnom offline periodu do {0:g}. Povežite se na internet radi obnove licence.",
                status.GraceUntil?.ToLocalTime()),
            LicenseValidationState.RequiresOnlineValidation => LanguageManager.Text("Potrebna je online provjera licence. Postojeće tajne ostaju dostupne."),
            LicenseValidationState.Invalid => LanguageManager.Text("Lokalno stanje licence nije moguće potvrditi. Aktivirajte licencu ponovo."),
            _ => LanguageManager.Text("Aktivirajte PRITABEX Pro za neograničen broj stavki.")
        };

        // The free plan shows usage against the literal 10 written here. Example: 7 items gives "7
        // od 10". With unlimited items only the count is shown.
        LicenseUsageText.Text = status.HasUnlimitedItems
            ? LanguageManager.Format("{0} aktivnih stavki · bez ograničenja", itemCount)
            : LanguageManager.Format("{0} od {1} aktivnih stavki", itemCount, 10);
        // The license handlers' finally blocks never touch this button, so this line is the only
        // place that turns it back on after SetLicenseButtonsEnabled(false). It is enabled only in
        // the three states listed.
        DeactivateLicenseButton.IsEnabled = status.State is LicenseValidationState.Licensed
            or LicenseValidationState.OfflineGrace
            or LicenseValidationState.RequiresOnlineValidation;
        ((MainWindow)App.Window).SetProductEdition(status.HasUnlimitedItems);
    }

    /// <summary>
    /// Activates the key typed into the password box for the current session, then repaints the
    /// license section.
    /// </summary>
    private async void ActivateLicenseButton_OnClick(object sender, RoutedEventArgs e)
    {
        HideStatus();
        // The session can be locked or disposed while this page stays open. Without a live session
        // the user is sent to the unlock page instead of the license manager being called; every
        // vault-dependent handler repeats this check.
        var session = AppServices.Current.Session;
        if (session is null || session.IsDisposed)
        {
            ((MainWindow)App.Window).NavigateToUnlock();
            return;
        }

        // A blank or whitespace-only key is rejected before any license call is made.
        var key = LicenseKeyBox.Password;
        if (string.IsNullOrWhiteSpace(key))
        {
            ShowStatus("Unesite licencni ključ.", InfoBarSeverity.Warning);
            return;
        }

        // Disables activate, refresh and deactivate so that a second click cannot start a parallel
        // license operation.
        SetLicenseButtonsEnabled(false);
        try
        {
            await AppServices.Current.LicenseManager.ActivateAsync(session, key);
            // The key box is cleared only after a successful activation. On failure the key stays
            // in the box so it can be corrected.
            LicenseKeyBox.Password = string.Empty;
            await RefreshLicenseStatusAsync(session);
            ShowStatus("PRITABEX Pro licenca je aktivirana na ovom uređaju.", InfoBarSeverity.Success);
        }
        catch (Exception exception) when (IsExpectedLicenseException(exception))
        {
            ShowStatus(exception.Message, InfoBarSeverity.Error);
            await RefreshLicenseStatusAsync(session);
        }
        finally
        {
            key = string.Empty;
            // Activate and refresh are re-enabled on every path. Deactivate keeps the value
            // RefreshLicenseStatusAsync gave it.
            ActivateLicenseButton.IsEnabled = true;
            RefreshLicenseButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Forces a license check, repaints the section and reports the outcome in the banner.
    /// </summary>
    private async void RefreshLicenseButton_OnClick(object sender, RoutedEventArgs e)
    {
        HideStatus();
        var session = AppServices.Current.Session;
        if (session is null || session.IsDisposed)
        {
            ((MainWindow)App.Window).NavigateToUnlock();
            return;
        }

        SetLicenseButtonsEnabled(false);
        try
        {
            // The status returned by RefreshAsync decides the banner. RefreshLicenseStatusAsync
            // then reads the status again to repaint the labels.
            var status = await AppServices.Current.LicenseManager.RefreshAsync(session);
            await RefreshLicenseStatusAsync(session);
            var expired = status.HasCommercialExpirationClaim
                          && status.LicenseExpiresAt is { } expiresAt
                          && expiresAt <= DateTimeOffset.Now;
            // Message and severity come from the same two tests: expired gives a warning, Free
            // gives an informational note, and every other state gets the success message.
            ShowStatus(expired ? "PRITABEX Pro licenca je istekla. Produžite je na N.O.V.A. App Hubu."
                    : status.State == LicenseValidationState.Free ? "Nema aktivirane licence na ovom uređaju."
                    : "Licenca je uspješno provjerena.", expired ? InfoBarSeverity.Warning
                    : status.State == LicenseValidationState.Free ? InfoBarSeverity.Informational
                    : InfoBarSeverity.Success);
        }
        catch (Exception exception) when (IsExpectedLicenseException(exception))
        {
            ShowStatus(exception.Message, InfoBarSeverity.Error);
            await RefreshLicenseStatusAsync(session);
        }
        finally
        {
            ActivateLicenseButton.IsEnabled = true;
            RefreshLicenseButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Deactivates the license on this device after an explicit confirmation.
    /// </summary>
    private async void DeactivateLicenseButton_OnClick(object sender, RoutedEventArgs e)
    {
        HideStatus();
        var session = AppServices.Current.Session;
        if (session is null || session.IsDisposed)
        {
            ((MainWindow)App.Window).NavigateToUnlock();
            return;
        }

        // Close is the default button, so pressing Enter cancels instead of deactivating.
        var confirm = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "Deaktivirati licencu na ovom uređaju?",
            Content = "Licenca će biti deaktivirana na serveru i obrisana s ovog uređaja. Lokalni sef ostaje dostupan.",
            PrimaryButtonText = "Deaktiviraj",
            CloseButtonText = "Odustani",
            DefaultButton = ContentDialogButton.Close
        };
        // Any result other than Primary aborts with nothing changed and the buttons untouched.
        if (await confirm.ShowLocalizedAsync() != ContentDialogResult.Primary)
        {
            return;
        }

        SetLicenseButtonsEnabled(false);
        try
        {
            await AppServices.Current.LicenseManager.DeactivateAsync(session);
            await RefreshLicenseStatusAsync(session);
            ShowStatus("Licenca je deaktivirana na ovom uređaju.", InfoBarSeverity.Success);
        }
        catch (Exception exception) when (IsExpectedLicenseException(exception))
        {
            ShowStatus(exception.Message, InfoBarSeverity.Error);
            await RefreshLicenseStatusAsync(session);
        }
        finally
        {
            ActivateLicenseButton.IsEnabled = true;
            RefreshLicenseButton.IsEnabled = true;
        }

    }

    /// <summary>
    /// Opens the license portal with the default URI handler. A false result from the launcher
    /// becomes an error banner.
    /// </summary>
    private async void OpenLicensePortalButton_OnClick(object sender, RoutedEventArgs e)
    {
        var opened = await Windows.System.Launcher.LaunchUriAsync(new Uri("https://portal.vendor.example/account/licenses"));
        if (!opened) ShowStatus("Nije moguće otvoriti portal za licence.", InfoBarSeverity.Error);
    }

    /// <summary>
    /// Passing true turns on only activate and refresh. Deactivate is switched off on false but
    /// never switched back on here, because its state depends on the license and
    /// RefreshLicenseStatusAsync sets it.
    /// </summary>
    private void SetLicenseButtonsEnabled(bool enabled)
    {
        ActivateLicenseButton.IsEnabled = enabled;
        RefreshLicenseButton.IsEnabled = enabled;
        if (!enabled)
        {
            DeactivateLicenseButton.IsEnabled = false;
        }
    }

    /// <summary>
    /// Lists the exception types that the license handlers show as a banner message. HttpClient
    /// reports timeouts as TaskCanceledException, so timeouts land here too. Any other type is not
    /// matched by these catch filters.
    /// </summary>
    private static bool IsExpectedLicenseException(Exception exception)
        => exception is LicenseActivationException
            or HttpRequestException
            or TaskCanceledException
            or IOException
            or InvalidDataException
            or CryptographicException;

    /// <summary>
    /// Lets the user pick an image, converts it to avatar PNG bytes, saves them on the account and
    /// redraws both avatar images.
    /// </summary>
    private async void ChooseAvatarButton_OnClick(object sender, RoutedEventArgs e)
    {
        HideStatus();
        var session = AppServices.Current.Session;
        if (session is null || session.IsDisposed)
        {
            ((MainWindow)App.Window).NavigateToUnlock();
            return;
        }

        StorageFile? file;
        try
        {
            // Creating and showing the picker sit inside the try because either can fail with COM,
            // access or state errors, which become a banner.
            var picker = new FileOpenPicker
            {
                SuggestedStartLocation = PickerLocationId.PicturesLibrary,
                ViewMode = PickerViewMode.Thumbnail
            };

            // Only these four extensions are offered in the picker.
            foreach (var extension in new[] { ".png", ".jpg", ".jpeg", ".bmp" })
            {
                picker.FileTypeFilter.Add(extension);
            }

            // In a desktop WinUI app a picker has no owner window until InitializeWithWindow ties
            // it to one. Without this call, showing the picker fails.
            InitializeWithWindow.Initialize(picker, App.WindowHandle);

            file = await picker.PickSingleFileAsync();
        }
        catch (Exception exception) when (exception is InvalidOperationException
                                              or UnauthorizedAccessException
                                              or COMException)
        {
            ShowStatus(exception.Message, InfoBarSeverity.Error);
            return;
        }

        // Null means the user cancelled the picker, so nothing is changed.
        if (file is null)
        {
            return;
        }

        ChooseAvatarButton.IsEnabled = false;
        // Declared outside the try so the finally block can wipe the generated bytes however the
        // try ends.
        byte[]? avatar = null;
        try
        {
            avatar = await ProfileAvatarImageService.CreateAvatarPngAsync(file);
            await AppServices.Current.AccountService.UpdateAvatarAsync(session, avatar);
            // The redraw reads session.Profile.Avatar, so what is shown is what the account
            // service stored.
            await ApplyAvatarAsync(session.Profile.Avatar);
            ((MainWindow)App.Window).ResetActivity();
            ShowStatus("Profilna slika je sačuvana.", InfoBarSeverity.Success);
        }
        catch (Exception exception) when (exception is ArgumentException
                                              or InvalidDataException
                                              or InvalidOperationException
                                              or IOException
                                              or UnauthorizedAccessException
                                              or COMException)
        {
                // Avatar failures are also written to the diagnostic log under this tag before
                // they are shown.
                App.WriteStartupDiagnostic("Settings.ProfileAvatar", exception);
            ShowStatus(exception.Message, InfoBarSeverity.Error);
        }
        finally
        {
            if (avatar is not null)
            {
                // Overwrites the PNG bytes with zeros once saving has finished or failed.
                CryptographicOperations.ZeroMemory(avatar);
            }

            ChooseAvatarButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Removes the avatar from the local profile after confirmation, then redraws with no image.
    /// </summary>
    private async void RemoveAvatarButton_OnClick(object sender, RoutedEventArgs e)
    {
        HideStatus();
        var session = AppServices.Current.Session;
        if (session is null || session.IsDisposed)
        {
            ((MainWindow)App.Window).NavigateToUnlock();
            return;
        }

        var confirmDialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "Ukloniti profilnu sliku?",
            Content = "Profilna slika bit će uklonjena samo iz lokalnog šifriranog profila.",
            PrimaryButtonText = "Ukloni sliku",
            CloseButtonText = "Odustani",
            DefaultButton = ContentDialogButton.Close
        };
        if (await confirmDialog.ShowLocalizedAsync() != ContentDialogResult.Primary)
        {
            return;
        }

        // On success the button is not turned back on here. ApplyAvatarAsync(null) sets it from
        // the avatar length, which is false for null.
        RemoveAvatarButton.IsEnabled = false;
        try
        {
            await AppServices.Current.AccountService.UpdateAvatarAsync(session, null);
            await ApplyAvatarAsync(null);
            ((MainWindow)App.Window).ResetActivity();
            ShowStatus("Profilna slika je uklonjena.", InfoBarSeverity.Success);
        }
        catch (Exception exception) when (exception is ArgumentException
                                              or InvalidDataException
                                              or InvalidOperationException
                                              or IOException
                                              or CryptographicException)
        {
            ShowStatus(exception.Message, InfoBarSeverity.Error);
            // On failure the avatar is unchanged, so removal is offered again.
            RemoveAvatarButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Decodes the avatar bytes into one bitmap shared by the account card and the profile summary.
    /// Null, empty or undecodable bytes show the fallback icons instead.
    /// </summary>
    private async Task ApplyAvatarAsync(byte[]? avatar)
    {
        BitmapImage? bitmap = null;
        try
        {
            // Decode errors of the three listed types are swallowed. The bitmap then stays null
            // and the fallback icons show.
            bitmap = await ProfileAvatarImageService.CreateBitmapAsync(avatar, 96);
        }
        catch (Exception exception) when (exception is ArgumentException
                                              or InvalidDataException
                                              or COMException)
        {
        }

        AccountAvatarImage.Source = bitmap;
        AccountAvatarImage.Visibility = bitmap is null ? Visibility.Collapsed : Visibility.Visible;
        AccountAvatarFallbackIcon.Visibility = bitmap is null ? Visibility.Visible : Visibility.Collapsed;
        ProfileSummaryAvatarImage.Source = bitmap;
        ProfileSummaryAvatarImage.Visibility = bitmap is null ? Visibility.Collapsed : Visibility.Visible;
        ProfileSummaryAvatarFallbackIcon.Visibility = bitmap is null ? Visibility.Visible : Visibility.Collapsed;
        // Removal depends on the bytes, not on whether decoding worked. A null avatar gives null >
        // 0, which is false, while a non-empty but undecodable avatar still enables removal.
        RemoveAvatarButton.IsEnabled = avatar?.Length > 0;
    }

    /// <summary>
    /// The provider status message goes through LanguageManager.Text before display. The system
    /// passkey settings can be opened only when the platform supports passkeys and the provider is
    /// registered.
    /// </summary>
    private void RefreshPasskeyProviderStatus()
    {
        var status = PasskeyProviderStatusService.GetStatus();
        PasskeyProviderStatusText.Text = LanguageManager.Text(status.Message);
        OpenPasskeySettingsButton.IsEnabled = status.PlatformSupported && status.ProviderRegistered;
    }

    private async void OpenPasskeySettingsButton_OnClick(object sender, RoutedEventArgs e)
    {
        // This ms-settings URI opens the Windows Settings page for passkey options. A false result
        // from the launcher becomes an error banner.
        var opened = await Windows.System.Launcher.LaunchUriAsync(new Uri("ms-settings:passkeys-advancedoptions"));
        if (!opened) ShowStatus("Windows nije mogao otvoriti Passkey postavke.", InfoBarSeverity.Error);
    }

    /// <summary>
    /// Re-reads the provider status on demand, for example after the user has changed it in Windows
    /// Settings.
    /// </summary>
    private void RefreshPasskeyStatusButton_OnClick(object sender, RoutedEventArgs e)
        => RefreshPasskeyProviderStatus();

    /// <summary>
    /// Reads the device's Windows Hello state without a session and updates _windowsHelloEnabled
    /// and the toggle. The toggle stays enabled while Hello is on, so it can be turned off;
    /// otherwise it is enabled only when Hello is available. If the read fails, the toggle is
    /// disabled and the cached flag keeps its old value.
    /// </summary>
    private async Task RefreshWindowsHelloStatusAsync()
    {
        try
        {
            var status = await AppServices.Current.AccountService.GetWindowsHelloStatusAsync();
            _windowsHelloEnabled = status.IsEnabled;
            WindowsHelloStatusText.Text = status.IsEnabled
                ? LanguageManager.Format("Uključeno od {0:g}", status.EnabledAt?.ToLocalTime())
                : LanguageManager.Text(status.Message);
            ToggleWindowsHelloButton.Content = status.IsEnabled
                ? LanguageManager.Text("Isključi Windows Hello")
                : LanguageManager.Text("Uključi Windows Hello");
            ToggleWindowsHelloButton.IsEnabled = status.IsEnabled || status.IsAvailable;
        }
        catch (Exception exception) when (exception is IOException
                                              or InvalidDataException
                                              or CryptographicException)
        {
            WindowsHelloStatusText.Text = LanguageManager.Text("Status nije moguće učitati");
            ToggleWindowsHelloButton.IsEnabled = false;
            ShowStatus(exception.Message, InfoBarSeverity.Error);
        }
    }

    /// <summary>
    /// Shows the disable or the enable dialog depending on the cached Hello state, then re-reads
    /// the status.
    /// </summary>
    private async void ToggleWindowsHelloButton_OnClick(object sender, RoutedEventArgs e)
    {
        HideStatus();
        var session = AppServices.Current.Session;
        if (session is null || session.IsDisposed)
        {
            ((MainWindow)App.Window).NavigateToUnlock();
            return;
        }

        // Disabled for the whole dialog flow. On success, RefreshWindowsHelloStatusAsync decides
        // the button's final state.
        ToggleWindowsHelloButton.IsEnabled = false;
        try
        {
            if (_windowsHelloEnabled)
            {
                await ShowDisableWindowsHelloDialogAsync(session);
            }
            else
            {
                await ShowEnableWindowsHelloDialogAsync(session);
            }

            // Runs after either dialog, including when the user cancelled, so the label and the
            // toggle match the stored state.
            await RefreshWindowsHelloStatusAsync();
        }
        catch (Exception exception) when (exception is InvalidCredentialException
                                              or InvalidOperationException
                                              or InvalidDataException
                                              or IOException
                                              or CryptographicException)
        {
            ShowStatus(exception.Message, InfoBarSeverity.Error);
            // Only here: after a reload, the refreshed status decides whether the button is usable.
            ToggleWindowsHelloButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Asks for consent, then enables Hello. Cancelling returns without a banner, and errors from
    /// EnableWindowsHelloAsync go up to the toggle handler's catch.
    /// </summary>
    private async Task ShowEnableWindowsHelloDialogAsync(LocalAccountSession session)
    {
        var consent = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "Uključiti Windows Hello?",
            Content = "Windows će kreirati neizvozivi ključ vezan za ovaj uređaj i korisnički račun. Windows Hello tada zamjenjuje master lozinku i Authenticator kod samo za lokalno otključavanje. Master lozinka ostaje dostupna kao rezervna opcija.",
            PrimaryButtonText = "Uključi",
            CloseButtonText = "Odustani",
            DefaultButton = ContentDialogButton.Primary
        };
        if (await consent.ShowLocalizedAsync() != ContentDialogResult.Primary)
        {
            return;
        }

        await AppServices.Current.AccountService.EnableWindowsHelloAsync(session);
        ShowStatus("Windows Hello je uključen.", InfoBarSeverity.Success);
    }

    /// <summary>
    /// Disabling requires the current master password, collected in a dialog built here. The
    /// password is checked only after the dialog has closed, so a wrong password cannot be retried
    /// in place: the exception reaches the toggle handler and the dialog is already gone.
    /// </summary>
    private async Task ShowDisableWindowsHelloDialogAsync(LocalAccountSession session)
    {
        var passwordBox = new PasswordBox
        {
            Header = "Trenutna master lozinka",
            PasswordRevealMode = PasswordRevealMode.Peek,
            MaxLength = 256
        };
        var panel = new StackPanel { Spacing = 12 };
        panel.Children.Add(new TextBlock
        {
            Text = "Za uklanjanje Windows Hello ključa potvrdite master lozinku.",
            TextWrapping = TextWrapping.Wrap
        });
        panel.Children.Add(passwordBox);
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "Isključiti Windows Hello?",
            Content = panel,
            PrimaryButtonText = "Isključi",
            CloseButtonText = "Odustani",
            DefaultButton = ContentDialogButton.Primary
        };
        if (await dialog.ShowLocalizedAsync() != ContentDialogResult.Primary)
        {
            return;
        }

        await AppServices.Current.AccountService.DisableWindowsHelloAsync(session, passwordBox.Password);
        // The box is cleared only after a successful disable.
        passwordBox.Password = string.Empty;
        ShowStatus("Windows Hello je isključen.", InfoBarSeverity.Success);
    }

    /// <summary>
    /// On success the toggle is always enabled. On failure only the text and the banner change, and
    /// the toggle handler's finally turns the button back on anyway.
    /// </summary>
    private async Task RefreshTwoFactorStatusAsync(LocalAccountSession session)
    {
        try
        {
            var status = await AppServices.Current.AccountService.GetTwoFactorStatusAsync(session);
            _twoFactorEnabled = status.IsEnabled;
            TwoFactorStatusText.Text = status.IsEnabled
                ? LanguageManager.Format("Uključeno od {0:g}", status.EnabledAt?.ToLocalTime())
                : LanguageManager.Text("Isključeno");
            ToggleTwoFactorButton.Content = status.IsEnabled
                ? LanguageManager.Text("Isključi 2FA")
                : LanguageManager.Text("Uključi 2FA");
            ToggleTwoFactorButton.IsEnabled = true;
        }
        catch (Exception exception) when (exception is IOException
                                              or InvalidDataException
                                              or CryptographicException)
        {
            TwoFactorStatusText.Text = LanguageManager.Text("Status nije moguće učitati");
            ShowStatus(exception.Message, InfoBarSeverity.Error);
        }
    }

    /// <summary>
    /// Opens the disable or the enable dialog depending on the cached 2FA state, then re-reads the
    /// status.
    /// </summary>
    private async void ToggleTwoFactorButton_OnClick(object sender, RoutedEventArgs e)
    {
        HideStatus();
        var session = AppServices.Current.Session;
        if (session is null || session.IsDisposed)
        {
            ((MainWindow)App.Window).NavigateToUnlock();
            return;
        }

        ToggleTwoFactorButton.IsEnabled = false;
        try
        {
            // The direction comes from the cached state of the last refresh, not from a fresh
            // read.
            if (_twoFactorEnabled)
            {
                await ShowDisableTwoFactorDialogAsync(session);
            }
            else
            {
                await ShowEnableTwoFactorDialogAsync(session);
            }

            // Runs whether the dialog was confirmed or cancelled.
            await RefreshTwoFactorStatusAsync(session);
        }
        catch (Exception exception) when (exception is InvalidCredentialException
                                              or InvalidOperationException
                                              or IOException
                                              or CryptographicException)
        {
            ShowStatus(exception.Message, InfoBarSeverity.Error);
        }
        finally
        {
            // Unlike the Windows Hello toggle, this button is always turned back on, even when the
            // refresh failed.
            ToggleTwoFactorButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// BeginTwoFactorEnrollment produces the secret, the provisioning URI and the recovery codes.
    /// Nothing is turned on until ConfirmTwoFactorEnrollmentAsync accepts a code inside the
    /// dialog's Closing handler, and the recovery codes are shown only after that succeeds.
    /// </summary>
    private async Task ShowEnableTwoFactorDialogAsync(LocalAccountSession session)
    {
        var enrollment = AppServices.Current.AccountService.BeginTwoFactorEnrollment(session);
        var codeBox = new TextBox
        {
            Header = "Kod iz authenticator aplikacije",
            PlaceholderText = "000000",
            MaxLength = 6
        };
        // The error is shown inside the dialog because the dialog stays open after a rejected
        // code.
        var errorBar = new InfoBar
        {
            Severity = InfoBarSeverity.Error,
            IsOpen = false
        };
        // The QR image encodes the provisioning URI, and the same secret is also printed below as
        // text for manual entry.
        var qrImage = new Image
        {
            Width = 230,
            Height = 230,
            HorizontalAlignment = HorizontalAlignment.Center,
            Source = await CreateQrBitmapAsync(enrollment.ProvisioningUri)
        };

        var content = new StackPanel { Spacing = 12, Width = 430 };
        content.Children.Add(new TextBlock
        {
            Text = "1. Skenirajte QR kod aplikacijom Google Authenticator ili Microsoft Authenticator.\n2. Unesite prikazani šestocifreni kod da završite uključivanje.",
            TextWrapping = TextWrapping.Wrap
        });
        content.Children.Add(qrImage);
        content.Children.Add(new TextBlock
        {
            Text = $"Ručni ključ: {enrollment.SecretBase32}",
            FontFamily = new FontFamily("Cascadia Mono"),
            TextWrapping = TextWrapping.Wrap
        });
        content.Children.Add(codeBox);
        content.Children.Add(errorBar);

        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "Uključi dvofaktorsku autentifikaciju",
            Content = content,
            PrimaryButtonText = "Potvrdi i uključi",
            CloseButtonText = "Odustani",
            DefaultButton = ContentDialogButton.Primary
        };
        // Set inside the Closing handler and read after ShowLocalizedAsync returns, to tell a
        // confirmed close from a cancel.
        var confirmed = false;
        dialog.Closing += async (_, args) =>
        {
            // Closing with the close button or Escape gives a result other than Primary, so the
            // dialog closes without checking the code.
            if (args.Result != ContentDialogResult.Primary)
            {
                return;
            }

            // The handler awaits, so a deferral holds the dialog until Complete is called. Without
            // it, the dialog would close before the check finished and setting Cancel would come
            // too late.
            var deferral = args.GetDeferral();
            try
            {
                await AppServices.Current.AccountService.ConfirmTwoFactorEnrollmentAsync(
                    session,
                    enrollment,
                    codeBox.Text);
                confirmed = true;
            }
            catch (Exception exception) when (exception is InvalidCredentialException
                                                  or InvalidOperationException
                                                  or IOException
                                                  or InvalidDataException
                                                  or CryptographicException)
            {
                // Cancelling the close keeps the dialog open for another try. The error goes to
                // the inline bar, and the code is selected so typing replaces it.
                args.Cancel = true;
                errorBar.Message = exception.Message;
                errorBar.IsOpen = true;
                codeBox.SelectAll();
            }
            finally
            {
                // Complete runs on every path, so the dialog never stays waiting on the deferral.
                deferral.Complete();
            }
        };
        await dialog.ShowLocalizedAsync();
        if (!confirmed)
        {
            return;
        }

        // The codes come from the enrollment object created before confirmation and are shown once
        // here.
        await ShowTwoFactorRecoveryCodesAsync(enrollment.RecoveryCodes);
        ShowStatus("Dvofaktorska autentifikacija je uključena.", InfoBarSeverity.Success);
    }

    /// <summary>
    /// Shows the recovery codes one per line in a read-only box. The primary button copies them
    /// through SensitiveClipboardService, using the clipboard clear delay from preferences, and
    /// like any primary button it also closes the dialog. The close button leaves without copying.
    /// </summary>
    private async Task ShowTwoFactorRecoveryCodesAsync(IReadOnlyList<string> recoveryCodes)
    {
        var codes = string.Join(Environment.NewLine, recoveryCodes);
        var codesBox = new TextBox
        {
            Text = codes,
            IsReadOnly = true,
            AcceptsReturn = true,
            Height = 260,
            FontFamily = new FontFamily("Cascadia Mono")
        };
        var content = new StackPanel { Spacing = 12, Width = 430 };
        content.Children.Add(new InfoBar
        {
            IsOpen = true,
            IsClosable = false,
            Severity = InfoBarSeverity.Warning,
            Message = "Sačuvajte ove jednokratne kodove izvan računara. Poslije zatvaranja više ih nećemo prikazati."
        });
        content.Children.Add(codesBox);
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "2FA recovery kodovi",
            Content = content,
            PrimaryButtonText = "Kopiraj kodove",
            CloseButtonText = "Završeno",
            DefaultButton = ContentDialogButton.Close
        };
        if (await dialog.ShowLocalizedAsync() == ContentDialogResult.Primary)
        {
            SensitiveClipboardService.Copy(
                codes,
                AppServices.Current.Preferences.ClipboardClearSeconds);
        }
    }

    /// <summary>
    /// Asks for the master password and a code, and runs the check in Closing just as enrollment
    /// does, so wrong input keeps the dialog open. The code box allows 32 characters, more than the
    /// six-character enrollment box, since this box takes either kind of code.
    /// </summary>
    private async Task ShowDisableTwoFactorDialogAsync(LocalAccountSession session)
    {
        var passwordBox = new PasswordBox
        {
            Header = "Trenutna master lozinka",
            PasswordRevealMode = PasswordRevealMode.Peek,
            MaxLength = 256
        };
        var codeBox = new TextBox
        {
            Header = "2FA ili recovery kod",
            PlaceholderText = "000000",
            MaxLength = 32
        };
        var errorBar = new InfoBar
        {
            Severity = InfoBarSeverity.Error,
            IsOpen = false
        };

        var content = new StackPanel { Spacing = 12, Width = 420 };
        content.Children.Add(new TextBlock
        {
            Text = "Za isključivanje unesite oba faktora. Nakon toga prijava će ponovo tražiti samo master lozinku.",
            TextWrapping = TextWrapping.Wrap
        });
        content.Children.Add(passwordBox);
        content.Children.Add(codeBox);
        content.Children.Add(errorBar);

        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "Isključi dvofaktorsku autentifikaciju",
            Content = content,
            PrimaryButtonText = "Isključi 2FA",
            CloseButtonText = "Odustani",
            DefaultButton = ContentDialogButton.Close
        };
        var disabled = false;
        dialog.Closing += async (_, args) =>
        {
            if (args.Result != ContentDialogResult.Primary)
            {
                return;
            }

            var deferral = args.GetDeferral();
            try
            {
                await AppServices.Current.AccountService.DisableTwoFactorAsync(
                    session,
                    passwordBox.Password,
                    codeBox.Text);
                disabled = true;
                // The password box is cleared only on success. On failure it keeps its text for a
                // retry while the code is selected.
                passwordBox.Password = string.Empty;
            }
            catch (Exception exception) when (exception is InvalidCredentialException
                                                  or InvalidOperationException
                                                  or IOException
                                                  or InvalidDataException
                                                  or CryptographicException)
            {
                args.Cancel = true;
                errorBar.Message = exception.Message;
                errorBar.IsOpen = true;
                codeBox.SelectAll();
            }
            finally
            {
                deferral.Complete();
            }
        };
        await dialog.ShowLocalizedAsync();
        if (disabled)
        {
            ShowStatus("Dvofaktorska autentifikacija je isključena.", InfoBarSeverity.Success);
        }
    }

    /// <summary>
    /// Renders the value as a QR PNG with error correction level Q, which under the QR standard
    /// recovers roughly a quarter of damaged codewords. It uses 8 pixels per module and a
    /// quiet-zone border, then loads the PNG into a BitmapImage.
    /// </summary>
    private static async Task<BitmapImage> CreateQrBitmapAsync(string value)
    {
        using var qrData = QRCodeGenerator.GenerateQrCode(value, QRCodeGenerator.ECCLevel.Q);
        using var qrCode = new PngByteQRCode(qrData);
        var png = qrCode.GetGraphic(8, drawQuietZones: true);
        try
        {
            // The PNG goes through an in-memory WinRT stream because BitmapImage.SetSource takes
            // an IRandomAccessStream.
            using var stream = new InMemoryRandomAccessStream();
            using (var writer = new DataWriter(stream))
            {
                writer.WriteBytes(png);
                await writer.StoreAsync();
                await writer.FlushAsync();
                // Detaching keeps the stream open when the writer is disposed at the end of this
                // block. Without it, disposing the writer would close the stream before SetSource
                // reads it.
                writer.DetachStream();
            }
            // Writing leaves the position at the end, so rewinding lets SetSource read from the
            // first byte.
            stream.Seek(0);
            var image = new BitmapImage();
            image.SetSource(stream);
            return image;
        }
        finally
        {
            // The PNG bytes encode the enrollment value, so the managed buffer is wiped whether
            // loading succeeded or failed.
            CryptographicOperations.ZeroMemory(png);
        }
    }

    /// <summary>
    /// The new password and its confirmation are compared ordinally, so every character, including
    /// case, must match. This check comes before the session check and before any service call.
    /// </summary>
    private async void ChangePasswordButton_OnClick(object sender, RoutedEventArgs e)
    {
        HideStatus();

        if (!string.Equals(
                NewPasswordBox.Password,
                ConfirmPasswordBox.Password,
                StringComparison.Ordinal))
        {
            ShowStatus("Nove master lozinke se ne podudaraju.", InfoBarSeverity.Error);
            return;
        }

        var session = AppServices.Current.Session;
        if (session is null || session.IsDisposed)
        {
            ((MainWindow)App.Window).NavigateToUnlock();
            return;
        }

        ChangePasswordButton.IsEnabled = false;
        try
        {
            await AppServices.Current.AccountService.ChangeMasterPasswordAsync(
                session,
                CurrentPasswordBox.Password,
                NewPasswordBox.Password);

            // All three boxes are cleared only after success. On failure they keep their text.
            CurrentPasswordBox.Password = string.Empty;
            NewPasswordBox.Password = string.Empty;
            ConfirmPasswordBox.Password = string.Empty;
            ShowStatus("Master lozinka je uspješno promijenjena.", InfoBarSeverity.Success);
        }
        catch (Exception exception) when (exception is InvalidCredentialException
                                              or ArgumentException
                                              or InvalidOperationException)
        {
            ShowStatus(exception.Message, InfoBarSeverity.Error);
        }
        finally
        {
            ChangePasswordButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Replaces the active recovery code. The new code is shown in the panel and kept in
    /// _newRecoveryCode for the copy button.
    /// </summary>
    private async void RotateRecoveryButton_OnClick(object sender, RoutedEventArgs e)
    {
        HideStatus();
        var session = AppServices.Current.Session;
        if (session is null || session.IsDisposed)
        {
            ((MainWindow)App.Window).NavigateToUnlock();
            return;
        }

        RotateRecoveryButton.IsEnabled = false;
        try
        {
            _newRecoveryCode = await AppServices.Current.AccountService.RotateRecoveryCodeAsync(session);
            NewRecoveryCodeBox.Text = _newRecoveryCode;
            NewRecoveryPanel.Visibility = Visibility.Visible;
            ShowStatus("Novi recovery kod je aktivan. Stari kod više ne radi.", InfoBarSeverity.Warning);
        }
        catch (Exception exception) when (exception is InvalidOperationException or IOException)
        {
            ShowStatus(exception.Message, InfoBarSeverity.Error);
        }
        finally
        {
            RotateRecoveryButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Does nothing until a rotation has succeeded on this page instance.
    /// </summary>
    private void CopyRecoveryButton_OnClick(object sender, RoutedEventArgs e)
    {
        if (!string.IsNullOrEmpty(_newRecoveryCode))
        {
            SensitiveClipboardService.Copy(
                _newRecoveryCode,
                AppServices.Current.Preferences.ClipboardClearSeconds);
        }
    }

    /// <summary>
    /// All data loading happens in the Loaded handler, not in the constructor.
    /// </summary>
    public SettingsPage()
    {
        InitializeComponent();
        // Loaded can fire again when the page re-enters the visual tree, and the handler rebuilds
        // the page each time it does.
        Loaded += SettingsPage_OnLoaded;
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // The as cast turns any non-string parameter into null, which means no section was
        // requested.
        _requestedSection = e.Parameter as string;
    }

    /// <summary>
    /// Fills every section from the session and the preferences, reads the remote and device
    /// states, and then opens the requested section, if any.
    /// </summary>
    private async void SettingsPage_OnLoaded(object sender, RoutedEventArgs e)
    {
        var services = AppServices.Current;
        var session = services.Session;
        if (session is null || session.IsDisposed)
        {
            ((MainWindow)App.Window).NavigateToUnlock();
            return;
        }

        DisplayNameBox.Text = session.Profile.DisplayName;
        // Email is optional on the profile. A localized placeholder is shown when it is null.
        EmailBox.Text = session.Profile.Email ?? LanguageManager.Text("Nije uneseno");
        ProfileSummaryText.Text = session.Profile.DisplayName;
        await ApplyAvatarAsync(session.Profile.Avatar);

        DataLocationText.Text = services.DataDirectory;
        // This path must stay identical to the one OpenLogsFolderButton_OnClick builds again.
        var logDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "PRITABEX",
            "Logs");
        LogsLocationText.Text = logDirectory;
        // The informational version may carry build metadata after a '+'. Split with a count of 2
        // keeps only the part before it; for example, "2.4.0+build7" becomes "2.4.0".
        var informationalVersion = typeof(SettingsPage).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?
            .InformationalVersion
            ?.Split('+', 2)[0];
        // Falls back to the assembly version and then to the literal "1.0.0" when neither
        // attribute gives a value.
        var appVersion = informationalVersion ?? typeof(SettingsPage).Assembly.GetName().Version?.ToString() ?? "1.0.0";
        AppVersionText.Text = LanguageManager.Format("Verzija {0} · {1}", appVersion, RuntimeInformation.ProcessArchitecture);
        // Integer preferences are matched by their ToString text against the item tags, so
        // AutoLockMinutes 5 selects the item tagged "5". If no item matches, nothing is selected,
        // and a later save fails in GetSelectedTag.
        SelectByTag(AutoLockComboBox, services.Preferences.AutoLockMinutes.ToString());
        SelectByTag(ClipboardComboBox, services.Preferences.ClipboardClearSeconds.ToString());
        SelectThemeOption(services.Preferences.Theme);
        // The list is cleared before it is refilled so that a repeated Loaded does not duplicate
        // the entries.
        LanguageComboBox.Items.Clear();
        foreach (var language in LanguageManager.SupportedLanguages)
        {
            LanguageComboBox.Items.Add(new ComboBoxItem { Tag = language.Code, Content = language.DisplayName });
        }

        SelectByTag(LanguageComboBox, LanguageManager.CurrentLanguage);
        CrashReportTitleText.Text = LanguageManager.Text("Izvještaji o rušenju");
        CrashReportDescriptionText.Text = LanguageManager.Text("Odaberite hoće li PRITABEX pitati prije slanja anonimnog tehničkog izvještaja. Tajne i sadržaj trezora nikada se ne šalju.");
        CrashReportComboBox.Items.Clear();
        // The tags are enum member names, which SavePreferencesAsync turns back into values with
        // Enum.Parse.
        CrashReportComboBox.Items.Add(new ComboBoxItem { Tag = CrashReportPreference.Ask.ToString(), Content = LanguageManager.Text("Pitaj prije slanja") });
        CrashReportComboBox.Items.Add(new ComboBoxItem { Tag = CrashReportPreference.AlwaysSendAnonymous.ToString(), Content = LanguageManager.Text("Uvijek pošalji anonimno") });
        CrashReportComboBox.Items.Add(new ComboBoxItem { Tag = CrashReportPreference.NeverSend.ToString(), Content = LanguageManager.Text("Nikada ne šalji") });
        SelectByTag(CrashReportComboBox, services.Preferences.CrashReports.ToString());
        RefreshBrowserIntegrationStatus();
        // The passkey status is read only when the feature flag is on.
        if (ProductFeatures.PasskeysEnabled)
        {
            RefreshPasskeyProviderStatus();
        }

        var pairedDevices = await services.DeviceSyncService.GetDevicesAsync(session);
        // Counts of 0 and 1 get their own wording; every larger count uses the formatted plural.
        PairedDeviceStatusText.Text = pairedDevices.Count switch
        {
            0 => LanguageManager.Text("Nema uparenih uređaja."),
            1 => LanguageManager.Text("Uparen je 1 uređaj."),
            _ => LanguageManager.Format("Upareno je {0} uređaja.", pairedDevices.Count)
        };
        // The three status reads are started together and awaited as a group. The 2FA and Windows
        // Hello reads handle their own expected errors, while the license read has no catch.
        await Task.WhenAll(
            RefreshTwoFactorStatusAsync(session),
            RefreshWindowsHelloStatusAsync(),
            RefreshLicenseStatusAsync(session));
        // The request is used once; clearing the field keeps a later Loaded from jumping back to
        // it.
        if (!string.IsNullOrWhiteSpace(_requestedSection))
        {
            var requestedSection = _requestedSection;
            _requestedSection = null;
            // The tag must equal a navigation item's Tag exactly, using ordinal comparison. An
            // unknown tag leaves the current selection as it is.
            if (SettingsNavigation.MenuItems.OfType<NavigationViewItem>()
                    .FirstOrDefault(item => string.Equals(item.Tag?.ToString(), requestedSection, StringComparison.Ordinal)) is { } requestedItem)
            {
                SettingsNavigation.SelectedItem = requestedItem;
                // Called directly so the section is shown without relying on the SelectionChanged
                // handler.
                SelectSettingsSection(requestedSection);
            }
        }
    }

    /// <summary>
    /// Only items whose Tag is a string switch sections; any other selection is ignored.
    /// </summary>
    private void SettingsNavigation_OnSelectionChanged(
        NavigationView sender,
        NavigationViewSelectionChangedEventArgs args)
    {
        if (args.SelectedItemContainer is NavigationViewItem { Tag: string section })
        {
            SelectSettingsSection(section);
        }
    }

    /// <summary>
    /// Collapses all nine sections, sets the title and description, and then shows one section. The
    /// tags in the title switch and in the visibility switch must match each other and the XAML
    /// item tags. Any unknown tag falls to the general section in both switches.
    /// </summary>
    private void SelectSettingsSection(string section)
    {
        GeneralSection.Visibility = Visibility.Collapsed;
        SecuritySection.Visibility = Visibility.Collapsed;
        LicenseSection.Visibility = Visibility.Collapsed;
        AppearanceSection.Visibility = Visibility.Collapsed;
        AutofillSection.Visibility = Visibility.Collapsed;
        BackupSection.Visibility = Visibility.Collapsed;
        SyncSection.Visibility = Visibility.Collapsed;
        AdvancedSection.Visibility = Visibility.Collapsed;
        AboutSection.Visibility = Visibility.Collapsed;

        (SettingsSectionTitle.Text, SettingsSectionDescription.Text) = section switch
        {
            "security" => (LanguageManager.Text("Sigurnost"), LanguageManager.Text("Otključavanje, 2FA, zaključavanje i zaštita osjetljivih podataka.")),
            "license" => (LanguageManager.Text("Licenca"), LanguageManager.Text("Aktivacija PRITABEX Pro licence i upravljanje ovim uređajem.")),
            "appearance" => (LanguageManager.Text("Izgled i jezik"), LanguageManager.Text("Prilagodite temu i jezik korisničkog interfejsa.")),
            "autofill" => (LanguageManager.Text("Automatski unos"), LanguageManager.Text("Sigurno povezivanje s podržanim preglednicima.")),
            "backup" => (LanguageManager.Text("Backup i prijenos"), LanguageManager.Text("Šifrirane sigurnosne kopije te kontrolirani uvoz i izvoz.")),
            "sync" => (LanguageManager.Text("LAN sinhronizacija"), LanguageManager.Text("Uparivanje i end-to-end šifrirana razmjena unutar lokalne mreže.")),
            "advanced" => (LanguageManager.Text("Napredno"), LanguageManager.Text("Lokacije podataka i dijagnostika aplikacije.")),
            "about" => (LanguageManager.Text("O aplikaciji"), LanguageManager.Text("Verzija, arhitektura i načela privatnosti proizvoda.")),
            _ => (LanguageManager.Text("Opće"), LanguageManager.Text("Lokalni račun i osnovno ponašanje aplikacije."))
        };

        switch (section)
        {
            case "security": SecuritySection.Visibility = Visibility.Visible; break;
            case "license": LicenseSection.Visibility = Visibility.Visible; break;
            case "appearance": AppearanceSection.Visibility = Visibility.Visible; break;
            case "autofill": AutofillSection.Visibility = Visibility.Visible; break;
            case "backup": BackupSection.Visibility = Visibility.Visible; break;
            case "sync": SyncSection.Visibility = Visibility.Visible; break;
            case "advanced": AdvancedSection.Visibility = Visibility.Visible; break;
            case "about": AboutSection.Visibility = Visibility.Visible; break;
            default: GeneralSection.Visibility = Visibility.Visible; break;
        }
    }

    /// <summary>
    /// The button is disabled while the update check runs and turned back on in finally, even if
    /// the check throws.
    /// </summary>
    private async void CheckForUpdatesButton_OnClick(object sender, RoutedEventArgs e)
    {
        CheckForUpdatesButton.IsEnabled = false;
        try
        {
            await AppServices.Current.UpdateCoordinator.CheckAndNotifyAsync(XamlRoot, true);
        }
        finally
        {
            CheckForUpdatesButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Exports an encrypted backup to a chosen file with a new backup password, then marks the
    /// backup step of the first-run checklist as done.
    /// </summary>
    private async void CreateBackupButton_OnClick(object sender, RoutedEventArgs e)
    {
        HideStatus();
        var session = AppServices.Current.Session;
        if (session is null || session.IsDisposed)
        {
            ((MainWindow)App.Window).NavigateToUnlock();
            return;
        }
        // A null or blank path means the save picker was cancelled.
        var destinationPath = await BackupUiService.PickBackupDestinationAsync();
        if (string.IsNullOrWhiteSpace(destinationPath))
        {
            return;
        }

        var password = await BackupUiService.RequestNewBackupPasswordAsync(XamlRoot);
        // Null means the password dialog was cancelled.
        if (password is null)
        {
            return;
        }

        // Both backup buttons are disabled so that an export and a restore cannot overlap.
        CreateBackupButton.IsEnabled = false;
        RestoreBackupButton.IsEnabled = false;
        try
        {
            var result = await AppServices.Current.BackupService.ExportAsync(
                session,
                destinationPath,
                password);
            // The with-expression changes only the backup step of the checklist. It runs only
            // after ExportAsync returned, so a failed export never marks the step.
            await FirstRunChecklistProgressService.TryUpdateAsync(
                session.AccountId,
                checklist => checklist with { EncryptedBackup = FirstRunChecklistStepStatus.Completed });
            // The size is shown in KiB with no decimals. For example, 1,572,864 bytes divided by
            // 1024 gives 1536.
            ShowStatus(
                $"Šifrirani backup je kreiran: {Path.GetFileName(result.Path)} ({result.FileSizeBytes / 1024d:N0} KiB).",
                InfoBarSeverity.Success);
        }
        catch (Exception exception) when (exception is ArgumentException
                                              or InvalidOperationException
                                              or InvalidDataException
                                              or IOException
                                              or CryptographicException)
        {
            ShowStatus(exception.Message, InfoBarSeverity.Error);
        }
        finally
        {
            CreateBackupButton.IsEnabled = true;
            RestoreBackupButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// A restore needs three steps in order: a source file, the credentials (backup password and
    /// master password), and a replacement confirmation. Cancelling any step returns with nothing
    /// changed, and RestoreAsync itself takes no session.
    /// </summary>
    private async void RestoreBackupButton_OnClick(object sender, RoutedEventArgs e)
    {
        HideStatus();
        var session = AppServices.Current.Session;
        if (session is null || session.IsDisposed)
        {
            ((MainWindow)App.Window).NavigateToUnlock();
            return;
        }

        var sourcePath = await BackupUiService.PickBackupSourceAsync();
        if (string.IsNullOrWhiteSpace(sourcePath))
        {
            return;
        }

        var credentials = await BackupUiService.RequestRestoreCredentialsAsync(XamlRoot);
        if (credentials is null)
        {
            return;
        }

        var confirmed = await BackupUiService.ConfirmReplacementAsync(XamlRoot);
        if (!confirmed)
        {
            return;
        }

        CreateBackupButton.IsEnabled = false;
        RestoreBackupButton.IsEnabled = false;
        try
        {
            var restored = await AppServices.Current.BackupService.RestoreAsync(
                sourcePath,
                credentials.BackupPassword,
                credentials.MasterPassword);

            // The vault is locked right after a restore so the next unlock loads the restored data
            // instead of the current session's state. Locking leaves this page, so the result is
            // told in a dialog, not in the banner.
            await BackupUiService.ShowRestoreCompletedAsync(XamlRoot, restored.BackupCreatedAt);
            ((MainWindow)App.Window).LockVault();
        }
        catch (Exception exception) when (exception is ArgumentException
                                              or InvalidCredentialException
                                              or InvalidOperationException
                                              or InvalidDataException
                                              or IOException
                                              or CryptographicException)
        {
            ShowStatus(exception.Message, InfoBarSeverity.Error);
        }
        finally
        {
            // These lines also run after LockVault has left the page.
            CreateBackupButton.IsEnabled = true;
            RestoreBackupButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// The save button and the keyboard shortcut both go through SavePreferencesAsync.
    /// </summary>
    private async void SavePreferencesButton_OnClick(object sender, RoutedEventArgs e)
    {
        await SavePreferencesAsync();
    }

    private async void SaveSettingsKeyboardAccelerator_OnInvoked(
        KeyboardAccelerator sender,
        KeyboardAcceleratorInvokedEventArgs args)
    {
        // Marking the shortcut as handled stops it from being processed further.
        args.Handled = true;
        await SavePreferencesAsync();
    }

    private void LockKeyboardAccelerator_OnInvoked(
        KeyboardAccelerator sender,
        KeyboardAcceleratorInvokedEventArgs args)
    {
        // Marked as handled before locking, as with the save shortcut.
        args.Handled = true;
        ((MainWindow)App.Window).LockVault();
    }

    /// <summary>
    /// Reads all preference controls, stores them, and refreshes the theme in the main window. A
    /// language change is stored too, but the banner says a restart is needed to apply it.
    /// </summary>
    private async Task SavePreferencesAsync()
    {
        // The button doubles as a busy flag. While a save runs it is disabled, so a shortcut press
        // during the save returns here instead of starting a second save.
        if (!SavePreferencesButton.IsEnabled)
        {
            return;
        }

        HideStatus();
        SavePreferencesButton.IsEnabled = false;
        try
        {
            // The language code is normalized before the comparison, and case is ignored, so a
            // code that differs only in case counts as unchanged.
            var selectedLanguage = LanguageManager.Normalize(GetSelectedTag(LanguageComboBox));
            var languageChanged = !string.Equals(
                selectedLanguage,
                LanguageManager.CurrentLanguage,
                StringComparison.OrdinalIgnoreCase);
            // A missing selection throws InvalidOperationException from GetSelectedTag, and an
            // unknown crash-report name throws ArgumentException from Enum.Parse. The catch below
            // handles both.
            var preferences = new UserPreferences
            {
                AutoLockMinutes = int.Parse(GetSelectedTag(AutoLockComboBox)),
                ClipboardClearSeconds = int.Parse(GetSelectedTag(ClipboardComboBox)),
                Theme = _selectedTheme,
                Language = selectedLanguage,
                CrashReports = Enum.Parse<CrashReportPreference>(GetSelectedTag(CrashReportComboBox))
            };
            await AppServices.Current.SavePreferencesAsync(preferences);
            // The language is written only after the preferences were stored. If storing throws,
            // neither the language nor the theme refresh happens.
            LanguageManager.SaveLanguage(selectedLanguage);
            var main = (MainWindow)App.Window;
            main.RefreshTheme();
            main.ResetActivity();
            ShowStatus(
                languageChanged
                    ? LanguageManager.Text("Postavke su sačuvane. Ponovo pokrenite PRITABEX da primijenite novi jezik.")
                    : LanguageManager.Text("Postavke su sačuvane."),
                InfoBarSeverity.Success);
        }
        catch (Exception exception) when (exception is ArgumentException or IOException or InvalidOperationException)
        {
            ShowStatus(exception.Message, InfoBarSeverity.Error);
        }
        finally
        {
            SavePreferencesButton.IsEnabled = true;
        }
    }


    /// <summary>
    /// Works without an unlocked session. The account email is passed when a session exists and
    /// null otherwise.
    /// </summary>
    private async void ContactSupportButton_OnClick(object sender, RoutedEventArgs e)
    {
        var accountEmail = AppServices.Current.Session?.Profile.Email;
        await SupportDialogService.ShowAsync(XamlRoot, accountEmail);
    }

    /// <summary>
    /// Imports a CSV in four steps: pick the file, build a preview, confirm it, then import.
    /// Returning at the confirmation step still runs finally, which turns the button back on.
    /// </summary>
    private async void ImportLastPassButton_OnClick(object sender, RoutedEventArgs e)
    {
        HideStatus();
        var session = AppServices.Current.Session;
        if (session is null || session.IsDisposed)
        {
            ((MainWindow)App.Window).NavigateToUnlock();
            return;
        }

        var sourcePath = await LastPassImportUiService.PickCsvAsync();
        if (string.IsNullOrWhiteSpace(sourcePath))
        {
            return;
        }

        ImportLastPassButton.IsEnabled = false;
        try
        {
            // The preview is built before the import, and ImportAsync receives the confirmed
            // preview object.
            var preview = await AppServices.Current.LastPassImportService.PreviewAsync(sourcePath, session);
            if (!await LastPassImportUiService.ConfirmImportAsync(XamlRoot, preview))
            {
                return;
            }

            var result = await AppServices.Current.LastPassImportService.ImportAsync(preview, session);
            await LastPassImportUiService.ShowCompletedAsync(XamlRoot, result);
            ShowStatus(
                $"Uvezeno je {result.ImportedCount:N0} LastPass stavki. Provjerite sef i zatim sigurno uklonite izvorni CSV.",
                InfoBarSeverity.Success);
            ((MainWindow)App.Window).ResetActivity();
        }
        catch (Exception exception) when (exception is ArgumentException
                                              or InvalidOperationException
                                              or InvalidDataException
                                              or IOException
                                              or CryptographicException)
        {
            ShowStatus(exception.Message, InfoBarSeverity.Error);
        }
        finally
        {
            ImportLastPassButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// A plaintext export asks for consent before a destination is chosen. The success banner uses
    /// Warning severity because the written file is not encrypted.
    /// </summary>
    private async void ExportVaultButton_OnClick(object sender, RoutedEventArgs e)
    {
        HideStatus();
        var session = AppServices.Current.Session;
        if (session is null || session.IsDisposed)
        {
            ((MainWindow)App.Window).NavigateToUnlock();
            return;
        }

        if (!await VaultExchangeUiService.ConfirmPlaintextExportAsync(XamlRoot))
        {
            return;
        }

        var destinationPath = await VaultExchangeUiService.PickExportDestinationAsync();
        if (string.IsNullOrWhiteSpace(destinationPath))
        {
            return;
        }

        // The export and import buttons are disabled together so that the two operations cannot
        // overlap.
        ExportVaultButton.IsEnabled = false;
        ImportVaultButton.IsEnabled = false;
        try
        {
            var result = await AppServices.Current.VaultExchangeService.ExportAsync(session, destinationPath);
            ShowStatus(
                $"Izvezeno je {result.ItemCount:N0} stavki i {result.CategoryCount:N0} kategorija. Datoteka nije šifrirana.",
                InfoBarSeverity.Warning);
            ((MainWindow)App.Window).ResetActivity();
        }
        catch (Exception exception) when (exception is ArgumentException
                                              or InvalidOperationException
                                              or InvalidDataException
                                              or IOException
                                              or UnauthorizedAccessException)
        {
            ShowStatus(exception.Message, InfoBarSeverity.Error);
        }
        finally
        {
            ExportVaultButton.IsEnabled = true;
            ImportVaultButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Imports a vault file in three steps: preview, confirm, then import. The banner reports
    /// imported items, created categories and skipped duplicates.
    /// </summary>
    private async void ImportVaultButton_OnClick(object sender, RoutedEventArgs e)
    {
        HideStatus();
        var session = AppServices.Current.Session;
        if (session is null || session.IsDisposed)
        {
            ((MainWindow)App.Window).NavigateToUnlock();
            return;
        }

        var sourcePath = await VaultExchangeUiService.PickImportSourceAsync();
        if (string.IsNullOrWhiteSpace(sourcePath))
        {
            return;
        }

        ExportVaultButton.IsEnabled = false;
        ImportVaultButton.IsEnabled = false;
        try
        {
            var preview = await AppServices.Current.VaultExchangeService.PreviewImportAsync(
                sourcePath,
                session);
            if (!await VaultExchangeUiService.ConfirmImportAsync(XamlRoot, preview))
            {
                return;
            }

            var result = await AppServices.Current.VaultExchangeService.ImportAsync(preview, session);
            ShowStatus(
                $"Uvezeno je {result.ImportedCount:N0} stavki i kreirano {result.CreatedCategoryCount:N0} kategorija. " +
                $"Preskočeno duplikata: {result.SkippedDuplicateCount:N0}.",
                InfoBarSeverity.Success);
            ((MainWindow)App.Window).ResetActivity();
        }
        catch (Exception exception) when (exception is ArgumentException
                                              or InvalidOperationException
                                              or InvalidDataException
                                              or IOException
                                              or UnauthorizedAccessException
                                              or CryptographicException)
        {
            ShowStatus(exception.Message, InfoBarSeverity.Error);
        }
        finally
        {
            ExportVaultButton.IsEnabled = true;
            ImportVaultButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Returns to the main vault view.
    /// </summary>
    private void BackButton_OnClick(object sender, RoutedEventArgs e)
    {
        ((MainWindow)App.Window).NavigateBackToMain();
    }

    /// <summary>
    /// Passes "devices" as the argument to the main window's navigation.
    /// </summary>
    private void OpenMainVaultButton_OnClick(object sender, RoutedEventArgs e)
    {
        ((MainWindow)App.Window).NavigateBackToMain("devices");
    }

    /// <summary>
    /// Opens the data directory reported by AppServices in the system file browser.
    /// </summary>
    private void OpenDataFolderButton_OnClick(object sender, RoutedEventArgs e)
    {
        OpenFolder(AppServices.Current.DataDirectory);
    }

    private void OpenLogsFolderButton_OnClick(object sender, RoutedEventArgs e)
    {
        var logDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "PRITABEX",
            "Logs");
        OpenFolder(logDirectory);
    }

    /// <summary>
    /// Creates the folder first so that opening a folder that does not exist yet does not fail.
    /// With UseShellExecute set, the path is handed to the shell, which opens it as a folder. Only
    /// the listed exception types are caught, and they show a fixed message without the exception
    /// detail.
    /// </summary>
    private void OpenFolder(string path)
    {
        try
        {
            Directory.CreateDirectory(path);
            Process.Start(new ProcessStartInfo
            {
                FileName = path,
                UseShellExecute = true
            });
        }
        catch (Exception exception) when (exception is IOException
                                              or UnauthorizedAccessException
                                              or Win32Exception)
        {
            ShowStatus("Mapu nije moguće otvoriti.", InfoBarSeverity.Error);
        }
    }

    private void LockButton_OnClick(object sender, RoutedEventArgs e)
    {
        ((MainWindow)App.Window).LockVault();
    }

    /// <summary>
    /// Theme buttons carry an enum member name in their Tag. A sender that is not a toggle, or a
    /// tag that does not parse, is ignored.
    /// </summary>
    private void ThemeOptionButton_OnClick(object sender, RoutedEventArgs e)
    {
        if (sender is ToggleButton
            {
                Tag: string tag
            } && Enum.TryParse<AppThemePreference>(tag, out var theme))
        {
            SelectThemeOption(theme);
        }
    }

    /// <summary>
    /// Checks exactly one of the three toggles so they behave like a radio group. A click on an
    /// already checked toggle unchecks it first, and this method then checks it again.
    /// </summary>
    private void SelectThemeOption(AppThemePreference selectedTheme)
    {
        _selectedTheme = selectedTheme;
        SystemThemeButton.IsChecked = selectedTheme == AppThemePreference.System;
        LightThemeButton.IsChecked = selectedTheme == AppThemePreference.Light;
        DarkThemeButton.IsChecked = selectedTheme == AppThemePreference.Dark;
    }

    /// <summary>
    /// Uses ordinal comparison and takes the first match. With no match, SelectedItem becomes null
    /// and the selection is cleared.
    /// </summary>
    private static void SelectByTag(ComboBox comboBox, string tag)
    {
        comboBox.SelectedItem = comboBox.Items
            .OfType<ComboBoxItem>()
            .FirstOrDefault(item => string.Equals(item.Tag?.ToString(), tag, StringComparison.Ordinal));
    }

    /// <summary>
    /// Throws InvalidOperationException with a localized message when nothing is selected or the
    /// item has no tag. SavePreferencesAsync catches that type.
    /// </summary>
    private static string GetSelectedTag(ComboBox comboBox)
    {
        return (comboBox.SelectedItem as ComboBoxItem)?.Tag?.ToString()
            ?? throw new InvalidOperationException(LanguageManager.Text("Odaberite vrijednost postavke."));
    }

    private void HideStatus()
    {
        StatusBanner.Hide();
    }

    /// <summary>
    /// Every message, exception messages included, passes through LanguageManager.Text here, and
    /// the banner title is always null.
    /// </summary>
    private void ShowStatus(string message, InfoBarSeverity severity)
    {
        StatusBanner.Show(null, LanguageManager.Text(message), severity);
    }
}
