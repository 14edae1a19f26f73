/*
 * Handles page actions for opening download links, running the online compromised-password check
 * and deleting vault items and categories. The scan handler first asks the user for consent, then
 * passes the view model's active items to the compromised-password service and shows the outcome
 * in a dedicated info bar. The `_securityScanCancellation` field is shared state: while it is
 * non-null a scan is running and further clicks are ignored. Both delete methods follow the same
 * order: confirm in a dialog, set `ViewModel.IsBusy`, call the matching service, reload the
 * affected data, show a status message, and always clear the busy flag.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Pritabex.App.Localization;
using Pritabex.App.Services;
using Pritabex.Application.Accounts;
using Pritabex.Application.Security;
using Pritabex.Application.Sync;
using Pritabex.Domain;
using Pritabex.Security;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.ApplicationModel;
using Windows.ApplicationModel.DataTransfer;
using Windows.UI;
using WinRT;

namespace Pritabex.App;

public sealed partial class MainPage : Page
{
    /// <summary>
    /// Opens the address stored as a string in the clicked button's `Tag`. A non-button sender, a
    /// non-string tag or an address that is not an absolute URI ends the handler without any
    /// message.
    /// </summary>
    private async void DownloadLinkButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string address } || !Uri.TryCreate(address, UriKind.Absolute, out var uri))
        {
            return;
        }

        // `LaunchUriAsync` returns false when no launch happened. Only that case produces the
        // error status; exceptions from the launcher are not caught here.
        if (!await Windows.System.Launcher.LaunchUriAsync(uri))
        {
            ShowStatus("Poveznica nije otvorena", "Poveznica za preuzimanje nije otvorena.", InfoBarSeverity.Error);
        }
    }

    /// <summary>
    /// Lets only one scan run at a time and starts nothing without an open session and the user's
    /// explicit confirmation in the dialog.
    /// </summary>
    private async void CompromisedPasswordScanButton_Click(object sender, RoutedEventArgs e)
    {
        if (_securityScanCancellation is not null)
        {
            return;
        }

        var session = AppServices.Current.Session;
        // A missing or disposed session, for example after the vault is locked, means there are no
        // items to scan, so the click is ignored.
        if (session is null || session.IsDisposed)
        {
            return;
        }

        var explanation = new StackPanel { Spacing = 10 };
        explanation.Children.Add(new TextBlock
        {
            Text = LanguageManager.Text("PRITABEX će provjeriti lozinke iz prijava, servera, passphrase i prilagođenih password polja. SHA-1 se računa lokalno, a servisu se šalje samo prvih 5 znakova hasha uz podstavljeni odgovor."),
            TextWrapping = TextWrapping.Wrap
        });
        explanation.Children.Add(new TextBlock
        {
            Text = LanguageManager.Text("Rezultat ostaje samo u memoriji do izmjene trezora, zaključavanja ili zatvaranja aplikacije."),
            TextWrapping = TextWrapping.Wrap
        });
        explanation.Children.Add(new HyperlinkButton
        {
            Content = LanguageManager.Text("Kako Pwned Passwords štiti privatnost"),
            NavigateUri = new Uri("https://haveibeenpwned.com/Passwords"),
            Padding = new Thickness(0)
        });

        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = LanguageManager.Text("Pokrenuti privatnu online provjeru?"),
            Content = explanation,
            PrimaryButtonText = LanguageManager.Text("Pokreni provjeru"),
            CloseButtonText = LanguageManager.Text("Odustani"),
            DefaultButton = ContentDialogButton.Primary
        };

        if (await dialog.ShowLocalizedAsync() != ContentDialogResult.Primary)
        {
            return;
        }

        // The field is assigned right after confirmation, before the long await, so any click
        // during the scan hits the guard above.
        var cancellation = new CancellationTokenSource();
        _securityScanCancellation = cancellation;
        // The button and spinner are switched here and restored in `finally`, so the UI recovers
        // on every exit path.
        CompromisedPasswordScanButton.IsEnabled = false;
        CompromisedPasswordScanProgress.IsActive = true;
        CompromisedPasswordScanProgress.Visibility = Visibility.Visible;
        CompromisedPasswordsInfoBar.IsOpen = false;

        try
        {
            // The whole result is handed to the view model, which keeps the findings for later
            // display.
            var result = await AppServices.Current.CompromisedPasswordService.ScanAsync(ViewModel.ActiveItems, cancellation.Token);
            ViewModel.SetCompromisedPasswordScanResult(result);
            // Zero findings gives a success bar showing checked and unique counts. With three
            // findings, the bar is a warning saying that 3 fields need changing.
            CompromisedPasswordsInfoBar.Title = LanguageManager.Text(result.Findings.Count == 0
                ? "Provjera je završena"
                : "Pronađene su kompromitovane lozinke");
            CompromisedPasswordsInfoBar.Message = result.Findings.Count == 0
                ? LanguageManager.Format("Provjereno je {0} polja ({1} jedinstvenih lozinki).", result.PasswordsChecked, result.UniquePasswordsChecked)
                : LanguageManager.Format("{0} polja zahtijeva promjenu. Kliknite stavku da je odmah uredite.", result.Findings.Count);
            CompromisedPasswordsInfoBar.Severity = result.Findings.Count == 0 ? InfoBarSeverity.Success : InfoBarSeverity.Warning;
            CompromisedPasswordsInfoBar.IsOpen = true;
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
        }
        catch (OperationCanceledException)
        {
            CompromisedPasswordsInfoBar.Title = LanguageManager.Text("Provjera je istekla");
            CompromisedPasswordsInfoBar.Message = LanguageManager.Text("Servis Pwned Passwords nije odgovorio na vrijeme. Pokušajte ponovo.");
            CompromisedPasswordsInfoBar.Severity = InfoBarSeverity.Error;
            CompromisedPasswordsInfoBar.IsOpen = true;
        }
        catch (Exception)
        {
            CompromisedPasswordsInfoBar.Title = LanguageManager.Text("Provjera nije uspjela");
            CompromisedPasswordsInfoBar.Message = LanguageManager.Text("Nije moguće sigurno dohvatiti podatke servisa Pwned Passwords. Provjerite internet vezu i pokušajte ponovo.");
            CompromisedPasswordsInfoBar.Severity = InfoBarSeverity.Error;
            CompromisedPasswordsInfoBar.IsOpen = true;
        }
        finally
        {
            // The field is cleared only if it still holds this scan's source, so a value that
            // other code has stored in the meantime is left alone.
            if (ReferenceEquals(_securityScanCancellation, cancellation))
            {
                _securityScanCancellation = null;
            }

            // The source is disposed on every path because no other code keeps a reference that
            // outlives this handler.
            cancellation.Dispose();
            CompromisedPasswordScanButton.IsEnabled = true;
            CompromisedPasswordScanProgress.IsActive = false;
            CompromisedPasswordScanProgress.Visibility = Visibility.Collapsed;
        }
    }

    private async Task DeleteItemAsync(VaultItem item, LocalAccountSession session)
    {
        // `DefaultButton` is `Close`, so pressing Enter in the dialog cancels rather than deletes.
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "Obrisati stavku?",
            Content = $"„{item.Title}“ će biti uklonjena iz aktivnog trezora.",
            PrimaryButtonText = "Obriši",
            CloseButtonText = "Odustani",
            DefaultButton = ContentDialogButton.Close
        };

        if (await dialog.ShowLocalizedAsync() != ContentDialogResult.Primary)
        {
            return;
        }

        ViewModel.IsBusy = true;
        try
        {
            // No cancellation token is passed, so the delete cannot be cancelled from here.
            await AppServices.Current.VaultItemService.DeleteAsync(session, item, default);
            // The vault is reloaded only after the delete succeeds, so on failure the list keeps
            // its previous state.
            await LoadVaultAsync(false);
            ShowStatus("Stavka je premještena u kantu", "Sadržaj ostaje šifriran i može se vratiti iz kante.", InfoBarSeverity.Success);
        }
        catch (Exception ex)
        {
            // The exception's own message is shown to the user as the status detail.
            ShowStatus("Brisanje nije uspjelo", ex.Message, InfoBarSeverity.Error);
        }
        finally
        {
            ViewModel.IsBusy = false;
        }
    }

    /// <summary>
    /// Mirrors `DeleteItemAsync`, but after a successful delete it reloads only the categories for
    /// the given session rather than the whole vault.
    /// </summary>
    private async Task DeleteCategoryAsync(VaultCategory category, LocalAccountSession session)
    {
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "Obrisati kategoriju?",
            Content = $"Kategorija „{category.Name}“ bit će uklonjena.",
            PrimaryButtonText = "Obriši",
            CloseButtonText = "Odustani",
            DefaultButton = ContentDialogButton.Close
        };

        if (await dialog.ShowLocalizedAsync() != ContentDialogResult.Primary)
        {
            return;
        }

        ViewModel.IsBusy = true;
        try
        {
            await AppServices.Current.VaultCategoryService.DeleteAsync(session, category, default);
            await LoadCategoriesAsync(session);
            ShowStatus("Kategorija je obrisana", "Šifrirani zapis je označen kao obrisan.", InfoBarSeverity.Success);
        }
        catch (Exception ex)
        {
            ShowStatus("Kategoriju nije moguće obrisati", ex.Message, InfoBarSeverity.Error);
        }
        finally
        {
            ViewModel.IsBusy = false;
        }
    }
}
