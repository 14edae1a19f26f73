/*
 * Shows a modal dialog that guides the user through installing the browser extension for one
 * browser, then opens whatever the user picked. A browser with an official store listing gets a
 * store-first dialog, whose secondary button falls back to manual setup. Every other browser gets
 * manual loading steps. Both paths fill the same StackPanel, but the store path returns early, so
 * only one path runs. The returned bool is false only when a chosen open action reports failure,
 * and cancelling counts as success.
 */
using Pritabex.App.Localization;
using Pritabex.App.Services;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;

namespace Pritabex.App;

internal static class BrowserExtensionSetupDialog
{
    public static async Task<bool> ShowAsync(Microsoft.UI.Xaml.XamlRoot xamlRoot, BrowserKind browser)
    {
        var browserName = BrowserIntegrationService.GetBrowserName(browser);
        var officialStoreAvailable = BrowserIntegrationService.HasOfficialStoreListing(browser);
        // The width is the root width minus 120, held between 320 and 470: a 500-wide root gives
        // 380, a 300-wide root gives 320 and a 1000-wide root gives 470.
        var content = new StackPanel
        {
            Width = Math.Clamp(xamlRoot.Size.Width - 120, 320, 470),
            Spacing = 10
        };

        // Every branch of this block returns, so the manual steps below are built only for
        // browsers without a store listing.
        if (officialStoreAvailable)
        {
            content.Children.Add(new TextBlock
            {
                Text = LanguageManager.Format(
                    "Službena PRITABEX ekstenzija dostupna je u Chrome Web Storeu. Instalirajte je u preglednik {0}; PRITABEX Windows installer već postavlja lokalnu Native Messaging komponentu.",
                    browserName),
                TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap
            });
            content.Children.Add(new InfoBar
            {
                IsOpen = true,
                IsClosable = false,
                Severity = InfoBarSeverity.Informational,
                Message = LanguageManager.Text("Službena trgovina je preporučeni način instalacije i prima automatska ažuriranja preglednika. Ručna instalacija ostaje dostupna samo za dijagnostiku ili oporavak.")
            });

            var storeDialog = new ContentDialog
            {
                XamlRoot = xamlRoot,
                Title = LanguageManager.Format("Postavi PRITABEX u pregledniku {0}", browserName),
                Content = content,
                PrimaryButtonText = LanguageManager.Text("Otvori službenu trgovinu"),
                SecondaryButtonText = LanguageManager.Text("Ručna instalacija"),
                CloseButtonText = LanguageManager.Text("Odustani"),
                DefaultButton = ContentDialogButton.Primary
            };

            var storeResult = await storeDialog.ShowLocalizedAsync();
            // For the secondary choice, && stops early: if the extensions page fails to open, the
            // directory is not opened and false is returned. Closing or dismissing the dialog
            // yields true.
            return storeResult switch
            {
                ContentDialogResult.Primary => BrowserIntegrationService.OpenOfficialStoreListing(browser),
                ContentDialogResult.Secondary => BrowserIntegrationService.OpenExtensionsPage(browser) &&
                    await BrowserIntegrationService.OpenExtensionDirectoryAsync(browser),
                _ => true
            };
        }

        // The Firefox steps load a manifest.json file as a temporary add-on, while the other
        // branch loads the whole folder unpacked in developer mode, so the step texts differ.
        var steps = browser == BrowserKind.Firefox
            ? string.Join(Environment.NewLine,
                LanguageManager.Text("1. Odaberite Load Temporary Add-on na Firefox stranici za otklanjanje grešaka."),
                LanguageManager.Text("2. Otvorite mapu BrowserExtension koju će PRITABEX prikazati."),
                LanguageManager.Text("3. Odaberite datoteku manifest.json."))
            : string.Join(Environment.NewLine,
                LanguageManager.Text("1. Uključite Developer mode na stranici proširenja."),
                LanguageManager.Text("2. Odaberite Load unpacked / Učitaj raspakovano."),
                LanguageManager.Text("3. Odaberite mapu BrowserExtension koju će PRITABEX otvoriti."));

        content.Children.Add(new TextBlock
        {
            Text = steps,
            TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap
        });

        content.Children.Add(new InfoBar
        {
            IsOpen = true,
            IsClosable = false,
            Severity = InfoBarSeverity.Informational,
            Message = LanguageManager.Text("Firefox izdanje još nije javno dostupno u službenoj trgovini. Privremena ručna instalacija služi samo za provjeru i Firefox je uklanja nakon zatvaranja preglednika.")
        });

        var dialog = new ContentDialog
        {
            XamlRoot = xamlRoot,
            Title = LanguageManager.Format("Postavi PRITABEX u pregledniku {0}", browserName),
            Content = content,
            PrimaryButtonText = LanguageManager.Text("Otvori preglednik i mapu"),
            CloseButtonText = LanguageManager.Text("Odustani"),
            DefaultButton = ContentDialogButton.Primary
        };

        var result = await dialog.ShowLocalizedAsync();
        // This uses the same short-circuit as the store path: the folder is opened only after the
        // extensions page opened successfully.
        return result switch
        {
            ContentDialogResult.Primary => BrowserIntegrationService.OpenExtensionsPage(browser) &&
                await BrowserIntegrationService.OpenExtensionDirectoryAsync(browser),
            _ => true
        };
    }
}
