/*
 * A WinUI dialog that gathers a category's name, bucket, parent, colour, icon and sort order,
 * filled from an existing category when editing. The constructor lists buckets, picks first
 * entries and, for an edit, shows the delete button and loads stored values. Both the primary
 * button and the Ctrl+S accelerator go through TryPrepareSave, which builds a VaultCategory and
 * sets ResultCategory and SaveRequested, or shows the error and keeps the dialog open. Delete only
 * sets DeleteRequested and hides, so the caller reads these flags after the dialog closes.
 */
using Pritabex.App.Localization;
using Pritabex.Application.Vaults;
using Pritabex.Domain;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;

namespace Pritabex.App;

/// <summary>Dijalog za dodavanje i uređivanje kategorije.</summary>
public sealed partial class CategoryEditorDialog : ContentDialog
{
    /// <summary>
    /// Null for a new category; when set, its Id, Revision and CreatedAt carry into the result and
    /// its descendants are kept out of the parent choices.
    /// </summary>
    private readonly VaultCategory? _existingCategory;
    private readonly IReadOnlyList<VaultCategory> _categories;

    /// <summary>
    /// Inicijalizira dijalog s popisom buketa i postojećih kategorija.
    /// </summary>
    public CategoryEditorDialog(
        IReadOnlyList<VaultCategory> buckets,
        IReadOnlyList<VaultCategory> categories,
        VaultCategory? existingCategory = null)
    {
        InitializeComponent();
        AutomationProperties.SetHelpText(this, LanguageManager.Text("Ctrl+S sprema kategoriju, Esc zatvara bez spremanja"));
        _existingCategory = existingCategory;
        _categories = categories;
        Title = LanguageManager.Text(existingCategory is null ? "Nova kategorija" : "Uredi kategoriju");
        PrimaryButtonClick += OnPrimaryButtonClick;
        foreach (var bucket in buckets.OrderBy(bucket => bucket.SortOrder).ThenBy(bucket => bucket.Name))
        {
            BucketBox.Items.Add(new CategoryChoice(bucket.Id, DisplayName(bucket)));
        }
        BucketBox.SelectedIndex = 0;
        // The first entry of each list is the default; Populate overrides these for an edit, so it
        // must run afterwards.
        ColorBox.SelectedIndex = 0;
        IconBox.SelectedIndex = 0;
        if (existingCategory is not null)
        {
            DeleteButton.Visibility = Visibility.Visible;
            Populate(existingCategory);
        }
    }

    /// <summary>Konačna kategorija nakon valjanog potvrđivanja.</summary>
    public VaultCategory? ResultCategory { get; private set; }

    /// <summary>Govori pozivatelju da je potrebno spremanje kategorije.</summary>
    public bool SaveRequested { get; private set; }

    /// <summary>Govori pozivatelju da korisnik traži brisanje uređivane kategorije.</summary>
    public bool DeleteRequested { get; private set; }

    private void OnPrimaryButtonClick(ContentDialog sender, ContentDialogButtonClickEventArgs args)
    {
        // Cancelling the click keeps the dialog open while the validation bar shows what is wrong.
        args.Cancel = !TryPrepareSave();
    }

    private void SaveKeyboardAccelerator_OnInvoked(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args)
    {
        // The key is marked handled before validating; on success the dialog is hidden here
        // because no button click closes it.
        args.Handled = true;
        if (TryPrepareSave())
        {
            Hide();
        }
    }

    private bool TryPrepareSave()
    {
        try
        {
            // BuildCategory throws before SaveRequested is set, so a failed attempt leaves
            // ResultCategory null and the flag false.
            ResultCategory = BuildCategory();
            SaveRequested = true;
            ValidationInfoBar.IsOpen = false;
            return true;
        }
        catch (Exception ex) when (ex is ArgumentException or FormatException)
        {
            ResultCategory = null;
            SaveRequested = false;
            // The thrown Croatian message is passed through LanguageManager.Text like the other UI
            // strings.
            ValidationInfoBar.Message = LanguageManager.Text(ex.Message);
            ValidationInfoBar.IsOpen = true;
            return false;
        }
    }

    private void DeleteButton_OnClick(object sender, RoutedEventArgs e)
    {
        DeleteRequested = true;
        Hide();
    }

    private VaultCategory BuildCategory()
    {
        var name = string.IsNullOrWhiteSpace(NameBox.Text)
            ? throw new ArgumentException("Naziv kategorije je obavezan.")
            : NameBox.Text.Trim();
        // Uses the current culture; "42" passes, while "-1", "10000" or "abc" throw
        // FormatException.
        if (!int.TryParse(SortOrderBox.Text, out var sortOrder) || sortOrder is < 0 or > 9999)
        {
            throw new FormatException("Redoslijed mora biti broj između 0 i 9999.");
        }

        return new VaultCategory
        {
            Id = _existingCategory?.Id ?? Guid.NewGuid(),
            Name = name,
            BucketId = (BucketBox.SelectedItem as CategoryChoice)?.Id
                       ?? throw new ArgumentException("Odaberite buket."),
            ParentId = (ParentBox.SelectedItem as CategoryChoice)?.Id,
            Color = (ColorBox.SelectedItem as ComboBoxItem)?.Tag?.ToString(),
            Icon = (IconBox.SelectedItem as ComboBoxItem)?.Tag?.ToString(),
            SortOrder = sortOrder,
            Revision = _existingCategory?.Revision ?? 0,
            CreatedAt = _existingCategory?.CreatedAt ?? DateTimeOffset.UtcNow
        };
    }

    private void Populate(VaultCategory category)
    {
        NameBox.Text = category.Name;
        SortOrderBox.Text = category.SortOrder.ToString(System.Globalization.CultureInfo.InvariantCulture);
        SelectChoice(BucketBox, category.BucketId);
        // Parent choices depend on the bucket, so they are rebuilt after the bucket is chosen and
        // before the parent is selected.
        RefreshParentChoices();
        SelectChoice(ParentBox, category.ParentId);
        SelectTag(ColorBox, category.Color);
        SelectTag(IconBox, category.Icon);
    }

    private void BucketBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        RefreshParentChoices();
    }

    private void RefreshParentChoices()
    {
        // The current parent is kept if it is still listed for the new bucket; otherwise
        // SelectChoice falls back to the no-parent entry.
        var selectedParent = (ParentBox.SelectedItem as CategoryChoice)?.Id;
        var bucketId = (BucketBox.SelectedItem as CategoryChoice)?.Id;
        ParentBox.Items.Clear();
        // A null Id at index 0 stands for no parent.
        ParentBox.Items.Add(new CategoryChoice(null, LanguageManager.Text("Bez nadkategorije")));
        // The edited category and its descendants are left out, so none can become its parent.
        HashSet<Guid> excluded = _existingCategory is null
            ? []
            : VaultOrganizationService.DescendantCategoryIds(_existingCategory.Id, _categories);
        foreach (var category in _categories
                     .Where(category => !excluded.Contains(category.Id) && category.BucketId == bucketId)
                     .OrderBy(category => category.SortOrder)
                     .ThenBy(category => category.Name))
        {
            ParentBox.Items.Add(new CategoryChoice(category.Id, category.Name));
        }

        SelectChoice(ParentBox, selectedParent);
    }

    private static string DisplayName(VaultCategory bucket)
    {
        // Buckets with a SystemKey have names that go through translation; other buckets show
        // their name as stored.
        return string.IsNullOrWhiteSpace(bucket.SystemKey) ? bucket.Name : LanguageManager.Text(bucket.Name);
    }

    private static void SelectChoice(ComboBox comboBox, Guid? id)
    {
        foreach (var item in comboBox.Items.OfType<CategoryChoice>())
        {
            if (item.Id == id)
            {
                comboBox.SelectedItem = item;
                return;
            }
        }

        // With no match the first item is chosen, which in ParentBox is the no-parent entry.
        comboBox.SelectedIndex = 0;
    }

    private static void SelectTag(ComboBox comboBox, string? tag)
    {
        foreach (var item in comboBox.Items.OfType<ComboBoxItem>())
        {
            // Matching ignores case; if no tag matches, the selection is left unchanged.
            if (string.Equals(item.Tag?.ToString(), tag, StringComparison.OrdinalIgnoreCase))
            {
                comboBox.SelectedItem = item;
                return;
            }
        }
    }

    /// <summary>
    /// Id is null only for the no-parent entry; SelectChoice matches items by Id alone.
    /// </summary>
    private sealed record CategoryChoice(Guid? Id, string Name);
}
