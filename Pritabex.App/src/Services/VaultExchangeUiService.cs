/*
 * Builds the WinUI dialogs and file pickers used around plaintext JSON vault exchange: a warning
 * confirmation before export, save and open pickers bound to the app window, and a preview dialog
 * that summarises a VaultExchangeImportPreview before import. Each method stands alone and returns
 * false or null when the user backs out, so callers decide the order, such as confirming before
 * asking for an export destination. Both dialogs go through ShowLocalizedAsync and make the close
 * button the default, so pressing Enter cancels instead of proceeding.
 */
using Pritabex.Application.Transfers;
using Pritabex.App.Localization;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace Pritabex.App.Services;

internal static class VaultExchangeUiService
{
    public static async Task<bool> ConfirmPlaintextExportAsync(XamlRoot xamlRoot)
    {
        ContentDialog dialog = new()
        {
            XamlRoot = xamlRoot,
            Title = "Izvoz sadrži nezaštićene tajne",
            Content = new InfoBar
            {
                IsOpen = true,
                IsClosable = false,
                Severity = InfoBarSeverity.Warning,
                Title = "Ovo nije sigurnosni backup",
                Message = "PRITABEX JSON sadrži lozinke, ključeve, kartice i ostale podatke u čitljivom obliku. Koristite ga samo za svjestan prijenos i uklonite datoteku nakon uvoza. Za dugoročno čuvanje koristite šifrirani .pritabex-backup.",
            },
            PrimaryButtonText = "Razumijem — nastavi",
            CloseButtonText = "Odustani",
            DefaultButton = ContentDialogButton.Close,
        };
        // Only the primary button counts as consent; closing the dialog or pressing Escape returns
        // false.
        return await dialog.ShowLocalizedAsync() == ContentDialogResult.Primary;
    }

    public static async Task<string?> PickExportDestinationAsync()
    {
        FileSavePicker picker = new()
        {
            SuggestedStartLocation = PickerLocationId.DocumentsLibrary,
            SuggestedFileName = $"PRITABEX-export-{DateTime.Now:yyyyMMdd-HHmm}.pritabex",
            DefaultFileExtension = ".json",
        };
        // Only one file-type choice is registered, so the save dialog offers only the .json
        // extension.
        picker.FileTypeChoices.Add(
            "PRITABEX JSON razmjena — nezaštićeno",
            [".json"]
        );
        // Desktop WinUI pickers must be bound to an owner window handle before they are shown, or
        // the pick call fails; PickSaveFileAsync returns null on cancel, which becomes a null
        // path.
        InitializeWithWindow.Initialize(picker, App.WindowHandle);
        return (await picker.PickSaveFileAsync())?.Path;
    }

    public static async Task<string?> PickImportSourceAsync()
    {
        FileOpenPicker picker = new()
        {
            SuggestedStartLocation = PickerLocationId.DocumentsLibrary,
            ViewMode = PickerViewMode.List,
            FileTypeFilter = { ".json" },
        };
        // Same window binding as the export picker; a cancelled pick yields null.
        InitializeWithWindow.Initialize(picker, App.WindowHandle);
        return (await picker.PickSingleFileAsync())?.Path;
    }

    public static async Task<bool> ConfirmImportAsync(
        XamlRoot xamlRoot,
        VaultExchangeImportPreview preview
    ) {
        // Three equal star-sized columns, one per count; CreateMetric places each metric by its
        // column index 0, 1 or 2.
        Grid summary = new() { ColumnSpacing = 24 };
        summary.ColumnDefinitions.Add(new ColumnDefinition());
        summary.ColumnDefinitions.Add(new ColumnDefinition());
        summary.ColumnDefinitions.Add(new ColumnDefinition());
        summary.Children.Add(CreateMetric("Spremno", preview.ReadyCount, 0));
        summary.Children.Add(CreateMetric("Duplikati", preview.DuplicateCount, 1));
        summary.Children.Add(CreateMetric("Neispravno", preview.InvalidCount, 2));

        StackPanel panel = new()
        {
            Spacing = 12,
            Width = Math.Clamp(xamlRoot.Size.Width - 120, 320, 760),
        };
        panel.Children.Add(new InfoBar
        {
            IsOpen = true,
            IsClosable = false,
            Severity = InfoBarSeverity.Warning,
            Title = "Uvoz iz plaintext datoteke",
            Message = "Tajne se neće prikazati u pregledu. Nakon provjere uvezenih podataka sigurno uklonite izvornu JSON datoteku.",
        });
        panel.Children.Add(summary);
        panel.Children.Add(new TextBlock
        {
            Text = $"Izvoz: {preview.ExportedAt.ToLocalTime():dd.MM.yyyy. HH:mm}. Nedostajuće kategorije: {preview.MissingCategoryCount:N0}.",
            TextWrapping = TextWrapping.Wrap,
        });
        // Only each row's DisplayText string is bound, materialised once into an array; selection
        // is disabled because the list is read-only.
        panel.Children.Add(new ListView
        {
            ItemsSource = preview.Rows.Select(row => row.DisplayText).ToArray(),
            MaxHeight = 340,
            SelectionMode = ListViewSelectionMode.None,
        });

        ContentDialog dialog = new()
        {
            XamlRoot = xamlRoot,
            Title = "Pregled PRITABEX uvoza",
            Content = panel,
            PrimaryButtonText = $"Uvezi {preview.ReadyCount:N0} stavki",
            CloseButtonText = "Odustani",
            DefaultButton = ContentDialogButton.Close,
            IsPrimaryButtonEnabled = preview.ReadyCount > 0,
        };
        return await dialog.ShowLocalizedAsync() == ContentDialogResult.Primary;
    }

    /// <summary>
    /// Returns a stacked large number over a secondary-coloured label; the Grid.SetColumn attached
    /// property tells the parent Grid which column to use.
    /// </summary>
    private static FrameworkElement CreateMetric(string label, int value, int column)
    {
        StackPanel panel = new() { Spacing = 2 };
        Grid.SetColumn(panel, column);
        panel.Children.Add(new TextBlock
        {
            Text = value.ToString("N0"),
            FontSize = 24,
            FontWeight = FontWeights.SemiBold,
        });
        panel.Children.Add(new TextBlock
        {
            Text = label,
            Foreground = (Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources[
                "TextFillColorSecondaryBrush"
            ],
        });
        return panel;
    }
}
