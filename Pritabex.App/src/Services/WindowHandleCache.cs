using Microsoft.UI.Xaml;

namespace Pritabex.App.Services;

public static class WindowHandleCache
{
    private static IntPtr _handle;

    /// <summary>
    /// The handle of the app's window for content shown in it; zero when the content is not in a
    /// window yet.
    /// </summary>
    public static IntPtr Resolve(UIElement? content)
    {
        if (content?.XamlRoot is null || App.Window is null)
        {
            return IntPtr.Zero;
        }

        return _handle != IntPtr.Zero ? _handle : _handle = App.WindowHandle;
    }
}
