/*
 * Shows a dialog of recommended security steps for a local account session and saves the user's
 * progress. The starting state is either the one passed in or one detected for the session. Each
 * step is a checkbox; four of the rows also have a button that records a follow-up action and
 * closes the dialog. After the dialog closes, the updated state is saved through the checklist
 * store, and only then is the chosen action opened. A flag on the page stops a second checklist
 * from opening while one is already showing, and file or access errors become a warning message
 * instead of escaping.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Pritabex.Application.Accounts;
using Pritabex.Application.Onboarding;
using Pritabex.App.Services;
using Pritabex.App.Localization;

namespace Pritabex.App
{
    public sealed partial class MainPage : Page
    {
        /// <summary>
        /// The follow-up the user picked from a row button. None means the dialog was closed with
        /// its own buttons, so nothing is opened after saving.
        /// </summary>
        private enum FirstRunChecklistAction
        {
            None = 0,
            Backup = 1,
            WindowsHello = 2,
            BrowserExtension = 3,
            AndroidPairing = 4
        }

        private async Task ShowFirstRunChecklistAsync(LocalAccountSession session, FirstRunChecklistState? existingState = null)
        {
            // Re-entry guard: a call made while the checklist is already showing returns at once
            // without changes.
            if (_firstRunChecklistIsOpen)
            {
                return;
            }

            _firstRunChecklistIsOpen = true;
            try
            {
                // Detection runs only when the caller passes no state. ConfigureAwait(true) keeps
                // the rest of the method on the UI thread, which is needed because XAML controls
                // are created next.
                var state = existingState
                    ?? await LoadDetectedFirstRunStateAsync(session).ConfigureAwait(true);
                var recoveryCheckBox = CreateChecklistCheckBox("Recovery kod je sigurno spremljen", state.RecoveryCode);
                var backupCheckBox = CreateChecklistCheckBox("Kreiran je šifrirani backup", state.EncryptedBackup);
                var helloCheckBox = CreateChecklistCheckBox("Windows Hello je uključen", state.WindowsHello);
                var extensionCheckBox = CreateChecklistCheckBox("Ekstenzija preglednika je postavljena", state.BrowserExtension);
                var androidCheckBox = CreateChecklistCheckBox("Android uređaj je uparen (opcionalno)", state.AndroidPairing);
                // The row-button lambdas below capture and set this local. Each of those buttons
                // also hides the dialog, so at most one choice is recorded per showing.
                var requestedAction = FirstRunChecklistAction.None;

                var dialog = new ContentDialog
                {
                    XamlRoot = XamlRoot,
                    Title = LanguageManager.Text("Početni sigurnosni vodič"),
                    PrimaryButtonText = LanguageManager.Text("Spremi napredak"),
                    CloseButtonText = LanguageManager.Text("Nastavi u trezor"),
                    DefaultButton = ContentDialogButton.Primary
                };

                // The width follows the window but stays between 340 and 640. For example, an
                // 800-wide root gives 680, which is clamped to 640; a 400-wide root gives 280,
                // which is raised to 340.
                var content = new StackPanel
                {
                    Width = Math.Clamp(XamlRoot.Size.Width - 120d, 340, 640),
                    MaxWidth = 640,
                    Spacing = 14
                };
                content.Children.Add(new TextBlock
                {
                    Text = LanguageManager.Text("Dovršite preporučene korake za sigurniji PRITABEX. Vodič ne blokira trezor i možete ga ponovo otvoriti s početnog ekrana."),
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["TextFillColorSecondaryBrush"]
                });
                // The recovery row only ticks its own box and leaves the dialog open. It sets no
                // follow-up action.
                content.Children.Add(CreateChecklistRow(recoveryCheckBox, "Recovery kod omogućava povrat pristupa ako zaboravite master lozinku. PRITABEX ne sprema njegov sadržaj u ovaj vodič.", "Označi sačuvano", () => recoveryCheckBox.IsChecked = true));
                // The action rows record their choice and close the dialog. The action itself runs
                // only after the progress has been saved.
                content.Children.Add(CreateChecklistRow(backupCheckBox, "Napravite prenosivi šifrirani backup i čuvajte ga odvojeno od računara.", "Kreiraj backup", () =>
                {
                    requestedAction = FirstRunChecklistAction.Backup;
                    dialog.Hide();
                }));
                content.Children.Add(CreateChecklistRow(helloCheckBox, "Otključavajte lokalni trezor biometrijom ili Windows PIN-om.", "Postavi Windows Hello", () =>
                {
                    requestedAction = FirstRunChecklistAction.WindowsHello;
                    dialog.Hide();
                }));
                content.Children.Add(CreateChecklistRow(extensionCheckBox, "Instalirajte PRITABEX ekstenziju za ikonu u poljima i automatsko popunjavanje.", "Postavi ekstenziju", () =>
                {
                    requestedAction = FirstRunChecklistAction.BrowserExtension;
                    dialog.Hide();
                }));
                content.Children.Add(CreateChecklistRow(androidCheckBox, "Ako koristite Android aplikaciju, uparite je s ovim računarom preko lokalne mreže.", "Otvori uparivanje", () =>
                {
                    requestedAction = FirstRunChecklistAction.AndroidPairing;
                    dialog.Hide();
                }));

                dialog.Content = new ScrollViewer
                {
                    MaxHeight = 570,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    Content = content
                };

                // The button result is ignored. Primary, Close, or a row's Hide all lead to the
                // same save.
                await dialog.ShowLocalizedAsync();
                // A record `with` copy keeps every other field of the loaded state. Each step
                // status is taken from its checkbox, with the previous status passed as the
                // fallback.
                var updatedState = state with
                {
                    RecoveryCode = StatusFrom(recoveryCheckBox, state.RecoveryCode),
                    EncryptedBackup = StatusFrom(backupCheckBox, state.EncryptedBackup),
                    WindowsHello = StatusFrom(helloCheckBox, state.WindowsHello),
                    BrowserExtension = StatusFrom(extensionCheckBox, state.BrowserExtension),
                    AndroidPairing = StatusFrom(androidCheckBox, state.AndroidPairing)
                };
                // The save comes before the action is opened. If the save throws an IO or access
                // error, the catch below means the chosen action is skipped.
                await AppServices.Current.FirstRunChecklistStore
                    .SaveAsync(session.AccountId, updatedState.DeferIncompleteSteps())
                    .ConfigureAwait(true);
                await OpenFirstRunChecklistActionAsync(requestedAction).ConfigureAwait(true);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // Only IOException and UnauthorizedAccessException are handled here. Any other
                // exception propagates after the finally block runs.
                ShowStatus("Napredak vodiča nije spremljen", exception.Message, InfoBarSeverity.Warning);
            }
            finally
            {
                // Clearing the flag in finally lets the checklist open again even after an
                // exception.
                _firstRunChecklistIsOpen = false;
            }
        }
    }
}
