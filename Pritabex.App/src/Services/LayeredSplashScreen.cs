using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Graphics;

namespace Pritabex.App.Services;

/// <summary>
/// Borderless window showing the brand image before the main window opens.
/// </summary>
public static class LayeredSplashScreen
{
    private const int Width = 480;
    private const int Height = 320;

    public static async Task ShowAsync(string pngPath, TimeSpan duration)
    {
        if (!File.Exists(pngPath))
        {
            throw new FileNotFoundException("Slika za uvodni ekran nije pronađena.", pngPath);
        }

        var window = new Window
        {
            Content = new Image
            {
                Source = new BitmapImage(new Uri(pngPath)),
                Stretch = Stretch.Uniform
            }
        };
        var presenter = OverlappedPresenter.CreateForDialog();
        presenter.SetBorderAndTitleBar(false, false);
        presenter.IsResizable = false;
        window.AppWindow.SetPresenter(presenter);
        window.AppWindow.IsShownInSwitchers = false;
        var area = DisplayArea.GetFromWindowId(window.AppWindow.Id, DisplayAreaFallback.Primary).WorkArea;
        window.AppWindow.MoveAndResize(new RectInt32(
            area.X + ((area.Width - Width) / 2),
            area.Y + ((area.Height - Height) / 2),
            Width,
            Height));
        window.Activate();
        try
        {
            await Task.Delay(duration);
        }
        finally
        {
            // Closing the only window would end the app before the main window exists, so the
            // splash is hidden now and closed once the caller has opened the main window.
            window.AppWindow.Hide();
            window.DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, window.Close);
        }
    }
}
