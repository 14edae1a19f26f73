using Pritabex.App.Localization;
using Pritabex.Application.Imports;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Pritabex.App.Services;

/// <summary>
/// The WinSCP import's three steps (pick, preview and confirm, report) on the LastPass CSV models.
/// </summary>
internal static class LastPassImportUiService
{
    /// <summary>
    /// Returns the shared picker's result unchanged, null included, with the filter set to .csv.
    /// </summary>
    public static Task<string?> PickCsvAsync() => WinScpImportUiService.PickFileAsync(".csv");

    /// <summary>
    /// True only when the primary (import) button closes the dialog; every other result gives
    /// false.
    /// </summary>
    public static async Task<bool> ConfirmImportAsync(XamlRoot xamlRoot, LastPassImportPreview preview)
    {
        // One column per metric: ready, duplicate, invalid.
        var summary = new Grid { ColumnSpacing = 24 };
        summary.ColumnDefinitions.Add(new ColumnDefinition());
        summary.ColumnDefinitions.Add(new ColumnDefinition());
        summary.ColumnDefinitions.Add(new ColumnDefinition());
        summary.Children.Add(WinScpImportUiService.CreateMetric("Spremno", preview.ReadyCount, 0));
        summary.Children.Add(WinScpImportUiService.CreateMetric("Duplikati", preview.DuplicateCount, 1));
        summary.Children.Add(WinScpImportUiService.CreateMetric("Neispravno", preview.InvalidCount, 2));

        // Width follows the window but stays between 320 and 780: a 600-wide window gives 480, a
        // 300-wide one 320, a 1200-wide one 780.
        var panel = new StackPanel { Spacing = 12, Width = Math.Clamp(xamlRoot.Size.Width - 120, 320, 780) };
        // Each notice is localised and they are joined with spaces. With no notices the message is
        // empty, but the warning title still shows.
        panel.Children.Add(new InfoBar
        {
            IsOpen = true,
            IsClosable = false,
            Severity = InfoBarSeverity.Warning,
            Title = "CSV sadrži lozinke u čitljivom obliku",
            Message = string.Join(" ", preview.Notices.Select(LanguageManager.Text))
        });
        panel.Children.Add(summary);
        panel.Children.Add(new TextBlock
        {
            Text = LanguageManager.Format("LastPass kategorije: {0:N0}.", preview.CategoryCount),
            TextWrapping = TextWrapping.Wrap
        });
        // Lists every previewed row, including duplicates and invalid ones, not only those to be
        // imported.
        panel.Children.Add(new ListView
        {
            ItemsSource = preview.Rows.Select(row => row.DisplayText).ToArray(),
            MaxHeight = 340,
            SelectionMode = ListViewSelectionMode.None
        });

        // Only ready rows are imported; Close is the default, so Enter cancels.
        var dialog = new ContentDialog
        {
            XamlRoot = xamlRoot,
            Title = "Pregled LastPass uvoza",
            Content = panel,
            PrimaryButtonText = LanguageManager.Format("Uvezi {0:N0} stavki", preview.ReadyCount),
            CloseButtonText = "Odustani",
            DefaultButton = ContentDialogButton.Close,
            IsPrimaryButtonEnabled = preview.ReadyCount > 0
        };
        return await dialog.ShowLocalizedAsync() == ContentDialogResult.Primary;
    }

    /// <summary>
    /// Completes when the user closes the dialog; it has only the close button.
    /// </summary>
    public static async Task ShowCompletedAsync(XamlRoot xamlRoot, LastPassImportResult result)
    {
        var dialog = new ContentDialog
        {
            XamlRoot = xamlRoot,
            Title = "LastPass uvoz je završen",
            Content = new InfoBar
            {
                IsOpen = true,
                IsClosable = false,
                Severity = InfoBarSeverity.Success,
                Title = LanguageManager.Format("Uvezeno: {0:N0}", result.ImportedCount),
                Message = LanguageManager.Format("Kreirano kategorija: {0:N0}. Preskočeno duplikata: {1:N0}. Neispravno: {2:N0}.",
                    result.CreatedCategoryCount, result.SkippedDuplicateCount, result.SkippedInvalidCount)
            },
            CloseButtonText = "U redu",
            DefaultButton = ContentDialogButton.Close
        };
        await dialog.ShowLocalizedAsync();
    }
}
