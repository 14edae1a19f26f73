/*
 * Handles the device and breach actions on the main page: pairing an Android device over the local
 * network with a QR code, revoking a paired device, opening the licence portal, and explaining a
 * password found in the breach corpus. Pairing starts the LAN sync server if it is not running and
 * asks it for a pairing offer. The offer is shown as a QR image in a dialog, the server's
 * DevicePaired event is watched while the dialog is open, and afterwards any open offer is
 * cancelled and the device list is reloaded. The pairing and revoke handlers return silently when
 * there is no undisposed session.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Windows.ApplicationModel.Resources;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Graphics;
using QRCoder;
using Pritabex.Application.Accounts;
using Pritabex.Application.Onboarding;
using Pritabex.App.Localization;
using Pritabex.Application.Browser;
using Pritabex.Application.Passkeys;
using Pritabex.App.Services;
using Pritabex.App.ViewModels;
using Pritabex.BrowserBridge;
using Pritabex.Application.Security;
using Pritabex.Application.Sync;
using Pritabex.Domain;
using Pritabex.Security;
using System;
using System.IO;
using System.Text.Json;
using System.Net.Http;
using System.Threading.Tasks;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.System;
using Windows.UI;
using Windows.UI.ViewManagement;
using WinRT.Interop;

namespace Pritabex.App;
public sealed partial class MainPage : Page
{
    private async void AddLocalDevice_Click(object sender, RoutedEventArgs e)
    {
        // A busy view model or a null or disposed session ends the click without any message;
        // otherwise the live session is bound for use below.
        if (ViewModel.IsBusy || AppServices.Current.Session is not { IsDisposed: false } session) return;
        try
        {
            // The server is started on demand with the current session, so the first pairing
            // brings it up and later pairings reuse the running instance.
            if (!AppServices.Current.LanSyncServer.IsRunning)
                AppServices.Current.LanSyncServer.Start(session);
            // The offer supplies both the QR payload and the host and port printed under the
            // image, so the address the phone must reach is also visible as text.
            var offer = await AppServices.Current.LanSyncServer.CreatePairingOfferAsync();
            var qr = await CreateQrBitmapAsync(offer.ToQrPayload());
            var status = new InfoBar { IsClosable = false, IsOpen = true, Severity = InfoBarSeverity.Informational, Title = "Čekam Android uređaj", Message = "QR kod vrijedi dvije minute i može se iskoristiti samo jednom." };
            var panel = new StackPanel { Width = 430, Spacing = 12 };
            panel.Children.Add(status);
            panel.Children.Add(new Image { Width = 300, Height = 300, HorizontalAlignment = HorizontalAlignment.Center, Source = qr });
            panel.Children.Add(new TextBlock { HorizontalAlignment = HorizontalAlignment.Center, FontFamily = new FontFamily("Cascadia Mono"), Text = $"{offer.Host}:{offer.Port}", TextWrapping = TextWrapping.Wrap });
            panel.Children.Add(new TextBlock { Foreground = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["TextFillColorSecondaryBrush"], Text = "Skenirajte kod u PRITABEX Android aplikaciji. Javni ključ računara provjerava se iz QR koda, a master lozinka se ne prenosi.", TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap });
            var dialog = new ContentDialog { XamlRoot = XamlRoot, Title = "Upari Android uređaj", Content = panel, PrimaryButtonText = "Završi", CloseButtonText = "Odustani", DefaultButton = ContentDialogButton.Primary };
            // Declared as null first so the same variable can be used to detach the handler in the
            // finally block.
            EventHandler<PairedDevice>? paired = null;
            // The InfoBar update is enqueued on the page's DispatcherQueue, so it runs on the UI
            // thread whichever thread raises DevicePaired; the TryEnqueue result is not checked.
            paired = (_, device) => DispatcherQueue.TryEnqueue(() =>
            {
                status.Severity = InfoBarSeverity.Success;
                status.Title = "Uređaj je uparen";
                status.Message = device.Name;
            });
            // Subscribed just before the dialog is shown, so a pairing during the dialog updates
            // its status.
            AppServices.Current.LanSyncServer.DevicePaired += paired;
            try
            {
                await dialog.ShowLocalizedAsync();
            }
            finally
            {
                // This runs however the dialog ends, including on an exception, so the handler is
                // detached and no offer is left open after the dialog is gone.
                AppServices.Current.LanSyncServer.DevicePaired -= paired;
                AppServices.Current.LanSyncServer.CancelPairingOffer();
            }
            // Reloaded whatever the dialog result was, because a device can pair before either
            // button is pressed.
            await LoadPairedDevicesAsync();
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or System.Net.Sockets.SocketException)
        {
            // Only invalid-operation, I/O and socket failures become an error status here; other
            // exceptions are not caught by this handler.
            ShowStatus("Uparivanje nije moguće", ex.Message, InfoBarSeverity.Error);
        }
    }

    private async void OpenLicensePortal_Click(object sender, RoutedEventArgs e)
    {
        // LaunchUriAsync returns false when the URI could not be opened, and only that case shows
        // an error status.
        if (!await Windows.System.Launcher.LaunchUriAsync(new Uri("https://licenses.example/account/licenses")))
            ShowStatus("Poveznica nije otvorena", "Nije moguće otvoriti portal za licence.", InfoBarSeverity.Error);
    }

    private async void RevokeLocalDevice_Click(object sender, RoutedEventArgs e)
    {
        // The device comes from the clicked button's Tag; a sender without a PairedDevice tag, or
        // a missing or disposed session, makes the click do nothing.
        if (sender is not Button { Tag: PairedDevice device } || AppServices.Current.Session is not { IsDisposed: false } session) return;
        // Close is the default button, so pressing Enter cancels instead of revoking.
        var dialog = new ContentDialog { XamlRoot = XamlRoot, Title = "Opozvati pristup uređaja?", Content = $"„{device.Name}“ više neće moći sinhronizirati trezor. Za ponovni pristup potrebno je novo QR uparivanje.", PrimaryButtonText = "Opozovi pristup", CloseButtonText = "Odustani", DefaultButton = ContentDialogButton.Close };
        if (await dialog.ShowLocalizedAsync() != ContentDialogResult.Primary) return;
        try
        {
            // An exception from either the revoke or the reload is shown as an error, and the
            // success status appears only after the list has been refreshed.
            await AppServices.Current.DeviceSyncService.RevokeDeviceAsync(session, device.Id);
            await LoadPairedDevicesAsync();
            ShowStatus("Pristup je opozvan", $"Uređaj „{device.Name}“ više nije ovlašten.", InfoBarSeverity.Success);
        }
        catch (Exception ex) { ShowStatus("Uređaj nije opozvan", ex.Message, InfoBarSeverity.Error); }
    }

    /// <summary>
    /// Builds a read-only explanation of a breached password from the finding's occurrence count
    /// and the item's vault location, described by BuildVaultLocationDescription for the finding's
    /// field label. The primary button opens the editor for the item's type, the secondary button
    /// opens the HIBP password page in the browser, and Close does nothing.
    /// </summary>
    private async Task ShowBreachDetailsAsync(CompromisedPasswordPreview finding, VaultItem item)
    {
        var panel = new StackPanel { MaxWidth = 640, Spacing = 12 };
        // Exactly one occurrence gets its own singular sentence; any other count is formatted with
        // N0, so 12345 appears with a group separator, for example 12,345, depending on the
        // culture.
        panel.Children.Add(new InfoBar { IsClosable = false, IsOpen = true, Severity = InfoBarSeverity.Warning, Title = LanguageManager.Text("Lozinka je javno poznata"), Message = finding.Occurrences == 1 ? LanguageManager.Text("Pwned Passwords je pronašao ovu lozinku jednom u svom korpusu kompromitovanih podataka.") : LanguageManager.Format("Pwned Passwords je pronašao ovu lozinku {0:N0} puta u svom korpusu kompromitovanih podataka.", finding.Occurrences) });
        panel.Children.Add(new TextBlock { Text = LanguageManager.Text("Gdje je zapis spremljen u PRITABEX-u"), FontWeight = FontWeights.SemiBold });
        panel.Children.Add(new TextBlock { Text = BuildVaultLocationDescription(item, finding.FieldLabel), IsTextSelectionEnabled = true, TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(new TextBlock { Text = LanguageManager.Text("Može li se vidjeti tačan izvor curenja?"), FontWeight = FontWeights.SemiBold });
        panel.Children.Add(new TextBlock { Text = LanguageManager.Text("Ne iz same provjere lozinke. Besplatni Pwned Passwords API namjerno vraća samo broj pojavljivanja, bez naziva incidenta. Zasebna provjera e-mail adrese može pokazati u kojim je poznatim incidentima adresa pronađena, ali ni ona ne može dokazati da je ova konkretna lozinka potekla iz tog incidenta."), TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(new TextBlock { Text = LanguageManager.Text("Gumb ispod otvara HIBP provjeru lozinki. PRITABEX ne šalje niti automatski upisuje lozinku u preglednik."), TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(new HyperlinkButton { Content = LanguageManager.Text("O podacima servisa Have I Been Pwned"), NavigateUri = new Uri("https://haveibeenpwned.com/API/v3#PwnedPasswords"), Padding = new Thickness(0) });
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = LanguageManager.Format("Detalji kompromitovanja · {0}", item.Title),
            Content = panel,
            PrimaryButtonText = LanguageManager.Text("Uredi i promijeni lozinku"),
            SecondaryButtonText = LanguageManager.Text("Provjeri lozinku na HIBP-u"),
            CloseButtonText = LanguageManager.Text("Zatvori"),
            DefaultButton = ContentDialogButton.Primary
        };
        // Only the primary and secondary results lead to further action; closing the dialog
        // returns without changes.
        var result = await dialog.ShowLocalizedAsync();
        if (result == ContentDialogResult.Primary) await OpenEditorAsync(item.Type, item);
        else if (result == ContentDialogResult.Secondary) await Launcher.LaunchUriAsync(new Uri("https://haveibeenpwned.com/Passwords"));
    }
}
