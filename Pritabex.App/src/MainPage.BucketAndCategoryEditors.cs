/*
 * Runs the page's trash, bucket and category editing flows and turns byte data into bitmaps. Each
 * async flow returns early if ViewModel.IsBusy is set or there is no live session. It then asks
 * the user through a localized dialog and keeps IsBusy set while the service calls run. Afterwards
 * it reloads the vault or the categories so the view matches storage, and reports success or the
 * exception message on the status banner. The two image helpers copy bytes into an in-memory
 * stream and hand it to a BitmapImage; the QR helper also wipes its PNG buffer afterwards.
 */
using Microsoft.UI.Xaml.Input;
using Pritabex.Domain;
using Pritabex.Application.Accounts;
using Pritabex.App.Localization;
using Pritabex.App.Services;
using Windows.Graphics;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Security.Cryptography;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using QRCoder;
using Windows.Storage.Streams;

namespace Pritabex.App;

public sealed partial class MainPage : Page
{
    private async Task EmptyDeletedItemsAsync()
    {
        // Returns when another operation is running or the trash is already empty, so two flows
        // never overlap.
        if (ViewModel.IsBusy || ViewModel.DeletedItems.Count == 0)
            return;

        var session = AppServices.Current.Session;

        if (session is null || session.IsDisposed)
            return;

        // The dialog task starts here and is awaited below; the default button is Close, so the
        // default action cancels rather than deletes.
        var confirmation = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "Isprazniti kantu?",
            Content = $"Trajno će biti obrisano {ViewModel.DeletedItems.Count} stavki. Ovu radnju nije moguće poništiti.",
            PrimaryButtonText = "Isprazni kantu",
            CloseButtonText = "Odustani",
            DefaultButton = ContentDialogButton.Close
        }.ShowLocalizedAsync();

        if (await confirmation != ContentDialogResult.Primary)
            return;

        ViewModel.IsBusy = true;

        try
        {
            // Copies to an array so the loop walks a fixed list even if DeletedItems changes
            // during the awaits.
            var deletedItems = ViewModel.DeletedItems.ToArray();

            foreach (var item in deletedItems)
            {
                // Items are deleted one at a time. If one fails, the ones before it stay deleted
                // and the rest are skipped.
                await AppServices.Current.VaultItemService.PermanentlyDeleteAsync(
                    session,
                    item);
            }

            await LoadVaultAsync(false);

            ShowStatus(
                "Kanta je ispražnjena",
                "Obrisani zapisi su trajno uklonjeni iz lokalne baze.",
                InfoBarSeverity.Success);
        }
        catch (Exception exception)
        {
            // Reloads even after a failure, so the list shows whatever is left after a partial
            // emptying.
            await LoadVaultAsync(false);

            ShowStatus(
                "Kantu nije moguće potpuno isprazniti",
                exception.Message,
                InfoBarSeverity.Error);
        }
        finally
        {
            // Clears the busy flag on every path, including failures, so later actions are not
            // blocked.
            ViewModel.IsBusy = false;
        }
    }
    private async Task ShowBucketEditorAsync(VaultCategory? existingBucket)
    {
        if (ViewModel.IsBusy)
            return;

        var session = AppServices.Current.Session;
        if (session is null || session.IsDisposed)
            return;

        var dialog = new BucketEditorDialog(existingBucket)
        {
            XamlRoot = XamlRoot
        };

        await dialog.ShowLocalizedAsync();

        // The delete path applies only to an existing bucket; a delete request on a new, unsaved
        // bucket falls through to the save check.
        if (dialog.DeleteRequested && existingBucket is not null)
        {
            // A bucket can be deleted only when it holds no items and no category belongs to it.
            if (ViewModel.GetBucketItemCount(existingBucket.Id) > 0 ||
                ViewModel.Categories.Any(category => category.BucketId == existingBucket.Id))
            {
                // Refuses before any confirmation or busy flag, so nothing has to be undone.
                ShowStatus(
                    "Buket nije obrisan",
                    "Prvo premjestite njegove stavke i kategorije u drugi buket.",
                    InfoBarSeverity.Warning);
                return;
            }

            var confirmation = new ContentDialog
            {
                XamlRoot = XamlRoot,
                Title = "Obrisati buket?",
                Content = $"Buket „{existingBucket.Name}“ bit će trajno uklonjen.",
                PrimaryButtonText = "Obriši",
                CloseButtonText = "Odustani",
                DefaultButton = ContentDialogButton.Close
            }.ShowLocalizedAsync();

            if (await confirmation != ContentDialogResult.Primary)
                return;

            ViewModel.IsBusy = true;
            try
            {
                // The delete runs first and the categories reload only after it succeeds; on
                // failure the banner shows the exception and the lists are not reloaded.
                await AppServices.Current.VaultCategoryService.DeleteAsync(session, existingBucket);
                await LoadCategoriesAsync(session);
            }
            catch (Exception exception)
            {
                ShowStatus("Buket nije obrisan", exception.Message, InfoBarSeverity.Error);
            }
            finally
            {
                ViewModel.IsBusy = false;
            }

            return;
        }

        // Closing the dialog without saving, or with no result built, leaves storage untouched.
        if (!dialog.SaveRequested || dialog.ResultBucket is null)
            return;

        ViewModel.IsBusy = true;

        try
        {
            await AppServices.Current.VaultCategoryService.SaveAsync(session, dialog.ResultBucket);
            await LoadCategoriesAsync(session);

            // A null existingBucket means the dialog created a new bucket, so the title reads
            // created rather than changed.
            ShowStatus(
                existingBucket is null ? "Buket je kreiran" : "Buket je izmijenjen",
                "Postavke buketa spremljene su šifrirano.",
                InfoBarSeverity.Success);
        }
        catch (Exception exception)
        {
            ShowStatus("Buket nije moguće spremiti", exception.Message, InfoBarSeverity.Error);
        }
        finally
        {
            ViewModel.IsBusy = false;
        }
    }
    private async Task ShowCategoryEditorAsync(VaultCategory? existingCategory)
    {
        if (ViewModel.IsBusy)
            return;

        var session = AppServices.Current.Session;
        if (session is null || session.IsDisposed)
            return;

        // The dialog gets the current bucket and category lists along with the category being
        // edited, which is null for a new one.
        var dialog = new CategoryEditorDialog(ViewModel.Buckets, ViewModel.Categories, existingCategory)
        {
            XamlRoot = XamlRoot
        };

        await dialog.ShowLocalizedAsync();

        if (dialog.DeleteRequested && existingCategory is not null)
        {
            // A category that still has items is refused with an informational message and never
            // reaches the confirmation step.
            if (ViewModel.GetCategoryItemCount(existingCategory.Id) > 0)
            {
                ShowStatus(
                    "Kategorija nije obrisana",
                    "Prvo premjestite ili obrišite stavke koje pripadaju ovoj kategoriji.",
                    InfoBarSeverity.Informational);
                return;
            }

            // Confirms, deletes and reports a refusal (e.g. subcategories) on the status banner.
            await DeleteCategoryAsync(existingCategory, session);
            return;
        }

        // As with buckets, cancelling or getting no result skips saving entirely.
        if (!dialog.SaveRequested || dialog.ResultCategory is null)
            return;

        ViewModel.IsBusy = true;

        try
        {
            await AppServices.Current.VaultCategoryService.SaveAsync(session, dialog.ResultCategory);
            await LoadCategoriesAsync(session);

            ShowStatus(
                existingCategory is null ? "Kategorija je kreirana" : "Kategorija je izmijenjena",
                "Postavke kategorije spremljene su šifrirano.",
                InfoBarSeverity.Success);
        }
        catch (Exception exception)
        {
            ShowStatus("Kategoriju nije moguće spremiti", exception.Message, InfoBarSeverity.Error);
        }
        finally
        {
            ViewModel.IsBusy = false;
        }
    }
    private static async Task<BitmapImage> CreateQrCodeImageAsync(string value)
    {
        // Encodes the value at error-correction level Q and draws 8 pixels per module. For
        // example, a 25-module code with its 4-module quiet zone on each side gives 33 × 8 = 264
        // pixels square.
        using var qrData = QRCodeGenerator.GenerateQrCode(value, QRCodeGenerator.ECCLevel.Q);
        using var qrCode = new PngByteQRCode(qrData);
        var pngBytes = qrCode.GetGraphic(8);

        try
        {
            using var stream = new InMemoryRandomAccessStream();

            using (var writer = new DataWriter(stream))
            {
                writer.WriteBytes(pngBytes);
                await writer.StoreAsync();
                await writer.FlushAsync();
                // Detaches the stream so disposing the writer does not close it while BitmapImage
                // still reads from it.
                writer.DetachStream();
            }

            // Writing leaves the position at the end, so the stream is rewound before the image
            // reads it.
            stream.Seek(0);

            var image = new BitmapImage();
            image.SetSource(stream);
            return image;
        }
        finally
        {
            // Wipes the PNG bytes of the encoded value once the image is set, and also when
            // writing or decoding throws.
            CryptographicOperations.ZeroMemory(pngBytes);
        }
    }
    /// <summary>
    /// Unlike the QR helper, this leaves the caller's buffer unchanged; the caller keeps ownership
    /// of imageBytes.
    /// </summary>
    private static async Task<BitmapImage> CreateIconImageAsync(byte[] imageBytes)
    {
        using var stream = new InMemoryRandomAccessStream();

        using (var writer = new DataWriter(stream))
        {
            writer.WriteBytes(imageBytes);
            await writer.StoreAsync();
            await writer.FlushAsync();
            writer.DetachStream();
        }

        stream.Seek(0);

        // Decoding at 64 pixels wide keeps memory small for icons, and the height scales to keep
        // the aspect ratio because no height is set.
        var image = new BitmapImage
        {
            DecodePixelWidth = 64
        };
        image.SetSource(stream);
        return image;
    }
}
