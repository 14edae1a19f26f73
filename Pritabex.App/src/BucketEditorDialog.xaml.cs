/*
 * Edits or creates a bucket category in a dialog and hands the outcome back through ResultBucket,
 * SaveRequested and DeleteRequested rather than through the dialog result. The primary button and
 * the Ctrl+S accelerator run the same validation. It builds a new VaultCategory from the controls
 * and keeps the dialog open with a message when input is rejected. When editing, the id, revision,
 * creation time and system key are copied from the existing bucket, so only the editable fields
 * change.
 */
using System.Globalization;
using Pritabex.App.Localization;
using Pritabex.Domain;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;

namespace Pritabex.App;

public sealed partial class BucketEditorDialog : ContentDialog
{
    private readonly VaultCategory? _existingBucket;

    public BucketEditorDialog(VaultCategory? existingBucket = null)
    {
        InitializeComponent();
        AutomationProperties.SetHelpText(this, LanguageManager.Text("Ctrl+S sprema buket, Esc zatvara bez spremanja"));
        _existingBucket = existingBucket;
        Title = LanguageManager.Text(existingBucket is null ? "Novi buket" : "Uredi buket");
        PrimaryButtonClick += OnPrimaryButtonClick;
        // Selecting the first entries gives a new bucket its defaults. Populate then overrides
        // them, and any combo box whose stored tag matches no item keeps its first entry.
        DefaultTypeBox.SelectedIndex = 0;
        ColorBox.SelectedIndex = 0;
        IconBox.SelectedIndex = 0;
        if (existingBucket is not null)
        {
            // Delete is offered only for buckets without a system key.
            DeleteButton.Visibility = string.IsNullOrWhiteSpace(existingBucket.SystemKey)
                ? Visibility.Visible
                : Visibility.Collapsed;
            Populate(existingBucket);
        }
    }

    public VaultCategory? ResultBucket { get; private set; }
    public bool SaveRequested { get; private set; }
    public bool DeleteRequested { get; private set; }

    private void OnPrimaryButtonClick(ContentDialog sender, ContentDialogButtonClickEventArgs args)
    {
        // Cancelling the click keeps the dialog open so the user can correct the input named in
        // the validation bar.
        args.Cancel = !TryPrepareSave();
    }

    private void SaveKeyboardAccelerator_OnInvoked(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args)
    {
        args.Handled = true;
        if (TryPrepareSave())
        {
            // Hide ends the dialog with a None result, so callers learn of the save from
            // SaveRequested.
            Hide();
        }
    }

    private bool TryPrepareSave()
    {
        try
        {
            ResultBucket = BuildBucket();
            SaveRequested = true;
            ValidationInfoBar.IsOpen = false;
            return true;
        }
        catch (Exception exception) when (exception is ArgumentException or FormatException)
        {
            ResultBucket = null;
            SaveRequested = false;
            // The exception text thrown by BuildBucket is used as the lookup text for the
            // localizer.
            ValidationInfoBar.Message = LanguageManager.Text(exception.Message);
            ValidationInfoBar.IsOpen = true;
            return false;
        }
    }

    private void DeleteButton_OnClick(object sender, RoutedEventArgs e)
    {
        DeleteRequested = true;
        Hide();
    }

    private VaultCategory BuildBucket()
    {
        var name = !string.IsNullOrWhiteSpace(NameBox.Text)
            ? NameBox.Text.Trim()
            : throw new ArgumentException("Naziv buketa je obavezan.");
        // The sort order must parse as an integer from 0 to 9999: "12" passes, while "-1", "10000"
        // and empty text are rejected.
        if (!int.TryParse(SortOrderBox.Text, out var sortOrder) || sortOrder is < 0 or > 9999)
        {
            throw new FormatException("Redoslijed mora biti broj između 0 i 9999.");
        }

        // The default type comes from the selected item's Tag, which must parse as a VaultItemType
        // member.
        var defaultType = DefaultTypeBox.SelectedItem is ComboBoxItem item
                          && item.Tag?.ToString() is { } typeText
                          && Enum.TryParse<VaultItemType>(typeText, out var parsedType)
            ? parsedType
            : throw new ArgumentException("Odaberite zadanu vrstu stavke.");

        return new VaultCategory
        {
            Id = _existingBucket?.Id ?? Guid.NewGuid(),
            Revision = _existingBucket?.Revision ?? 0,
            CreatedAt = _existingBucket?.CreatedAt ?? DateTimeOffset.UtcNow,
            Name = name,
            IsBucket = true,
            IsVisibleInSidebar = SidebarSwitch.IsOn,
            DefaultItemType = defaultType,
            SystemKey = _existingBucket?.SystemKey,
            Color = (ColorBox.SelectedItem as ComboBoxItem)?.Tag?.ToString(),
            Icon = (IconBox.SelectedItem as ComboBoxItem)?.Tag?.ToString(),
            SortOrder = sortOrder
        };
    }

    private void Populate(VaultCategory bucket)
    {
        NameBox.Text = bucket.Name;
        SortOrderBox.Text = bucket.SortOrder.ToString(CultureInfo.InvariantCulture);
        SidebarSwitch.IsOn = bucket.IsVisibleInSidebar;
        SelectTag(DefaultTypeBox, bucket.DefaultItemType?.ToString());
        SelectTag(ColorBox, bucket.Color);
        SelectTag(IconBox, bucket.Icon);
    }

    private static void SelectTag(ComboBox comboBox, string? tag)
    {
        foreach (var item in comboBox.Items.OfType<ComboBoxItem>())
        {
            // The comparison ignores case. A null tag matches an item without a Tag, and the first
            // match wins.
            if (string.Equals(item.Tag?.ToString(), tag, StringComparison.OrdinalIgnoreCase))
            {
                comboBox.SelectedItem = item;
                return;
            }
        }
    }
}
