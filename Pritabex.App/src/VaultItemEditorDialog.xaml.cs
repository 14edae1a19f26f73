/*
 * Lets the user create or edit a vault item. The constructor sets the type, icon and bucket state
 * from an existing item, a template or defaults, then fills the bucket list. Selecting a bucket
 * rebuilds the category choices, and selecting a type shows that type's panel. Width changes
 * switch paired fields between one row and stacked rows. Saving goes through TryPrepareSave, which
 * either stores the built item in ResultItem and sets SaveRequested, or shows the validation error
 * and keeps the dialog open. For login items, a TOTP secret that is typed or imported from a URI
 * or QR image drives a preview code that a one-second timer refreshes while the dialog is open.
 */
using Pritabex.App.Localization;
using Pritabex.App.Models;
using Pritabex.Domain;
using Pritabex.Security;
using Microsoft.UI.Xaml;
using System.Text.Json;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Windows.Storage;
using System.Linq;
using System.Security.Cryptography;
using WinRT.Interop;
using Pritabex.Application;
using Pritabex.App.Controls;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Windows.Storage.Pickers;

namespace Pritabex.App;

public sealed partial class VaultItemEditorDialog : ContentDialog
{
    private readonly List<AttachmentEditor> _attachmentEditors = [];
    private readonly List<CustomFieldEditor> _customFieldEditors = [];
    private readonly TotpService _totpService = new();
    /// <summary>
    /// Ticks every second so the countdown text moves by one each tick. It is started from Opened
    /// or UpdateLoginTotpPreview, and stopped when the secret is blank or invalid or the dialog
    /// closes.
    /// </summary>
    private readonly DispatcherTimer _totpTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Holds the last generated code, or null whenever there is no valid code.
    /// CopyLoginTotpButton_OnClick checks this before copying.
    /// </summary>
    private string? _currentLoginTotpCode;

    public VaultItemEditorDialog(
        VaultItemType initialType,
        IReadOnlyList<VaultCategory> buckets,
        IReadOnlyList<VaultCategory> categories,
        VaultItem? existingItem = null,
        VaultItemTemplateDefinition? template = null,
        Guid? templatePickerBucketId = null)
    {
        InitializeComponent();
        _existingItem = existingItem;
        _buckets = buckets;
        _categories = categories;
        // When editing, the existing item's type wins over initialType.
        _selectedType = existingItem?.Type ?? initialType;
        _selectedIconKey = existingItem?.IconKey ?? VaultItemIconCatalog.DefaultKey(_selectedType);
        _selectedIconImageMediaType = existingItem?.IconImageMediaType;
        _selectedIconImageData = existingItem?.IconImageData?.ToArray();
        // The icon counts as chosen by hand if the existing item has a non-blank key or image
        // data, so a later type change will not replace it with the type's default icon.
        _iconManuallySelected =
            !string.IsNullOrWhiteSpace(existingItem?.IconKey) ||
            _selectedIconImageData is not null;
        Title = LanguageManager.Text(existingItem is null ? "Nova stavka" : "Uredi stavku");
        // ShowLocalizedAsync's Apply reaches neither date picker headers nor the flyouts' content.
        LicensePurchasedBox.Header = LanguageManager.Text("Datum kupnje");
        LicenseExpiresBox.Header = LanguageManager.Text("Datum isteka");
        LanguageManager.Apply(TotpImportFlyout.Content);
        LanguageManager.Apply(TotpQrImportFlyout.Content);
        PrimaryButtonClick += OnPrimaryButtonClick;
        // Starts the timer only if the preview is visible and copy is enabled, which means a code
        // was actually generated. UpdateLoginTotpPreview itself only starts the timer once the
        // dialog is loaded.
        Opened += (_, _) =>
        {
            UpdateLoginTotpPreview();
            if (LoginTotpPreviewPanel.Visibility == Visibility.Visible && CopyLoginTotpButton.IsEnabled)
            {
                _totpTimer.Start();
            }
        };
        _totpTimer.Tick += (_, _) => UpdateLoginTotpPreview();
        // On close, stops the timer and drops the held code so no TOTP code stays in the dialog
        // after it is dismissed.
        Closed += (_, _) =>
        {
            _totpTimer.Stop();
            _currentLoginTotpCode = null;
            ClearAttachmentBuffers();
            ClearIconBuffer();
        };

        CustomFieldTypeBox.SelectedIndex = 0;
        // Sorted by SortOrder, then Name. This order decides which bucket is at index 0, which
        // SelectBucket uses as its fallback.
        foreach (var bucket in buckets.OrderBy(bucket => bucket.SortOrder).ThenBy(bucket => bucket.Name))
        {
            BucketBox.Items.Add(new CategoryChoice(bucket.Id, DisplayBucketName(bucket)));
        }

        // Bucket lookup order: the existing item's BucketId, then the bucket of the category
        // matching the existing item's CategoryId, then the default bucket for the selected type.
        var initialBucketId = existingItem?.BucketId
            ?? categories.FirstOrDefault(category => category.Id == existingItem?.CategoryId)?.BucketId
            ?? DefaultVaultBuckets.ForType(_selectedType);
        SelectBucket(initialBucketId);
        SelectType(_selectedType);
        ApplySelectedItemIcon();

        if (existingItem is not null)
        {
            // The type cannot be changed on an existing item.
            ItemTypeBox.IsEnabled = false;
            DeleteButton.Visibility = Visibility.Visible;
            Populate(existingItem);
        }
        else if (template is not null)
        {
            ApplyTemplate(template);
            // ApplyTemplate has already selected the suggested bucket; a bucket chosen in the
            // template picker takes precedence over it here.
            SelectBucket(templatePickerBucketId ?? template.SuggestedBucketId);
        }
    }

    /// <summary>
    /// Always sets the bucket and title, then fills only the fields for _selectedType, not a type
    /// taken from the template. A Custom item gets one editor per prototype field, or a single
    /// empty Text field when the template defines none. Other types get only the title and bucket.
    /// </summary>
    private void ApplyTemplate(VaultItemTemplateDefinition template)
    {
        SelectBucket(template.SuggestedBucketId);
        TitleBox.Text = LanguageManager.Text(template.SuggestedTitle ?? template.SourceName);

        if (_selectedType == VaultItemType.Login)
        {
            LoginWebsiteBox.Text = template.Website ?? string.Empty;
            return;
        }

        if (_selectedType == VaultItemType.Server)
        {
            ServerProtocolBox.Text = template.ServerProtocol ?? string.Empty;
            // A missing port leaves the box empty instead of showing a value.
            ServerPortBox.Text = template.ServerPort?.ToString() ?? string.Empty;
            return;
        }

        if (_selectedType == VaultItemType.Custom)
        {
            var prototypeFields = template.CreateFields();
            if (prototypeFields.Count == 0)
            {
                AddCustomFieldEditor(CustomFieldType.Text);
                return;
            }

            foreach (var field in prototypeFields)
            {
                AddCustomFieldEditor(field.FieldType, field);
            }
        }
    }

    public VaultItem? ResultItem { get; private set; }

    public bool SaveRequested { get; private set; }

    public bool DeleteRequested { get; private set; }

    public IReadOnlyList<VaultItemIconOption> IconChoices { get; } = VaultItemIconCatalog.Options;

    /// <summary>
    /// Below 620 px wide, the layout goes compact: smaller right padding and stacked fields. The
    /// icon picker width is the width minus 32, clamped to 280–450. For example, 400 gives 368, 300
    /// gives 280, and 1000 gives 450.
    /// </summary>
    private void EditorScrollViewer_OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        var compact = e.NewSize.Width < 620;
        EditorScrollViewer.Padding = compact
            ? new Thickness(0, 0, 8, 0)
            : new Thickness(0, 0, 20, 0);
        IconPickerPanel.Width = Math.Clamp(e.NewSize.Width - 32, 280d, 450d);

        ArrangeEditorFields(OrganizationFieldsGrid, compact, false,
            ItemTypeBox, BucketBox, CategoryBox);
        ArrangeEditorFields(TagsGrid, compact, true, TagsBox, FavoriteBox);
        ArrangeEditorFields(LicenseDatesGrid, compact, false,
            LicensePurchasedBox, LicenseExpiresBox);
        ArrangeEditorFields(IdentityContactGrid, compact, false,
            IdentityEmailBox, IdentityPhoneBox);
        ArrangeEditorFields(IdentityCityGrid, compact, false,
            IdentityCityBox, IdentityPostalBox);
        ArrangeEditorFields(CardExpiryGrid, compact, false,
            CardMonthBox, CardYearBox, CardCvvBox);
        ArrangeEditorFields(BankRoutingGrid, compact, false,
            BankSwiftBox, BankRoutingBox);
        ArrangeEditorFields(ServerConnectionGrid, compact, false,
            ServerPortBox, ServerProtocolBox);
        ArrangeEditorFields(TotpImportActionsGrid, compact, false,
            TotpUriImportButton, TotpQrImportButton);
        ArrangeEditorFields(PasskeyDatesGrid, compact, false,
            PasskeyCreatedBox, PasskeyLastUsedBox);
        ArrangeEditorFields(CustomFieldGrid, compact, true, CustomFieldTypeBox, AddCustomFieldButton);
        ArrangeEditorFields(AttachmentsHeaderGrid, compact, true,
            AttachmentsHeaderIntro, AddAttachmentButton);
    }

    /// <summary>
    /// Rebuilds the grid from scratch on every call; clearing the definitions first stops repeated
    /// resizes from adding extra rows or columns. Compact mode uses one star column and one Auto
    /// row per field, in argument order. Wide mode uses one Auto row and one column per field.
    /// Every column is star-sized, except that the last one is Auto when lastColumnIsAuto is set,
    /// so a button or checkbox keeps its natural width beside the inputs.
    /// </summary>
    private static void ArrangeEditorFields(
        Grid grid,
        bool compact,
        bool lastColumnIsAuto,
        params FrameworkElement[] fields)
    {
        grid.ColumnDefinitions.Clear();
        grid.RowDefinitions.Clear();

        if (compact)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            for (var index = 0; index < fields.Length; index++)
            {
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                Grid.SetColumn(fields[index], 0);
                Grid.SetRow(fields[index], index);
            }

            return;
        }

        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        for (var index = 0; index < fields.Length; index++)
        {
            var auto = lastColumnIsAuto && index == fields.Length - 1;
            grid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = auto
                    ? GridLength.Auto
                    : new GridLength(1, GridUnitType.Star),
            });
            Grid.SetColumn(fields[index], index);
            Grid.SetRow(fields[index], 0);
        }
    }

    /// <summary>
    /// Ignores items whose Tag does not parse as a VaultItemType.
    /// </summary>
    private void ItemTypeBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (ItemTypeBox.SelectedItem is ComboBoxItem item &&
            Enum.TryParse<VaultItemType>(item.Tag?.ToString(), out var type))
        {
            _selectedType = type;
            // Resets the icon to the type default only if the user has not picked an icon or
            // supplied image data.
            if (!_iconManuallySelected && _selectedIconImageData is null)
            {
                _selectedIconKey = VaultItemIconCatalog.DefaultKey(type);
                ApplySelectedItemIcon();
            }

            UpdatePanels();
            // Only new items follow the type's default bucket; an existing item keeps its bucket.
            if (_existingItem is null)
            {
                SelectBucket(DefaultVaultBuckets.ForType(type));
            }
        }
    }

    /// <summary>
    /// Each panel shows only for its own type, except that SshKey and ApiCredential share KeyPanel.
    /// </summary>
    private void UpdatePanels()
    {
        LoginPanel.Visibility = _selectedType == VaultItemType.Login ? Visibility.Visible : Visibility.Collapsed;
        LicensePanel.Visibility = _selectedType == VaultItemType.SoftwareLicense ? Visibility.Visible : Visibility.Collapsed;
        NotePanel.Visibility = _selectedType == VaultItemType.SecureNote ? Visibility.Visible : Visibility.Collapsed;
        IdentityPanel.Visibility = _selectedType == VaultItemType.Identity ? Visibility.Visible : Visibility.Collapsed;
        CardPanel.Visibility = _selectedType == VaultItemType.PaymentCard ? Visibility.Visible : Visibility.Collapsed;
        BankPanel.Visibility = _selectedType == VaultItemType.BankAccount ? Visibility.Visible : Visibility.Collapsed;
        ServerPanel.Visibility = _selectedType == VaultItemType.Server ? Visibility.Visible : Visibility.Collapsed;
        KeyPanel.Visibility = _selectedType is VaultItemType.SshKey or VaultItemType.ApiCredential
            ? Visibility.Visible
            : Visibility.Collapsed;
        PasskeyPanel.Visibility = _selectedType == VaultItemType.Passkey ? Visibility.Visible : Visibility.Collapsed;
        CustomPanel.Visibility = _selectedType == VaultItemType.Custom ? Visibility.Visible : Visibility.Collapsed;
        // Sets a default key kind only when nothing is selected: index 0 for SshKey, 1 otherwise.
        // A choice the user already made survives switching between the two key types.
        if (KeyPanel.Visibility == Visibility.Visible && KeyKindBox.SelectedIndex < 0)
        {
            KeyKindBox.SelectedIndex = _selectedType == VaultItemType.SshKey ? 0 : 1;
        }

        if (KeyPanel.Visibility == Visibility.Visible)
        {
            UpdateKeySecretMode();
        }
    }

    /// <summary>
    /// Falls back to SshPrivateKey for SshKey items and RecoveryCode for other types when no item
    /// is selected or its Tag does not parse.
    /// </summary>
    private SecretKeyKind SelectedKeyKind()
    {
        return KeyKindBox.SelectedItem is ComboBoxItem item
               && Enum.TryParse(item.Tag?.ToString(), out SecretKeyKind kind)
            ? kind
            : _selectedType == VaultItemType.SshKey
                ? SecretKeyKind.SshPrivateKey
                : SecretKeyKind.RecoveryCode;
    }

    /// <summary>
    /// Matches the Tag to the enum name with an ordinal comparison. If nothing matches, the current
    /// selection is left unchanged.
    /// </summary>
    private void SelectKeyKind(SecretKeyKind kind)
    {
        foreach (var item in KeyKindBox.Items.OfType<ComboBoxItem>())
        {
            if (string.Equals(item.Tag?.ToString(), kind.ToString(), StringComparison.Ordinal))
            {
                KeyKindBox.SelectedItem = item;
                return;
            }
        }
    }

    private Guid? SelectedCategoryId() =>
        (CategoryBox.SelectedItem as CategoryChoice)?.Id;

    /// <summary>
    /// The ArgumentException is caught by TryPrepareSave and shown as a validation message.
    /// </summary>
    private Guid SelectedBucketId() =>
        (BucketBox.SelectedItem as CategoryChoice)?.Id
        ?? throw new ArgumentException("Odaberite buket.");

    /// <summary>
    /// A null or unknown id falls back to the first bucket. If the list is empty, nothing is
    /// selected.
    /// </summary>
    private void SelectBucket(Guid? bucketId)
    {
        foreach (var item in BucketBox.Items.OfType<CategoryChoice>())
        {
            if (item.Id == bucketId)
            {
                BucketBox.SelectedItem = item;
                return;
            }
        }

        if (BucketBox.Items.Count > 0)
        {
            BucketBox.SelectedIndex = 0;
        }
    }

    private void BucketBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        RefreshCategoryChoices();
    }

    /// <summary>
    /// Saves the current category before clearing the list, then tries to reselect it. If that
    /// category does not belong to the new bucket, SelectCategory falls back to index 0, the
    /// no-category entry added below.
    /// </summary>
    private void RefreshCategoryChoices()
    {
        var selectedCategoryId = SelectedCategoryId();
        var bucketId = (BucketBox.SelectedItem as CategoryChoice)?.Id;
        CategoryBox.Items.Clear();
        CategoryBox.Items.Add(new CategoryChoice(null, LanguageManager.Text("Bez kategorije")));
        foreach (var category in _categories
                     .Where(category => category.BucketId == bucketId)
                     .OrderBy(category => category.SortOrder)
                     .ThenBy(category => category.Name))
        {
            CategoryBox.Items.Add(new CategoryChoice(category.Id, category.Name));
        }

        SelectCategory(selectedCategoryId);
    }

    /// <summary>
    /// Names of buckets with a SystemKey go through LanguageManager.Text. Names of other buckets
    /// are shown exactly as stored.
    /// </summary>
    private static string DisplayBucketName(VaultCategory bucket)
    {
        return string.IsNullOrWhiteSpace(bucket.SystemKey)
            ? bucket.Name
            : LanguageManager.Text(bucket.Name);
    }

    private void SelectCategory(Guid? categoryId)
    {
        foreach (var item in CategoryBox.Items.OfType<CategoryChoice>())
        {
            if (item.Id == categoryId)
            {
                CategoryBox.SelectedItem = item;
                return;
            }
        }

        CategoryBox.SelectedIndex = 0;
    }

    private void KeyKindBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateKeySecretMode();
    }

    /// <summary>
    /// The null check guards against this running before KeySecretBox is assigned, since it is also
    /// reached from a selection-changed handler. Only SSH private keys and certificates get a
    /// multi-line box.
    /// </summary>
    private void UpdateKeySecretMode()
    {
        if (KeySecretBox is null)
        {
            return;
        }

        var kind = SelectedKeyKind();
        KeySecretBox.IsMultiline =
            kind is SecretKeyKind.SshPrivateKey or SecretKeyKind.Certificate;
    }

    /// <summary>
    /// Cancelling keeps the dialog open when validation fails.
    /// </summary>
    private void OnPrimaryButtonClick(
        ContentDialog sender,
        ContentDialogButtonClickEventArgs args)
    {
        args.Cancel = !TryPrepareSave();
    }

    /// <summary>
    /// Marks the key press handled and hides the dialog only after a successful build. Hide does
    /// not raise PrimaryButtonClick, so SaveRequested is what carries the outcome.
    /// </summary>
    private void SaveKeyboardAccelerator_OnInvoked(
        KeyboardAccelerator sender,
        KeyboardAcceleratorInvokedEventArgs args)
    {
        args.Handled = true;
        if (TryPrepareSave())
        {
            Hide();
        }
    }

    /// <summary>
    /// Only ArgumentException and FormatException count as validation errors; any other exception
    /// propagates. The exception message goes through the same LanguageManager.Text lookup as the
    /// rest of the UI text.
    /// </summary>
    private bool TryPrepareSave()
    {
        try
        {
            ResultItem = BuildItem();
            SaveRequested = true;
            ValidationInfoBar.IsOpen = false;
            return true;
        }
        catch (Exception exception) when (exception is ArgumentException or FormatException)
        {
            ResultItem = null;
            SaveRequested = false;
            ValidationInfoBar.Title = LanguageManager.Text("Provjerite podatke");
            ValidationInfoBar.Message = LanguageManager.Text(exception.Message);
            ValidationInfoBar.Severity = InfoBarSeverity.Error;
            ValidationInfoBar.IsOpen = true;
            return false;
        }
    }

    /// <summary>
    /// Requests deletion without building an item, so ResultItem is left as it was.
    /// </summary>
    private void DeleteButton_OnClick(object sender, RoutedEventArgs e)
    {
        DeleteRequested = true;
        Hide();
    }

    /// <summary>
    /// Whitespace-only input counts as missing. Valid input is returned trimmed.
    /// </summary>
    private static string Required(string value, string message)
    {
        return string.IsNullOrWhiteSpace(value) ? throw new ArgumentException(message) : value.Trim();
    }

    private static string? NullIfWhiteSpace(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    /// <summary>
    /// Blank input means no TOTP. Any other value must parse, and a parse error reaches
    /// TryPrepareSave.
    /// </summary>
    private static string? ParseOptionalTotpSecret(string? value)
    {
        return string.IsNullOrWhiteSpace(value)
            ? null
            : TotpProvisioningParser.ParseSecret(value);
    }

    /// <summary>
    /// Returns uppercase hex. Up to 8 bytes (16 characters) is shown whole; anything longer is cut
    /// to its first and last 8 characters. For example, 16 bytes give 32 characters, shown as 8 +
    /// "…" + 8.
    /// </summary>
    private static string MaskIdentifier(ReadOnlySpan<byte> value)
    {
        var text = Convert.ToHexString(value);
        return text.Length <= 16 ? text : text[..8] + "…" + text[^8..];
    }

    /// <summary>
    /// Uses the offset's own clock time (DateTime), not a converted one, and keeps only the date
    /// part.
    /// </summary>
    private static DateOnly? ToDateOnly(DateTimeOffset? value)
    {
        return value is null ? null : DateOnly.FromDateTime(value.Value.DateTime);
    }

    /// <summary>
    /// Uses midnight. The resulting DateTime has no Kind, so the constructor applies the local time
    /// zone's offset.
    /// </summary>
    private static DateTimeOffset? ToDateTimeOffset(DateOnly? value)
    {
        return value is null
            ? null
            : new DateTimeOffset(value.Value.ToDateTime(TimeOnly.MinValue));
    }

    private void LoginTotpBox_OnValueChanged(object sender, EventArgs e)
    {
        UpdateLoginTotpPreview();
    }

    /// <summary>
    /// Does nothing when no valid code exists. Otherwise it copies the code with the clear delay
    /// from preferences.
    /// </summary>
    private void CopyLoginTotpButton_OnClick(object sender, RoutedEventArgs e)
    {
        if (!string.IsNullOrEmpty(_currentLoginTotpCode))
        {
            Services.SensitiveClipboardService.Copy(
                _currentLoginTotpCode,
                Services.AppServices.Current.Preferences.ClipboardClearSeconds);
        }
    }

    /// <summary>
    /// The box receives the parsed secret, not the pasted URI. On success the URI box is emptied,
    /// the flyout closes and the preview refreshes. On failure the flyout stays open and shows the
    /// error.
    /// </summary>
    private void ImportTotpUriButton_OnClick(object sender, RoutedEventArgs e)
    {
        try
        {
            LoginTotpBox.Value = TotpProvisioningParser.ParseSecret(TotpImportUriBox.Value);
            TotpImportUriBox.Value = string.Empty;
            TotpImportErrorBar.IsOpen = false;
            TotpImportFlyout.Hide();
            UpdateLoginTotpPreview();
        }
        catch (Exception exception) when (exception is ArgumentException or FormatException)
        {
            TotpImportErrorBar.Message = LanguageManager.Text(exception.Message);
            TotpImportErrorBar.IsOpen = true;
        }
    }

    /// <summary>
    /// The picker is tied to the dialog's window through its AppWindowId. Cancelling the picker
    /// returns null and leaves everything unchanged.
    /// </summary>
    private async void ImportTotpQrButton_OnClick(object sender, RoutedEventArgs e)
    {
        TotpQrImportErrorBar.IsOpen = false;
        var picker = new FileOpenPicker(XamlRoot.ContentIslandEnvironment.AppWindowId)
        {
            CommitButtonText = LanguageManager.Text("Uvezi"),
            FileTypeFilter = { ".png", ".jpg", ".jpeg", ".bmp", ".gif" },
            ViewMode = PickerViewMode.Thumbnail
        };

        var file = await picker.PickSingleFileAsync();
        if (file is null)
        {
            return;
        }

        try
        {
            // Opens the picked path as a StorageFile before reading the QR code. Errors of the
            // four caught types show in the flyout's error bar; others propagate out of this async
            // void handler.
            LoginTotpBox.Value = await Services.TotpQrImportService.ReadSecretAsync(await StorageFile.GetFileFromPathAsync(file.Path));
            TotpQrImportFlyout.Hide();
            UpdateLoginTotpPreview();
        }
        catch (Exception exception) when (exception is ArgumentException or FormatException or InvalidOperationException or IOException)
        {
            TotpQrImportErrorBar.Message = LanguageManager.Text(exception.Message);
            TotpQrImportErrorBar.IsOpen = true;
        }
    }

    /// <summary>
    /// A blank value hides the preview and stops the timer. Any other value shows the panel even
    /// when invalid, so the error text is visible.
    /// </summary>
    private void UpdateLoginTotpPreview()
    {
        var value = LoginTotpBox?.Value;
        if (string.IsNullOrWhiteSpace(value))
        {
            _totpTimer.Stop();
            _currentLoginTotpCode = null;
            LoginTotpPreviewPanel.Visibility = Visibility.Collapsed;
            return;
        }

        LoginTotpPreviewPanel.Visibility = Visibility.Visible;
        try
        {
            var secret = TotpProvisioningParser.ParseSecret(value);
            _currentLoginTotpCode = _totpService.GenerateCode(secret);
            LoginTotpCodeBox.Text = _currentLoginTotpCode;
            CopyLoginTotpButton.IsEnabled = true;
            // Time left in the current period is period − (Unix seconds mod period). For example,
            // with a period of 30 and Unix time 1000: 1000 mod 30 = 10, so 20 seconds remain.
            var secondsRemaining = TotpService.DefaultPeriodSeconds - (DateTimeOffset.UtcNow.ToUnixTimeSeconds() % TotpService.DefaultPeriodSeconds);
            LoginTotpCountdownText.Text = LanguageManager.Format(
                "Novi kod za {0} s",
                secondsRemaining);
            // Calls made before the dialog is loaded only fill in the preview; the Opened handler
            // starts the timer later.
            if (IsLoaded)
            {
                _totpTimer.Start();
            }
        }
        catch (Exception exception) when (exception is ArgumentException or FormatException)
        {
            _totpTimer.Stop();
            _currentLoginTotpCode = null;
            LoginTotpCodeBox.Text = LanguageManager.Text("Neispravna TOTP tajna");
            LoginTotpCountdownText.Text = LanguageManager.Text(exception.Message);
            CopyLoginTotpButton.IsEnabled = false;
        }
    }
}
