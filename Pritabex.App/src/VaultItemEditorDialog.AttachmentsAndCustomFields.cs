/*
 * Builds and manages the attachment and custom-field sections of the vault item editor, and the
 * item's icon choice. Each attachment or custom field gets a card built in code, and a matching
 * editor record goes into _attachmentEditors or _customFieldEditors. The add, move, drop and
 * remove code here changes the custom-field list and the CustomFieldsHost children at the same
 * index, so their orders stay in step. BuildAttachments and BuildCustomFields turn the editors
 * back into domain objects; BuildCustomFields throws on invalid input. Attachment buffers are
 * zeroed on removal or clearing, and drag reordering shares the _draggedCustomField field across
 * three handlers.
 */
using Pritabex.App.Controls;
using System.Diagnostics;
using Pritabex.App.Localization;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Storage;
using Windows.Storage.AccessCache;
using Windows.Storage.Pickers;
using Windows.Storage.Provider;
using Windows.Storage.Streams;
using Pritabex.App.Models;
using Pritabex.App.Services;
using Pritabex.Domain;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;

namespace Pritabex.App;

using Application = Microsoft.UI.Xaml.Application;

public sealed partial class VaultItemEditorDialog
{
    /// <summary>
    /// Builds one attachment card from the preview, name, size and type, and save and remove
    /// buttons. It then records an AttachmentEditor for the attachment and appends the card to
    /// AttachmentsHost, so the list and the panel grow together.
    /// </summary>
    private void AddAttachmentEditor(VaultAttachment attachment)
    {
        // The media-type prefix is compared case-insensitively, so "IMAGE/PNG" also gets the image
        // glyph.
        string glyph = attachment.MediaType.StartsWith("image/", StringComparison.OrdinalIgnoreCase)
            ? "\uEB9F"
            : "\uE8A5";
        Border previewHost = new()
        {
            Width = 40,
            Height = 40,
            CornerRadius = new CornerRadius(10),
            Background = Application.Current.Resources["AccentFillColorSecondaryBrush"] as Microsoft.UI.Xaml.Media.Brush,
            Child = new FontIcon { Glyph = glyph, FontSize = 18 }
        };

        TextBlock titleText = new()
        {
            Text = attachment.FileName,
            FontWeight = FontWeights.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        TextBlock metaText = new()
        {
            Text = $"{FormatFileSize(attachment.Content.Length)} · {attachment.MediaType}",
            Style = Application.Current.Resources["CaptionTextBlockStyle"] as Style,
            Foreground = Application.Current.Resources["TextFillColorSecondaryBrush"] as Microsoft.UI.Xaml.Media.Brush,
            TextTrimming = TextTrimming.CharacterEllipsis
        };

        StackPanel meta = new() { Spacing = 2 };
        meta.Children.Add(titleText);
        meta.Children.Add(metaText);

        Button saveButton = new() { Content = LanguageManager.Text("Sačuvaj kopiju") };
        Button removeButton = new()
        {
            Content = LanguageManager.Text("Ukloni"),
            Foreground = Application.Current.Resources["SystemFillColorCriticalBrush"] as Microsoft.UI.Xaml.Media.Brush
        };

        // The four columns hold the preview, the text (which takes the remaining width), and the
        // two buttons at their natural size.
        Grid row = new() { ColumnSpacing = 10 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.Children.Add(previewHost);
        Grid.SetColumn(meta, 1);
        row.Children.Add(meta);
        Grid.SetColumn(saveButton, 2);
        row.Children.Add(saveButton);
        Grid.SetColumn(removeButton, 3);
        row.Children.Add(removeButton);

        Border container = new()
        {
            Padding = new Thickness(10),
            Background = Application.Current.Resources["CardBackgroundFillColorSecondaryBrush"] as Microsoft.UI.Xaml.Media.Brush,
            BorderBrush = Application.Current.Resources["CardStrokeColorDefaultBrush"] as Microsoft.UI.Xaml.Media.Brush,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Child = row
        };

        // The editor keeps the container so RemoveAttachment can later take the same card out of
        // AttachmentsHost.
        AttachmentEditor editor = new(
            attachment.Id,
            attachment.FileName,
            attachment.MediaType,
            attachment.Content,
            attachment.CreatedAt,
            container);

        // The handlers capture this editor, so each card's buttons act only on its own attachment.
        saveButton.Click += async (_, _) => await SaveAttachmentCopyAsync(editor);
        removeButton.Click += (_, _) => RemoveAttachment(editor);

        _attachmentEditors.Add(editor);
        AttachmentsHost.Children.Add(container);
        // Refreshes the empty-state info bar now that the list has at least one entry.
        UpdateAttachmentsState();
    }

    /// <summary>
    /// Copies each buffer with ToArray, so the returned attachments keep their bytes after
    /// RemoveAttachment or ClearAttachmentBuffers zero the editor buffers. It must run before
    /// ClearAttachmentBuffers if the content is to survive.
    /// </summary>
    private IReadOnlyList<VaultAttachment> BuildAttachments() =>
        _attachmentEditors
            .Select(editor => new VaultAttachment
            {
                Id = editor.Id,
                FileName = editor.FileName,
                MediaType = editor.MediaType,
                Content = editor.Content.ToArray(),
                CreatedAt = editor.CreatedAt
            })
            .ToList();

    /// <summary>
    /// Writes the attachment bytes to a user-chosen file and reports the outcome in
    /// AttachmentStatusInfoBar. Any exception, from the picker or the write, ends up as an error
    /// message rather than leaving the async handler.
    /// </summary>
    private async Task SaveAttachmentCopyAsync(AttachmentEditor editor)
    {
        try
        {
            FileSavePicker picker = new();
            picker.SuggestedFileName = editor.FileName;
            string extension = Path.GetExtension(editor.FileName);
            // A name with no extension gets only the catch-all "all files" choice. For
            // "report.pdf", a "PDF datoteka" choice with ".pdf" is added first.
            if (!string.IsNullOrWhiteSpace(extension))
            {
                picker.FileTypeChoices.Add($"{extension.TrimStart('.').ToUpperInvariant()} datoteka", new List<string> { extension });
            }
            picker.FileTypeChoices.Add("Sve datoteke", new List<string> { ".*" });

            // The picker needs the owner window handle before it can be shown from a desktop app.
            WinRT.Interop.InitializeWithWindow.Initialize(picker, App.WindowHandle);
            StorageFile? destination = await picker.PickSaveFileAsync();
            // A null result means the user cancelled, so no status is shown.
            if (destination == null)
            {
                return;
            }

            // Deferring updates holds back the file's provider until the write finishes.
            // CompleteUpdatesAsync then reports whether it accepted the file, and any status other
            // than Complete is shown as a warning.
            CachedFileManager.DeferUpdates(destination);
            await FileIO.WriteBytesAsync(destination, editor.Content);
            FileUpdateStatus updateStatus = await CachedFileManager.CompleteUpdatesAsync(destination);
            ShowAttachmentStatus(
                updateStatus == FileUpdateStatus.Complete
                    ? $"Datoteka „{editor.FileName}” je sačuvana."
                    : $"Datoteka „{editor.FileName}” je sačuvana, ali Windows je ostavio status: {updateStatus}.",
                updateStatus == FileUpdateStatus.Complete ? InfoBarSeverity.Success : InfoBarSeverity.Warning);
        }
        catch (Exception ex)
        {
            ShowAttachmentStatus($"Čuvanje kopije nije uspjelo: {ex.Message}", InfoBarSeverity.Error);
        }
    }

    /// <summary>
    /// Does nothing for an editor already removed, so a repeated click cannot zero or detach twice.
    /// </summary>
    private void RemoveAttachment(AttachmentEditor editor)
    {
        if (!_attachmentEditors.Remove(editor))
        {
            return;
        }

        AttachmentsHost.Children.Remove(editor.Container);
        // Wipes the buffer after the card is gone, so the bytes do not stay in memory once the
        // attachment leaves the dialog.
        System.Security.Cryptography.CryptographicOperations.ZeroMemory(editor.Content);
        UpdateAttachmentsState();
    }

    private void UpdateAttachmentsState()
    {
        AttachmentsEmptyInfo.IsOpen = _attachmentEditors.Count == 0;
    }

    private void ShowAttachmentStatus(string message, InfoBarSeverity severity)
    {
        AttachmentStatusInfoBar.Message = message;
        AttachmentStatusInfoBar.Severity = severity;
        AttachmentStatusInfoBar.IsOpen = true;
    }

    /// <summary>
    /// Zeroes every attachment buffer and empties the editor list. It does not touch
    /// AttachmentsHost or the empty-state info bar.
    /// </summary>
    private void ClearAttachmentBuffers()
    {
        foreach (AttachmentEditor editor in _attachmentEditors)
        {
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(editor.Content);
        }

        _attachmentEditors.Clear();
    }

    /// <summary>
    /// Picks the largest unit the value reaches and keeps up to two decimals. For example, 1536
    /// gives "1.5 KiB", 1048576 gives "1 MiB", and 512 gives "512 B". The decimal separator follows
    /// the current culture.
    /// </summary>
    private static string FormatFileSize(long bytes)
    {
        if (bytes >= 1024 * 1024)
        {
            return $"{bytes / 1024d / 1024d:0.##} MiB";
        }
        if (bytes >= 1024)
        {
            return $"{bytes / 1024d:0.##} KiB";
        }
        return $"{bytes} B";
    }

    private void AddCustomFieldButton_OnClick(object sender, RoutedEventArgs e)
    {
        // Caps the item at 50 custom fields and shows the reason instead of adding.
        if (_customFieldEditors.Count >= 50)
        {
            ValidationInfoBar.Message = "Jedna prilagođena stavka može imati najviše 50 polja.";
            ValidationInfoBar.IsOpen = true;
            return;
        }

        // The selected ComboBoxItem's Tag must parse as a CustomFieldType. With no selection or an
        // unknown tag, nothing is added and the info bar is left unchanged.
        if ((CustomFieldTypeBox.SelectedItem as ComboBoxItem)?.Tag is { } tag &&
            Enum.TryParse(tag.ToString(), out CustomFieldType fieldType))
        {
            AddCustomFieldEditor(fieldType);
            ValidationInfoBar.IsOpen = false;
        }
    }

    private void AddLoginTemplateButton_OnClick(object sender, RoutedEventArgs e)
    {
        // The template adds four fields, so 46 existing fields is the most allowed: 46 + 4 = 50.
        if (_customFieldEditors.Count > 46)
        {
            ValidationInfoBar.Message = "Nema dovoljno prostora za četiri polja predloška.";
            ValidationInfoBar.IsOpen = true;
            return;
        }

        AddCustomFieldEditor(CustomFieldType.Url);
        AddCustomFieldEditor(CustomFieldType.Username);
        AddCustomFieldEditor(CustomFieldType.Password);
        AddCustomFieldEditor(CustomFieldType.Checkbox);
        ValidationInfoBar.IsOpen = false;
    }

    /// <summary>
    /// Builds one custom-field card: a type caption, a header row with drag handle, label box and
    /// actions menu, and a value control chosen by type. An existing field keeps its Id, label and
    /// value; a new one gets a fresh Guid and a default label.
    /// </summary>
    private void AddCustomFieldEditor(CustomFieldType fieldType, CustomItemField? existingField = null)
    {
        TextBox labelBox = new()
        {
            Header = "Naziv polja",
            Text = existingField?.Label ?? CreateDefaultFieldLabel(fieldType),
            MaxLength = 80,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        FrameworkElement valueControl = CreateCustomValueControl(fieldType, existingField?.Value ?? string.Empty);

        Button dragHandle = new()
        {
            Width = 38,
            Height = 38,
            Padding = new Thickness(0),
            CanDrag = true,
            Content = new FontIcon { Glyph = "\uE700", FontSize = 16 }
        };
        Button moreButton = new()
        {
            Width = 38,
            Height = 38,
            Padding = new Thickness(0),
            Content = new FontIcon { Glyph = "\uE712", FontSize = 16 }
        };
        ToolTipService.SetToolTip(dragHandle, LanguageManager.Text("Povucite za promjenu redoslijeda"));
        ToolTipService.SetToolTip(moreButton, LanguageManager.Text("Radnje polja"));
        AutomationProperties.SetName(dragHandle, LanguageManager.Text("Povucite za promjenu redoslijeda"));
        AutomationProperties.SetName(moreButton, LanguageManager.Text("Radnje polja"));

        Grid header = new() { ColumnSpacing = 8 };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.Children.Add(dragHandle);
        Grid.SetColumn(labelBox, 1);
        header.Children.Add(labelBox);
        Grid.SetColumn(moreButton, 2);
        header.Children.Add(moreButton);

        StackPanel content = new() { Spacing = 9 };
        content.Children.Add(new TextBlock
        {
            Text = CustomFieldTypeLabel(fieldType),
            FontSize = 12,
            Foreground = Application.Current.Resources["TextFillColorSecondaryBrush"] as Microsoft.UI.Xaml.Media.Brush
        });
        content.Children.Add(header);
        content.Children.Add(valueControl);

        Border container = new()
        {
            Padding = new Thickness(12),
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1),
            BorderBrush = Application.Current.Resources["CardStrokeColorDefaultBrush"] as Microsoft.UI.Xaml.Media.Brush,
            Child = content
        };

        CustomFieldEditor editor = new(existingField?.Id ?? Guid.NewGuid(), fieldType, labelBox, valueControl, container);
        // Starting a drag records this editor in the shared field that the host's DragOver and
        // Drop handlers read. The Id is also placed as text in the data package.
        dragHandle.DragStarting += (_, args) =>
        {
            _draggedCustomField = editor;
            args.Data.RequestedOperation = DataPackageOperation.Move;
            args.Data.SetText(editor.Id.ToString("D"));
        };
        // Cleared when the drag ends anywhere, so a later foreign drag is not taken for this field.
        dragHandle.DropCompleted += (_, _) => _draggedCustomField = null;

        MenuFlyoutItem moveUp = new() { Text = LanguageManager.Text("Pomjeri polje gore") };
        MenuFlyoutItem moveDown = new() { Text = LanguageManager.Text("Pomjeri polje dolje") };
        MenuFlyoutItem remove = new() { Text = LanguageManager.Text("Ukloni polje") };
        // Moves by one position; the bounds check in MoveCustomField ignores moves past either
        // end.
        moveUp.Click += (_, _) => MoveCustomField(editor, -1);
        moveDown.Click += (_, _) => MoveCustomField(editor, 1);
        remove.Click += (_, _) => RemoveCustomField(editor);
        MenuFlyout flyout = new();
        flyout.Items.Add(moveUp);
        flyout.Items.Add(moveDown);
        flyout.Items.Add(new MenuFlyoutSeparator());
        flyout.Items.Add(remove);
        moreButton.Flyout = flyout;

        _customFieldEditors.Add(editor);
        CustomFieldsHost.Children.Add(container);
        UpdateCustomFieldsState();
    }

    /// <summary>
    /// Accepts a move only while a field from this dialog is being dragged. Other drags get no
    /// accepted operation, so they cannot be dropped here.
    /// </summary>
    private void CustomFieldsHost_OnDragOver(object sender, DragEventArgs e)
    {
        if (_draggedCustomField is null)
        {
            return;
        }

        e.AcceptedOperation = DataPackageOperation.Move;
        e.DragUIOverride.Caption = LanguageManager.Text("Premjesti polje");
        e.DragUIOverride.IsCaptionVisible = true;
        e.DragUIOverride.IsGlyphVisible = false;
    }

    /// <summary>
    /// Reorders the dragged field to the slot under the pointer, changing both the editor list and
    /// the host children. The shared field is cleared first, so every exit path leaves it empty.
    /// </summary>
    private void CustomFieldsHost_OnDrop(object sender, DragEventArgs e)
    {
        CustomFieldEditor? editor = _draggedCustomField;
        _draggedCustomField = null;
        if (editor is null)
        {
            return;
        }

        // A field removed during the drag is no longer in the list, so the drop is ignored.
        int oldIndex = _customFieldEditors.IndexOf(editor);
        if (oldIndex < 0)
        {
            return;
        }
        Point drop = e.GetPosition(CustomFieldsHost);
        // Defaults to the end. It becomes the first card whose vertical midpoint lies below the
        // pointer, which means dropping on the upper half of a card inserts before it.
        int newIndex = CustomFieldsHost.Children.Count;
        for (int index = 0; index < CustomFieldsHost.Children.Count; index++)
        {
            if (CustomFieldsHost.Children[index] is not FrameworkElement element)
            {
                continue;
            }

            Point elementPosition = element.TransformToVisual(CustomFieldsHost).TransformPoint(new Point());
            if (drop.Y < elementPosition.Y + element.ActualHeight / 2)
            {
                newIndex = index;
                break;
            }
        }
        // Removing the field first shifts every later slot up by one. For example, with five
        // fields, dragging index 1 above the midpoint of index 4 gives 4, then 3. Dropping below
        // all cards gives 5, then 4.
        if (newIndex > oldIndex)
        {
            newIndex--;
        }
        // Keeps the index valid for Insert after the removal, whose valid range is 0 to Count − 1.
        newIndex = Math.Clamp(newIndex, 0, _customFieldEditors.Count - 1);
        if (newIndex == oldIndex)
        {
            return;
        }

        _customFieldEditors.RemoveAt(oldIndex);
        _customFieldEditors.Insert(newIndex, editor);
        CustomFieldsHost.Children.RemoveAt(oldIndex);
        CustomFieldsHost.Children.Insert(newIndex, editor.Container);
    }

    /// <summary>
    /// Turns the editors into fields in display order, throwing on the first problem. It throws on
    /// an empty list, on a label rejected by Required, on a label repeated regardless of case, or
    /// on a non-empty URL value that is not an absolute http or https address.
    /// </summary>
    private IReadOnlyList<CustomItemField> BuildCustomFields()
    {
        if (_customFieldEditors.Count == 0)
        {
            throw new ArgumentException("Dodajte najmanje jedno polje u prilagođenu stavku.");
        }

        HashSet<string> labels = new(StringComparer.OrdinalIgnoreCase);
        List<CustomItemField> fields = new(_customFieldEditors.Count);
        foreach (CustomFieldEditor editor in _customFieldEditors)
        {
            string label = Required(editor.LabelBox.Text, "Svako prilagođeno polje mora imati naziv.");
            if (!labels.Add(label))
            {
                throw new ArgumentException($"Naziv polja „{label}“ se ponavlja.");
            }
            string value = editor.GetValue();
            if (editor.FieldType == CustomFieldType.Url && !string.IsNullOrWhiteSpace(value) &&
                (!Uri.TryCreate(value, UriKind.Absolute, out Uri? uri) ||
                 (!string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) &&
                  !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))))
            {
                throw new FormatException($"Polje „{label}“ mora sadržavati potpunu HTTP ili HTTPS adresu.");
            }

            fields.Add(new CustomItemField
            {
                Id = editor.Id,
                Label = label,
                FieldType = editor.FieldType,
                Value = value
            });
        }

        return fields;
    }

    private FrameworkElement CreateCustomValueControl(CustomFieldType fieldType, string value)
    {
        switch (fieldType)
        {
            case CustomFieldType.Password:
                return new SecretEditorControl
                {
                    Header = "Vrijednost",
                    Value = value,
                    MaxLength = 100000,
                    AllowGenerate = true
                };

            // Only a value that bool.TryParse reads as true, such as "True" or "true", starts
            // checked; anything else, including an empty value, starts unchecked.
            case CustomFieldType.Checkbox:
                return new CheckBox
                {
                    Content = "Označeno",
                    IsChecked = bool.TryParse(value, out bool isChecked) && isChecked
                };

            case CustomFieldType.Date:
                CalendarDatePicker datePicker = new() { Header = "Datum" };
                // Only an exact yyyy-MM-dd value fills the picker; anything else leaves it empty.
                // The date becomes local midnight, because the DateTime built here has unspecified
                // kind.
                if (DateOnly.TryParseExact(value, "yyyy-MM-dd", out DateOnly date))
                {
                    datePicker.Date = new DateTimeOffset(date.ToDateTime(TimeOnly.MinValue));
                }
                return datePicker;

            // Text, Username, Url, Email, Number, MultilineText and any other type share a plain
            // TextBox. Only MultilineText accepts returns, wraps, and gets a taller minimum
            // height.
            default:
                return new TextBox
                {
                    Header = "Vrijednost",
                    Text = value,
                    MaxLength = 100000,
                    AcceptsReturn = fieldType == CustomFieldType.MultilineText,
                    TextWrapping = fieldType == CustomFieldType.MultilineText ? TextWrapping.Wrap : TextWrapping.NoWrap,
                    MinHeight = fieldType == CustomFieldType.MultilineText ? 92 : 0,
                    PlaceholderText = CustomFieldPlaceholder(fieldType)
                };
        }
    }

    /// <summary>
    /// The editor list and the host children are changed at the same indices, which keeps their
    /// orders matching. The drop handler relies on that when it reads positions from the host.
    /// </summary>
    private void MoveCustomField(CustomFieldEditor editor, int offset)
    {
        int oldIndex = _customFieldEditors.IndexOf(editor);
        int newIndex = oldIndex + offset;
        if (oldIndex < 0 || newIndex < 0 || newIndex >= _customFieldEditors.Count)
        {
            return;
        }

        _customFieldEditors.RemoveAt(oldIndex);
        _customFieldEditors.Insert(newIndex, editor);
        CustomFieldsHost.Children.RemoveAt(oldIndex);
        CustomFieldsHost.Children.Insert(newIndex, editor.Container);
    }

    private void RemoveCustomField(CustomFieldEditor editor)
    {
        _customFieldEditors.Remove(editor);
        CustomFieldsHost.Children.Remove(editor.Container);
        UpdateCustomFieldsState();
    }

    private void UpdateCustomFieldsState()
    {
        CustomFieldsEmptyInfo.IsOpen = _customFieldEditors.Count == 0;
    }

    /// <summary>
    /// Appends the first free number, compared case-insensitively against trimmed labels. For
    /// example, if "Lozinka" exists it yields "Lozinka 2", and if that exists too it yields
    /// "Lozinka 3".
    /// </summary>
    private string CreateDefaultFieldLabel(CustomFieldType fieldType)
    {
        string baseLabel = CustomFieldTypeLabel(fieldType);
        string label = baseLabel;
        int suffix = 2;
        while (_customFieldEditors.Any(editor => string.Equals(editor.LabelBox.Text.Trim(), label, StringComparison.OrdinalIgnoreCase)))
        {
            label = $"{baseLabel} {suffix++}";
        }

        return label;
    }

    /// <summary>
    /// Any enum value not listed falls back to "Polje".
    /// </summary>
    private static string CustomFieldTypeLabel(CustomFieldType fieldType) => fieldType switch
    {
        CustomFieldType.Text => "Tekst",
        CustomFieldType.Username => "Korisničko ime",
        CustomFieldType.Password => "Lozinka",
        CustomFieldType.Url => "URL adresa",
        CustomFieldType.Email => "E-mail",
        CustomFieldType.Number => "Broj",
        CustomFieldType.Date => "Datum",
        CustomFieldType.Checkbox => "Checkbox",
        CustomFieldType.MultilineText => "Višeredni tekst",
        _ => "Polje"
    };

    private static string CustomFieldPlaceholder(CustomFieldType fieldType) => fieldType switch
    {
        CustomFieldType.Url => "https://example.com",
        CustomFieldType.Email => "ime@example.com",
        CustomFieldType.Username => "Korisničko ime ili e-mail",
        CustomFieldType.Number => "0",
        _ => string.Empty
    };

    /// <summary>
    /// Lets the user pick an image file as the item icon and stores its bytes in place of any
    /// chosen glyph. BeginPicker's result is handed to RestoreMainWindowAfterAll in finally, so
    /// every path, including early returns and exceptions, passes through it.
    /// </summary>
    private async void ChooseIconImageButton_OnClick(object sender, RoutedEventArgs e)
    {
        // Refuses to start a second picker while one is already open.
        if (FileDialogLauncher.IsPickerOpen)
        {
            IconPickerStatusText.Text = "Postojeći prozor za odabir datoteke je i dalje otvoren.";
            return;
        }

        bool ownsWindowRestore = FileDialogLauncher.BeginPicker();
        try
        {
            (bool success, StorageFile? selectedFile) = await FileDialogLauncher.CompleteAsync(async () =>
            {
                FileOpenPicker picker = new();
                picker.ViewMode = PickerViewMode.Thumbnail;
                picker.SuggestedStartLocation = PickerLocationId.PicturesLibrary;
                picker.FileTypeFilter.Add(".png");
                picker.FileTypeFilter.Add(".jpg");
                picker.FileTypeFilter.Add(".jpeg");
                picker.FileTypeFilter.Add(".bmp");
                picker.FileTypeFilter.Add(".gif");
                picker.FileTypeFilter.Add(".tif");
                picker.FileTypeFilter.Add(".tiff");
                IntPtr windowHandle = WindowHandleCache.Resolve(XamlRoot?.Content);
                if (windowHandle == IntPtr.Zero)
                {
                    throw new InvalidOperationException("Glavni prozor nije spreman za današnje odabire slike.");
                }
                WinRT.Interop.InitializeWithWindow.Initialize(picker, windowHandle);
                return await picker.PickSingleFileAsync();
            });
            // A false success flag is reported to the user; a null file with success means the
            // user cancelled, so nothing changes.
            if (!success)
            {
                IconPickerStatusText.Text = "Današnji odabir slike za osnovne podatke nije završen. Zaključajte i otključajte trezor za ponovni pokušaj.";
                return;
            }
            if (selectedFile is null)
            {
                return;
            }

            byte[] selectedIcon;
            using (IRandomAccessStreamWithContentType stream = await selectedFile.OpenReadAsync())
            {
                // The size is checked before reading, so an oversized file is never loaded. The
                // limit is shown in whole MiB, because the integer division rounds down.
                if (stream.Size > VaultItemIconLimits.MaximumImageBytes)
                {
                    IconPickerStatusText.Text = $"Slika je veća od {VaultItemIconLimits.MaximumImageBytes / 1024 / 1024} MiB.";
                    return;
                }

                // Loads the whole stream and copies it into a new array. DetachStream separates
                // the reader from the stream, leaving the using block to close it.
                DataReader reader = new(stream);
                await reader.LoadAsync((uint)stream.Size);
                selectedIcon = new byte[(int)stream.Size];
                reader.ReadBytes(selectedIcon);
                reader.DetachStream();
            }
            // The old icon buffer is cleared before the new bytes replace it.
            ClearIconBuffer();
            _selectedIconImageData = selectedIcon;
            ApplySelectedItemIcon();
            _iconManuallySelected = true;
            _selectedIconKey = string.Empty;
            // The flag makes ItemIconGrid_OnSelectionChanged skip this selection change made in
            // code, so clearing the grid does not count as a user choice.
            _syncingIconSelection = true;
            ItemIconGrid.SelectedItem = null;
            _syncingIconSelection = false;
            IconPickerStatusText.Text = $"Odabrana je slika: {selectedFile.Name}.";
        }
        catch (Exception ex)
        {
            IconPickerStatusText.Text = "Upravljački program slikovnog formata nije uspio da učita predviđenu sliku.";
            Debug.WriteLine($"PritabexProfile: Item image load was blocked by the system image decoder. {ex.GetType().Name}: {ex.Message}");
        }
        finally
        {
            FileDialogLauncher.RestoreMainWindowAfterAll(ownsWindowRestore);
        }
    }

    /// <summary>
    /// Applies a glyph the user chose from the grid. It ignores changes made while
    /// _syncingIconSelection is set and selections that are not icon options, such as the null set
    /// when an image is picked.
    /// </summary>
    private void ItemIconGrid_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_syncingIconSelection ||
            ItemIconGrid.SelectedItem is not VaultItemIconOption option)
        {
            return;
        }

        // Clears the picked image buffer, so the chosen glyph takes its place.
        ClearIconBuffer();
        _selectedIconKey = option.Key;
        _iconManuallySelected = true;
        ApplySelectedItemIcon();
        IconPickerStatusText.Text = LanguageManager.Format("Odabrana je ikona: {0}.", option.Label);
    }
}
