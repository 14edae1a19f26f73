using Pritabex.App.Localization;
using Pritabex.Application.Imports;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace Pritabex.App.Services;

internal static class WinScpImportUiService
{
    public static Task<string?> PickIniAsync() => PickFileAsync(".ini");

    /// <summary>The import pickers differ only in the file type they offer.</summary>
    internal static async Task<string?> PickFileAsync(string extension)
    {
        var picker = new FileOpenPicker { SuggestedStartLocation = PickerLocationId.DocumentsLibrary, ViewMode = PickerViewMode.List };
        picker.FileTypeFilter.Add(extension);
        // Desktop WinUI pickers need an owner window handle. Without it the picker fails when
        // shown.
        InitializeWithWindow.Initialize(picker, App.WindowHandle);
        // This is null when the user cancels.
        return (await picker.PickSingleFileAsync())?.Path;
    }

    public static async Task<bool> ConfirmImportAsync(XamlRoot xamlRoot, WinScpImportPreview preview)
    {
        var summary = new Grid { ColumnSpacing = 24 };
        summary.ColumnDefinitions.Add(new ColumnDefinition());
        summary.ColumnDefinitions.Add(new ColumnDefinition());
        summary.ColumnDefinitions.Add(new ColumnDefinition());
        summary.ColumnDefinitions.Add(new ColumnDefinition());
        // Column indices 0–3 must match the four column definitions above.
        summary.Children.Add(CreateMetric("Spremno", preview.ReadyCount, 0));
        summary.Children.Add(CreateMetric("Dopune", preview.UpdateCount, 1));
        summary.Children.Add(CreateMetric("Duplikati", preview.DuplicateCount, 2));
        summary.Children.Add(CreateMetric("Neispravno", preview.InvalidCount, 3));

        // This keeps the panel 120 px narrower than the root, clamped to 320–780. A 1000 px root
        // gives 780 and a 400 px root gives 320.
        var panel = new StackPanel { Spacing = 12, Width = Math.Clamp(xamlRoot.Size.Width - 120, 320, 780) };
        panel.Children.Add(new InfoBar
        {
            IsOpen = true,
            IsClosable = false,
            Severity = InfoBarSeverity.Warning,
            Title = "INI može sadržavati osjetljive podatke",
            Message = "PRITABEX čita datoteku direktno, dekodira standardne WinSCP Password zapise samo u memoriji i odmah ih sprema unutar šifriranog PRITABEX trezora. Izvorna INI datoteka se ne kopira."
        });
        panel.Children.Add(summary);
        panel.Children.Add(new TextBlock
        {
            Text = $"WinSCP kategorije: {preview.CategoryCount:N0}. Lozinke za spremanje: {preview.PasswordCount:N0}; dekodirane iz WinSCP Password polja: {preview.DecodedPasswordCount:N0}. Zaštićene WinSCP master lozinkom: {preview.ProtectedPasswordCount:N0}.",
            TextWrapping = TextWrapping.Wrap
        });
        // Rows are projected once into an array. The list shows text only and allows no selection.
        panel.Children.Add(new ListView
        {
            ItemsSource = preview.Rows.Select(row => row.DisplayText).ToArray(),
            MaxHeight = 340,
            SelectionMode = ListViewSelectionMode.None
        });

        // The button counts only ready and update rows and is disabled when both are zero. Close
        // is the default, so Enter cancels.
        var dialog = new ContentDialog
        {
            XamlRoot = xamlRoot,
            Title = "Pregled WinSCP uvoza",
            Content = panel,
            PrimaryButtonText = $"Primijeni {preview.ReadyCount + preview.UpdateCount:N0} stavki",
            CloseButtonText = "Odustani",
            DefaultButton = ContentDialogButton.Close,
            IsPrimaryButtonEnabled = preview.ReadyCount + preview.UpdateCount > 0
        };
        // Only the primary button confirms. Cancelling or pressing Escape returns false.
        return await dialog.ShowLocalizedAsync() == ContentDialogResult.Primary;
    }

    public static async Task ShowCompletedAsync(XamlRoot xamlRoot, WinScpImportResult result)
    {
        var dialog = new ContentDialog
        {
            XamlRoot = xamlRoot,
            Title = "WinSCP uvoz je završen",
            Content = new InfoBar
            {
                IsOpen = true,
                IsClosable = false,
                Severity = result.ProtectedPasswordCount > 0 ? InfoBarSeverity.Warning : InfoBarSeverity.Success,
                Title = $"Novo: {result.ImportedCount:N0}; dopunjeno: {result.UpdatedCount:N0}",
                Message = $"Kreirano kategorija: {result.CreatedCategoryCount:N0}; raspoređeno stavki: {result.CategorizedItemCount:N0}. Preskočeno duplikata: {result.SkippedDuplicateCount:N0}. Neispravno: {result.SkippedInvalidCount:N0}. Spremljeno lozinki: {result.SavedPasswordCount:N0}, od toga dekodirano iz WinSCP-a: {result.DecodedPasswordCount:N0}. Zaštićeno WinSCP master lozinkom: {result.ProtectedPasswordCount:N0}."
            },
            CloseButtonText = "U redu",
            DefaultButton = ContentDialogButton.Close
        };
        await dialog.ShowLocalizedAsync();
    }

    internal static FrameworkElement CreateMetric(string label, int value, int column)
    {
        var stack = new StackPanel { Spacing = 2 };
        Grid.SetColumn(stack, column);
        stack.Children.Add(new TextBlock { Text = value.ToString("N0"), FontSize = 24, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
        stack.Children.Add(new TextBlock { Text = label, Foreground = (Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources["TextFillColorSecondaryBrush"] });
        return stack;
    }
}
