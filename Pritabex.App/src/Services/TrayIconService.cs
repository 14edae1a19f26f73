using H.NotifyIcon.Core;
using Pritabex.App.Localization;

namespace Pritabex.App.Services;

/// <summary>
/// Notification-area icon with Show, Lock and Exit. The callbacks may run on any thread; the
/// window posts them to its own queue.
/// </summary>
public sealed class TrayIconService : IDisposable
{
    private readonly System.Drawing.Icon _icon;
    private readonly TrayIconWithContextMenu _trayIcon;

    public TrayIconService(string iconPath, Action show, Action lockAndShow, Action exit)
    {
        // The tray icon holds only this icon's handle, so the icon stays alive in a field until
        // Dispose.
        _icon = new System.Drawing.Icon(iconPath);
        _trayIcon = new TrayIconWithContextMenu("PRITABEX")
        {
            Icon = _icon.Handle,
            ToolTip = "PRITABEX",
            ContextMenu = new PopupMenu
            {
                Items =
                {
                    new PopupMenuItem(LanguageManager.Text("Prikaži"), (_, _) => show()),
                    new PopupMenuItem(LanguageManager.Text("Zaključaj"), (_, _) => lockAndShow()),
                    new PopupMenuSeparator(),
                    new PopupMenuItem(LanguageManager.Text("Izlaz"), (_, _) => exit())
                }
            }
        };
        // A throwing constructor hands the caller no instance to dispose, so the tray and the icon
        // are released here before rethrowing.
        try
        {
            _trayIcon.Create();
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    public void ShowBackgroundNotice()
    {
        _trayIcon.ShowNotification(
            "PRITABEX",
            LanguageManager.Text("PRITABEX radi u pozadini. Otvorite ga ili zaključajte preko ikone u području obavijesti."));
    }

    /// <summary>
    /// The tray goes first, while the icon whose handle it uses is still valid.
    /// </summary>
    public void Dispose()
    {
        _trayIcon.Dispose();
        _icon.Dispose();
    }
}
