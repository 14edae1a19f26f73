/*
 * A content dialog where the user picks an item template by choosing a bucket and optionally
 * typing a search. The constructor sorts the buckets by sort order and then by name, binds them
 * and a shared observable collection to the two lists, preselects a bucket and fills the grid.
 * Changing the bucket or typing in the search box rebuilds the visible templates. Clicking a
 * template stores it and closes the dialog.
 */
using Pritabex.App.Localization;
using Pritabex.App.Models;
using Pritabex.Domain;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System.Collections.ObjectModel;

namespace Pritabex.App;

public sealed partial class VaultItemTemplatePickerDialog : ContentDialog
{
    private readonly IReadOnlyList<VaultItemTemplateBucketOption> bucketOptions;
    private readonly ObservableCollection<VaultItemTemplateDefinition> visibleTemplates = [];

    public VaultItemTemplatePickerDialog(VaultItemType preferredType, IReadOnlyList<VaultCategory> buckets, Guid? preferredBucketId = null)
    {
        InitializeComponent();
        bucketOptions = buckets
            .OrderBy(bucket => bucket.SortOrder)
            .ThenBy(bucket => bucket.Name, StringComparer.CurrentCultureIgnoreCase)
            .Select(bucket => new VaultItemTemplateBucketOption(bucket, DisplayBucketName(bucket)))
            .ToList();

        TemplateGroupList.ItemsSource = bucketOptions;
        TemplateGrid.ItemsSource = visibleTemplates;

        var initialBucketId = preferredBucketId ?? DefaultVaultBuckets.ForType(preferredType);
        // With no matching id the first bucket is used; with no buckets at all the selection stays
        // null and RefreshTemplates returns without filling anything.
        TemplateGroupList.SelectedItem = bucketOptions.FirstOrDefault(option => option.Bucket.Id == initialBucketId)
            ?? bucketOptions.FirstOrDefault();
        RefreshTemplates();
    }

    public VaultItemTemplateDefinition? SelectedTemplate { get; private set; }

    public Guid? SelectedBucketId { get; private set; }

    private void TemplateGroupList_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        RefreshTemplates();
    }

    private void TemplateSearchBox_OnTextChanged(AutoSuggestBox sender, AutoSuggestBoxTextChangedEventArgs args)
    {
        // Only typed text refreshes; text changes made in code are ignored.
        if (args.Reason == AutoSuggestionBoxTextChangeReason.UserInput)
        {
            RefreshTemplates();
        }
    }

    private void TemplateGrid_OnItemClick(object sender, ItemClickEventArgs e)
    {
        if (e.ClickedItem is not VaultItemTemplateDefinition template)
        {
            return;
        }

        SelectedTemplate = template;
        Hide();
    }

    private void RefreshTemplates()
    {
        if (TemplateGroupList.SelectedItem is not VaultItemTemplateBucketOption selectedBucket)
        {
            return;
        }

        var query = TemplateSearchBox.Text.Trim();
        var templates = VaultItemTemplateCatalog.Templates
            .Where(template => MatchesBucket(template, selectedBucket.Bucket))
            .Where(template => string.IsNullOrWhiteSpace(query)
                || template.Name.Contains(query, StringComparison.CurrentCultureIgnoreCase));

        // Clearing and refilling the same collection keeps the grid bound to it instead of
        // replacing its source.
        visibleTemplates.Clear();
        foreach (var template in templates.OrderBy(template => template.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            visibleTemplates.Add(template);
        }

        // This is set even when no template matches, so a caller can see a bucket id while
        // SelectedTemplate is still null.
        SelectedBucketId = selectedBucket.Bucket.Id;
        TemplateGrid.Visibility = visibleTemplates.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        EmptyTemplateText.Visibility = visibleTemplates.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private static bool MatchesBucket(VaultItemTemplateDefinition template, VaultCategory bucket)
    {
        // System buckets match on the suggested bucket id; other buckets match on their default
        // item type, or, if they have none, only templates suggested for the custom bucket.
        if (!string.IsNullOrWhiteSpace(bucket.SystemKey))
        {
            return template.SuggestedBucketId == bucket.Id;
        }

        return bucket.DefaultItemType is { } itemType
            ? template.ItemType == itemType
            : template.SuggestedBucketId == DefaultVaultBuckets.CustomId;
    }

    private static string DisplayBucketName(VaultCategory bucket)
    {
        // System bucket names are looked up through LanguageManager, and user-named buckets are
        // shown as typed.
        return string.IsNullOrWhiteSpace(bucket.SystemKey)
            ? bucket.Name
            : LanguageManager.Text(bucket.Name);
    }
}

/// <summary>
/// Pairs a bucket with the display name shown in the bucket list.
/// </summary>
public sealed record VaultItemTemplateBucketOption(VaultCategory Bucket, string Name);
