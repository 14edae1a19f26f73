/*
 * Handles two kinds of interaction with a single vault item. For an item in the trash, the user
 * chooses to restore it or delete it permanently; deletion needs a second confirmation. The chosen
 * operation then runs through the vault item service, a status message is shown, and the vault is
 * reloaded. For item details, a detail dialog opens, and its result sends the user either to the
 * editor or, for login items, to the website with or without autofill.
 */
using System;
using System.Threading.Tasks;
using Microsoft.UI.Xaml.Controls;
using Pritabex.App.Services;
using Pritabex.App.Localization;
using Pritabex.Domain;

namespace Pritabex.App
{
    public sealed partial class MainPage
    {
        private async Task RestoreOrDeleteItemAsync(VaultItem item)
        {
            // Returns without a dialog if another operation is running or there is no undisposed
            // session. The pattern binds that session so the same object is used for the service
            // call.
            if (ViewModel.IsBusy || AppServices.Current.Session is not { IsDisposed: false } session)
            {
                return;
            }

            var dialog = new ContentDialog
            {
                XamlRoot = XamlRoot,
                Title = item.Title,
                Content = "Vratite stavku u aktivni trezor ili je trajno uklonite. Trajno brisanje nije moguće poništiti.",
                PrimaryButtonText = "Vrati",
                SecondaryButtonText = "Trajno obriši",
                CloseButtonText = "Odustani",
                DefaultButton = ContentDialogButton.Primary
            };
            var result = await dialog.ShowLocalizedAsync();
            // None means Cancel or a dismissed dialog; the item stays as it is.
            if (result == ContentDialogResult.None)
            {
                return;
            }
            if (result == ContentDialogResult.Secondary)
            {
                // The confirmation defaults to its Cancel button, so pressing Enter does not
                // delete anything.
                var confirmation = new ContentDialog
                {
                    XamlRoot = XamlRoot,
                    Title = "Trajno obrisati stavku?",
                    Content = $"„{item.Title}“ će biti nepovratno uklonjena iz lokalne šifrirane baze.",
                    PrimaryButtonText = "Trajno obriši",
                    CloseButtonText = "Odustani",
                    DefaultButton = ContentDialogButton.Close
                };
                // Any result other than an explicit primary press cancels the deletion.
                if (await confirmation.ShowLocalizedAsync() != ContentDialogResult.Primary)
                {
                    return;
                }
            }

            // The busy flag is set only after both dialogs have closed, so cancelling never leaves
            // the page marked busy.
            ViewModel.IsBusy = true;
            try
            {
                // Here the result is either Primary (restore) or Secondary with a confirmed
                // deletion; the else branch is the deletion.
                if (result == ContentDialogResult.Primary)
                {
                    await AppServices.Current.VaultItemService.RestoreAsync(session, item).ConfigureAwait(true);
                    ShowStatus("Stavka je vraćena", "Ponovo je dostupna u aktivnom trezoru.", InfoBarSeverity.Success);
                }
                else
                {
                    await AppServices.Current.VaultItemService.PermanentlyDeleteAsync(session, item).ConfigureAwait(true);
                    ShowStatus("Stavka je trajno obrisana", "Šifrirani zapis je uklonjen iz lokalne baze.", InfoBarSeverity.Success);
                }
                // showBusy is false because IsBusy is already set by this method. The reload makes
                // the lists reflect the restored or removed item.
                await LoadVaultAsync(showBusy: false).ConfigureAwait(true);
            }
            catch (Exception exception)
            {
                // Any failure, including one from the reload, is shown as an error. The finally
                // block still clears the busy flag.
                ShowStatus("Radnja nije uspjela", exception.Message, InfoBarSeverity.Error);
            }
            finally
            {
                ViewModel.IsBusy = false;
            }
        }

        private async Task ShowItemDetailsAsync(VaultItem item)
        {
            var dialog = new VaultItemDetailDialog(item)
            {
                XamlRoot = XamlRoot
            };
            var result = await dialog.ShowAsync();
            // The editor receives both the item's type and the item itself.
            if (result == ContentDialogResult.Primary)
            {
                await OpenEditorAsync(item.Type, item).ConfigureAwait(true);
            }
            else if (item is LoginItem login)
            {
                switch (dialog.RequestedAction)
                {
                    case VaultItemDetailAction.OpenWebsite:
                        await OpenLoginWebsiteAsync(login).ConfigureAwait(true);
                        break;
                    case VaultItemDetailAction.Autofill:
                        // Same navigation as OpenWebsite, but with the flag set so autofill is
                        // queued for after the page loads.
                        await OpenLoginWebsiteAsync(login, autofillPendingAfterNavigation: true).ConfigureAwait(true);
                        break;
                }
            }
        }
    }
}
