using Microsoft.UI.Xaml;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace Pritabex.App.Services;

public static class ShellInterop
{
    /// <summary>Shows a file-open picker owned by the window; null when cancelled.</summary>
    public static async Task<string?> OpenFileAsync(string fileTypeFilter, Window owner)
    {
        var picker = new FileOpenPicker();
        picker.FileTypeFilter.Add(fileTypeFilter);
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(owner));
        return (await picker.PickSingleFileAsync())?.Path;
    }
}
