/*
 * Adds file-based input to the vault item editor dialog: attaching files, choosing a custom icon,
 * importing a TOTP secret from a QR image, and exporting an attachment to disk. Each handler
 * builds a Windows file picker, ties it to the main window through App.WindowHandle, and returns
 * quietly when the user cancels. Attachment intake checks every picked file against the count,
 * per-file and total size limits in VaultAttachmentLimits. It compares against the contents
 * already held in _attachmentEditors and gathers every rejection into one warning. Icon and QR
 * handlers catch only specific exception types and report them in their own status controls.
 */
using Pritabex.App.Localization;
using Pritabex.App.Services;
using Pritabex.Application.IO;
using Pritabex.Domain;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using WinRT.Interop;
using System.IO;
using System.Security.Cryptography;

namespace Pritabex.App;

public sealed partial class VaultItemEditorDialog : ContentDialog
{
    private async void PickAttachmentsButton_Click(object sender, RoutedEventArgs e)
    {
        // The count is checked before the picker opens, so a full item never shows the dialog.
        if (_attachmentEditors.Count >= VaultAttachmentLimits.MaximumCount)
        {
            ShowAttachmentStatus(LanguageManager.Format("Jedna stavka može imati najviše {0} privitaka.", VaultAttachmentLimits.MaximumCount), InfoBarSeverity.Warning);
            return;
        }

        var picker = new Windows.Storage.Pickers.FileOpenPicker
        {
            SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.PicturesLibrary,
            ViewMode = Windows.Storage.Pickers.PickerViewMode.Thumbnail
        };
        // The "*" filter lets the picker accept any file type.
        picker.FileTypeFilter.Add("*");
        // Desktop WinUI pickers must be associated with a window handle before they are shown, or
        // showing them fails.
        InitializeWithWindow.Initialize(picker, App.WindowHandle);
        var files = await picker.PickMultipleFilesAsync();
        if (files.Count == 0) return;

        var rejections = new List<string>();
        foreach (var file in files)
        {
            // The count is checked again for every picked file, not just once before picking, so a
            // multi-file selection cannot push past the limit.
            if (_attachmentEditors.Count >= VaultAttachmentLimits.MaximumCount)
            {
                rejections.Add(LanguageManager.Format("{0}: dostignut je maksimalan broj privitaka", file.Name));
                continue;
            }
            // The reported size is checked first, so an oversized file is rejected without reading
            // any of its bytes.
            var properties = await file.GetBasicPropertiesAsync();
            if (properties.Size > VaultAttachmentLimits.MaximumFileBytes)
            {
                rejections.Add(LanguageManager.Format("{0}: datoteka je veća od {1} MiB", file.Name, 8));
                continue;
            }
            // The total counts the bytes already attached plus this file, with the size kept as
            // long. A file that fits alone is still rejected if existing attachments leave too
            // little room.
            if (_attachmentEditors.Sum(attachment => attachment.Content.Length) + (long)properties.Size > VaultAttachmentLimits.MaximumTotalBytes)
            {
                rejections.Add(LanguageManager.Format("{0}: ukupna veličina bi prešla {1} MiB", file.Name, 20));
                continue;
            }
            // The reader below opens files by path, so a picked item without a local path cannot
            // be read.
            if (string.IsNullOrWhiteSpace(file.Path))
            {
                rejections.Add(LanguageManager.Format("{0}: datoteka nije dostupna kao lokalna datoteka", file.Name));
                continue;
            }
            byte[] bytes;
            try
            {
                // The read is capped at the per-file maximum, which bounds memory even if the file
                // grew after its size was queried.
                bytes = await BoundedFileReader.ReadAllBytesAsync(
                    file.Path,
                    VaultAttachmentLimits.MaximumFileBytes);
            }
            catch (Exception exception)
            {
                rejections.Add(LanguageManager.Format("{0}: čitanje datoteke nije uspjelo ({1})", file.Name, exception.Message));
                continue;
            }

            // The real byte count may differ from the reported size, so both limits are checked
            // again on the data actually read. Rejected buffers are zeroed before they are
            // dropped.
            if (bytes.Length > VaultAttachmentLimits.MaximumFileBytes)
            {
                CryptographicOperations.ZeroMemory(bytes);
                rejections.Add(LanguageManager.Format("{0}: datoteka je veća od {1} MiB", file.Name, 8));
                continue;
            }

            if (_attachmentEditors.Sum(attachment => attachment.Content.Length) + bytes.Length > VaultAttachmentLimits.MaximumTotalBytes)
            {
                CryptographicOperations.ZeroMemory(bytes);
                rejections.Add(LanguageManager.Format("{0}: ukupna veličina bi prešla {1} MiB", file.Name, 20));
                continue;
            }

            // An empty or blank content type falls back to the generic binary media type.
            AddAttachmentEditor(new VaultAttachment
            {
                FileName = file.Name,
                MediaType = string.IsNullOrWhiteSpace(file.ContentType) ? "application/octet-stream" : file.ContentType,
                Content = bytes
            });
        }

        // Once any file is rejected, only the rejection list is shown, even if other files in the
        // same batch were added.
        if (rejections.Count > 0) ShowAttachmentStatus(string.Join(Environment.NewLine, rejections), InfoBarSeverity.Warning);
        else ShowAttachmentStatus(LanguageManager.Text("Odabrani privitci su dodani i bit će šifrirani nakon spremanja stavke."), InfoBarSeverity.Success);
    }

    private async void PickCustomIconButton_Click(object sender, RoutedEventArgs e)
    {
        var picker = new Windows.Storage.Pickers.FileOpenPicker
        {
            SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.PicturesLibrary,
            ViewMode = Windows.Storage.Pickers.PickerViewMode.Thumbnail
        };

        // The picker is limited to these image extensions; the stream is then read through
        // ReadBoundedIconAsync.
        foreach (var type in new[] { ".png", ".jpg", ".jpeg", ".gif", ".webp", ".ico", ".bmp" }) picker.FileTypeFilter.Add(type);
        InitializeWithWindow.Initialize(picker, App.WindowHandle);
        var file = await picker.PickSingleFileAsync();
        if (file is null) return;

        try
        {
            await using var stream = await file.OpenStreamForReadAsync();
            SetCustomIcon(await ReadBoundedIconAsync(stream, CancellationToken.None));
            IconPickerStatusText.Text = LanguageManager.Format("Ikona „{0}“ je dodana i bit će šifrirana sa stavkom.", file.Name);
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            IconPickerStatusText.Text = exception.Message;
        }
    }

    private async void ChooseQrImageButton_OnClick(object sender, RoutedEventArgs e)
    {
        try
        {
            var picker = new Windows.Storage.Pickers.FileOpenPicker
            {
                SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.PicturesLibrary,
                ViewMode = Windows.Storage.Pickers.PickerViewMode.Thumbnail
            };

            foreach (var type in new[] { ".png", ".jpg", ".jpeg", ".bmp", ".gif" }) picker.FileTypeFilter.Add(type);
            InitializeWithWindow.Initialize(picker, App.WindowHandle);
            var file = await picker.PickSingleFileAsync();
            if (file is null) return;

            // On success the decoded secret fills the TOTP field, any earlier validation message
            // is closed, and the preview is refreshed.
            LoginTotpBox.Value = await TotpQrImportService.ReadSecretAsync(file);
            ValidationInfoBar.IsOpen = false;
            UpdateLoginTotpPreview();
        }
        catch (Exception exception) when (exception is ArgumentException or FormatException or IOException or System.Runtime.InteropServices.ExternalException or UnauthorizedAccessException or OutOfMemoryException)
        {
            ValidationInfoBar.Title = LanguageManager.Text("QR uvoz nije uspio");
            // A FormatException message is passed through the localizer as its text, while every
            // other caught error gets one generic message.
            ValidationInfoBar.Message = exception is FormatException
                ? LanguageManager.Text(exception.Message)
                : LanguageManager.Text("Odabrana QR slika nije mogla biti sigurno pročitana.");
            ValidationInfoBar.Severity = InfoBarSeverity.Error;
            ValidationInfoBar.IsOpen = true;
        }
    }

    private async Task ExportAttachmentAsync(AttachmentEditor editor)
    {
        var extension = Path.GetExtension(editor.FileName);
        // A missing, blank or over-16-character extension becomes ".bin". For example, a file
        // named "notes" is offered as "notes.bin".
        if (string.IsNullOrWhiteSpace(extension) || extension.Length > 16) extension = ".bin";
        var picker = new Windows.Storage.Pickers.FileSavePicker
        {
            SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.Downloads,
            SuggestedFileName = Path.GetFileNameWithoutExtension(editor.FileName),
            DefaultFileExtension = extension
        };
        // The save dialog offers a single choice, the attachment's own extension.
        picker.FileTypeChoices.Add(LanguageManager.Text("Izvorni format"), [extension]);
        InitializeWithWindow.Initialize(picker, App.WindowHandle);
        var file = await picker.PickSaveFileAsync();
        if (file is null) return;
        try
        {
            // The stored bytes are written out as they are, which is why the message that follows
            // warns that the copy is no longer protected by the vault's encryption.
            await Windows.Storage.FileIO.WriteBytesAsync(file, editor.Content);
            ShowAttachmentStatus(LanguageManager.Text("Kopija je spremljena izvan trezora i više nije zaštićena PRITABEX šifriranjem."), InfoBarSeverity.Warning);
        }
        catch (Exception exception)
        {
            ShowAttachmentStatus(LanguageManager.Format("Kopiju nije moguće spremiti: {0}", exception.Message), InfoBarSeverity.Error);
        }
    }
}
