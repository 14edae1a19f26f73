using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Pritabex.App.Localization;

namespace Pritabex.App;

/// <summary>
/// Confirmation for destructive actions on the management pages.
/// </summary>
internal static class BucketManagementDialog
{
    /// <summary>
    /// Close is the default button, so Enter cancels; only the primary button confirms.
    /// </summary>
    public static async Task<bool> ConfirmDeleteAsync(XamlRoot xamlRoot, string title, string message)
    {
        var dialog = new ContentDialog
        {
            XamlRoot = xamlRoot,
            Title = title,
            Content = message,
            PrimaryButtonText = "Obriši",
            CloseButtonText = "Odustani",
            DefaultButton = ContentDialogButton.Close
        };
        return await dialog.ShowLocalizedAsync() == ContentDialogResult.Primary;
    }
}
