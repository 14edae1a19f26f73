/*
 * Hosts the app's single frame and manages the vault's lock lifecycle around it. On the frame's
 * first load it initializes the app services, sets up the tray icon and the session-lock watcher,
 * and applies the theme. It then navigates to the unlock or registration page and starts a timer
 * that locks the vault once the configured idle minutes pass. Pointer presses, key presses,
 * reshowing from the tray and browser autofill activity all reset the idle timestamp. Closing
 * hides the window to the tray when a tray icon exists; the real exit path locks, disposes the
 * services and closes, with _exitRequested letting that close through.
 */
using Pritabex.App.Localization;
using Pritabex.App.Services;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using WinRT.Interop;
using System;
using Microsoft.UI.Xaml.Media;
using Windows.UI;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Windowing;
using Windows.Graphics;
using System.IO;

namespace Pritabex.App;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Checks idleness every ten seconds, so a lock can land up to about ten seconds after the
    /// limit passes. It is started only after startup succeeds.
    /// </summary>
    private readonly DispatcherTimer _autoLockTimer = new()
    {
        Interval = TimeSpan.FromSeconds(10)
    };

    private TrayIconService? _trayIcon;
    private WindowsSessionLockService? _windowsSessionLock;
    /// <summary>
    /// UTC time of the last counted activity, compared against AutoLockMinutes on each tick.
    /// </summary>
    private DateTimeOffset _lastActivity = DateTimeOffset.UtcNow;
    /// <summary>
    /// Set once a real exit is under way. It makes ExitApplication run only once and lets
    /// MainWindow_OnClosing allow the close instead of hiding.
    /// </summary>
    private bool _exitRequested;
    private bool _backgroundNoticeShown;
    /// <summary>
    /// Guards RootFrame_OnLoaded so the startup sequence runs at most once even if Loaded fires
    /// again.
    /// </summary>
    private bool _initialized;

    public MainWindow()
    {
        InitializeComponent();

        // The icon is optional: without the file the window keeps its default icon, and
        // InitializeTrayIcon creates no tray icon either.
        var iconPath = Path.Combine(AppContext.BaseDirectory, "Assets", "AppIcon.ico");
        if (File.Exists(iconPath))
        {
            AppWindow.SetIcon(iconPath);
        }

        CenterWindow();

        RootFrame.Loaded += RootFrame_OnLoaded;
        // Every page the frame shows gets its markup texts in the chosen language, as dialogs do in
        // ShowLocalizedAsync.
        RootFrame.Navigated += (_, args) =>
        {
            if (args.Content is DependencyObject page)
            {
                LanguageManager.Apply(page);
            }
        };
        RootFrame.ActualThemeChanged += (_, _) => UpdateTitleBarTheme();
        // Passing true also catches events a child control already handled, such as keys consumed
        // by a text box, so typing still counts as activity.
        RootFrame.AddHandler(UIElement.PointerPressedEvent, new PointerEventHandler(OnUserActivity), true);
        RootFrame.AddHandler(UIElement.KeyDownEvent, new KeyEventHandler(OnUserActivity), true);

        _autoLockTimer.Tick += AutoLockTimer_OnTick;
        // AppWindow.Closing can be cancelled, which is how closing becomes hiding to the tray;
        // Closed does the final cleanup.
        AppWindow.Closing += MainWindow_OnClosing;
        Closed += MainWindow_OnClosed;
        AppServices.Current.BrowserAutofillServer.BrowserActivityObserved += BrowserAutofillServer_OnBrowserActivityObserved;
    }

    public void NavigateToMain()
    {
        RootFrame.Navigate(typeof(MainPage));
    }

    public void NavigateToRegistration()
    {
        RootFrame.Navigate(typeof(RegistrationPage));
    }

    public void NavigateToUnlock()
    {
        RootFrame.Navigate(typeof(UnlockPage));
    }

    public void NavigateToRecovery()
    {
        RootFrame.Navigate(typeof(RecoveryPage));
    }

    public void NavigateToSettings(string? section = null)
    {
        RootFrame.Navigate(typeof(SettingsPage), section);
    }

    public void NavigateBackToMain(string? section = null)
    {
        RootFrame.Navigate(typeof(MainPage), section);
    }
    
    public void SetProductEdition(bool? isPro)
    {
        // Null means the edition is unknown; LockVault resets the title to this plain form.
        Title = isPro is null ? "PRITABEX" : isPro.Value ? "PRITABEX Pro" : "PRITABEX Free";
    }

    public void LockVault()
    {
        // Locks the services first, then clears the edition from the title, then shows the unlock
        // page.
        AppServices.Current.Lock();
        SetProductEdition(null);
        NavigateToUnlock();
    }

    public void RefreshTheme()
    {
        RootFrame.RequestedTheme = AppServices.ToElementTheme(AppServices.Current.Preferences.Theme);
        UpdateTitleBarTheme();
        // A second pass is queued so the colors are computed again after the current dispatcher
        // work completes.
        DispatcherQueue.TryEnqueue(UpdateTitleBarTheme);
    }

    private void UpdateTitleBarTheme()
    {
        // Where title bar customization is unsupported, the system colors stay in place.
        if (!AppWindowTitleBar.IsCustomizationSupported())
        {
            return;
        }

        // Uses the frame's effective theme rather than the stored preference, so a theme inherited
        // from the system is followed too.
        var isDark = RootFrame.ActualTheme == ElementTheme.Dark;
        var titleBar = AppWindow.TitleBar;
        titleBar.PreferredTheme = isDark ? TitleBarTheme.Dark : TitleBarTheme.Light;
        titleBar.BackgroundColor = isDark ? Color.FromArgb(255, 17, 17, 19) : Color.FromArgb(255, 247, 247, 249);
        titleBar.ForegroundColor = isDark ? Color.FromArgb(255, 245, 245, 247) : Color.FromArgb(255, 28, 28, 31);
        titleBar.InactiveBackgroundColor = isDark ? Color.FromArgb(255, 24, 24, 27) : Color.FromArgb(255, 242, 242, 245);
        titleBar.InactiveForegroundColor = isDark ? Color.FromArgb(255, 155, 155, 162) : Color.FromArgb(255, 102, 102, 110);
        // The caption buttons reuse the bar colors so they blend in; only hover and pressed states
        // get their own shades.
        titleBar.ButtonBackgroundColor = titleBar.BackgroundColor;
        titleBar.ButtonForegroundColor = titleBar.ForegroundColor;
        titleBar.ButtonInactiveBackgroundColor = titleBar.InactiveBackgroundColor;
        titleBar.ButtonInactiveForegroundColor = titleBar.InactiveForegroundColor;
        titleBar.ButtonHoverBackgroundColor = isDark ? Color.FromArgb(255, 47, 47, 52) : Color.FromArgb(255, 226, 226, 231);
        titleBar.ButtonHoverForegroundColor = titleBar.ForegroundColor;
        titleBar.ButtonPressedBackgroundColor = isDark ? Color.FromArgb(255, 63, 63, 70) : Color.FromArgb(255, 211, 211, 218);
        titleBar.ButtonPressedForegroundColor = titleBar.ForegroundColor;
    }

    public void ResetActivity()
    {
        _lastActivity = DateTimeOffset.UtcNow;
    }

    private void CenterWindow()
    {
        var display = DisplayArea.GetFromWindowId(AppWindow.Id, DisplayAreaFallback.Primary);
        var area = display.WorkArea;
        // Leaves a 16-pixel margin on each side, and Math.Max keeps sizes positive on tiny work
        // areas. Example: a 1366x728 work area gives a 1334x696 window at area.X+16, area.Y+16,
        // while a 1920x1040 area gives 1440x900 at area.X+240, area.Y+70.
        var maxWidth = Math.Max(1, area.Width - 32);
        var maxHeight = Math.Max(1, area.Height - 32);
        var width = Math.Min(1440, maxWidth);
        var height = Math.Min(900, maxHeight);
        var x = area.X + ((area.Width - width) / 2);
        var y = area.Y + ((area.Height - height) / 2);
        AppWindow.MoveAndResize(new RectInt32(x, y, width, height));
    }

    /// <summary>
    /// This is an async void handler, so every startup failure is caught here and shown on
    /// StartupErrorPage with its message rather than escaping.
    /// </summary>
    private async void RootFrame_OnLoaded(object sender, RoutedEventArgs e)
    {
        if (_initialized)
        {
            return;
        }

        // Set before the first await so a second Loaded during initialization cannot start the
        // sequence again.
        _initialized = true;
        try
        {
            await AppServices.Current.InitializeAsync();
            InitializeTrayIcon();
            InitializeWindowsSessionLock();
            RefreshTheme();
            var accountExists = await AppServices.Current.AccountService.ExistsAsync();
            RootFrame.Navigate(accountExists ? typeof(UnlockPage) : typeof(RegistrationPage));
            // Started last, so if any earlier step throws, auto-lock never runs.
            _autoLockTimer.Start();
        }
        catch (Exception ex)
        {
            App.WriteStartupDiagnostic("MainWindow.Initialize", ex);
            RootFrame.Navigate(typeof(StartupErrorPage), ex.Message);
        }
    }

    public void ExitForUpdate()
    {
        ExitApplication();
    }

    private void OnUserActivity(object sender, RoutedEventArgs e)
    {
        ResetActivity();
    }

    private void AutoLockTimer_OnTick(object? sender, object e)
    {
        var minutes = AppServices.Current.Preferences.AutoLockMinutes;
        // A value of 0 disables auto-lock, and nothing is done while the vault is locked.
        if (!AppServices.Current.IsUnlocked || minutes == 0)
        {
            return;
        }

        // Example: with AutoLockMinutes 5 and last activity at 10:00:00 UTC, a tick at 10:05:03
        // sees 5m03s ≥ 5m and locks.
        if (DateTimeOffset.UtcNow - _lastActivity >= TimeSpan.FromMinutes(minutes))
        {
            LockVault();
        }
    }

    private void InitializeTrayIcon()
    {
        var iconPath = Path.Combine(AppContext.BaseDirectory, "Assets", "AppIcon.ico");
        // Without the icon file no tray icon is made, and closing then exits instead of hiding. A
        // second call keeps the existing icon.
        if (!File.Exists(iconPath) || _trayIcon is not null)
        {
            return;
        }

        try
        {
            // The three callbacks show the window, lock and then show the unlock page, or exit.
            // Each is queued onto this window's dispatcher.
            _trayIcon = new TrayIconService(
                iconPath,
                () => DispatcherQueue.TryEnqueue(ShowFromBackground),
                () => DispatcherQueue.TryEnqueue(() =>
                {
                    LockVault();
                    ShowFromBackground();
                }),
                () => DispatcherQueue.TryEnqueue(ExitApplication));
        }
        catch (Exception ex)
        {
            App.WriteStartupDiagnostic("MainWindow.TrayIcon", ex);
            // A tray failure is only logged; the window then closes normally instead of hiding.
            _trayIcon = null;
        }
    }

    private void InitializeWindowsSessionLock()
    {
        if (_windowsSessionLock is not null)
        {
            return;
        }

        try
        {
            // Receives the window handle, the UI dispatcher, a check for whether the vault is
            // unlocked, and LockVault as its lock callback.
            _windowsSessionLock = new WindowsSessionLockService(
                WindowNative.GetWindowHandle(this),
                DispatcherQueue,
                () => AppServices.Current.IsUnlocked,
                LockVault);
            _windowsSessionLock.Start();
        }
        catch (Exception ex)
        {
            // Disposes a partly started service if Start throws; the failure is logged and startup
            // continues.
            _windowsSessionLock?.Dispose();
            _windowsSessionLock = null;
            App.WriteStartupDiagnostic("MainWindow.WindowsSessionLock", ex);
        }
    }

    private void HideToBackground()
    {
        AppWindow.Hide();
        // The tray notice is shown at most once per run.
        if (!_backgroundNoticeShown)
        {
            _backgroundNoticeShown = true;
            _trayIcon?.ShowBackgroundNotice();
        }
    }

    private void ShowFromBackground()
    {
        AppWindow.Show();
        Activate();
        // Reshowing counts as activity, so an idle period spent hidden does not lock right after
        // reopening.
        ResetActivity();
    }

    private void ExitApplication()
    {
        if (_exitRequested)
        {
            return;
        }

        _exitRequested = true;
        _autoLockTimer.Stop();
        // Close raises Closing, which returns early because _exitRequested is set. Closed then
        // runs its own cleanup, and the fields nulled here make its disposals skip.
        AppServices.Current.Lock();
        _trayIcon?.Dispose();
        _trayIcon = null;
        _windowsSessionLock?.Dispose();
        _windowsSessionLock = null;
        Close();
    }

    private void MainWindow_OnClosing(AppWindow sender, AppWindowClosingEventArgs args)
    {
        if (_exitRequested)
        {
            return;
        }

        // Without a tray icon, closing is a real exit, so the vault is locked and the close
        // proceeds; Closed disposes the services.
        if (_trayIcon is null)
        {
            _exitRequested = true;
            _autoLockTimer.Stop();
            AppServices.Current.Lock();
            return;
        }

        // Cancelling keeps the window alive and hidden; the vault's locked state is untouched, and
        // the auto-lock timer keeps running.
        args.Cancel = true;
        HideToBackground();
    }

    private void BrowserAutofillServer_OnBrowserActivityObserved(object? sender, EventArgs e)
    {
        // Queued onto the dispatcher so that _lastActivity is written on the UI thread.
        DispatcherQueue.TryEnqueue(ResetActivity);
    }

    private void MainWindow_OnClosed(object sender, WindowEventArgs args)
    {
        _autoLockTimer.Stop();
        // Unsubscribes so the app-wide autofill server no longer calls into this closed window.
        AppServices.Current.BrowserAutofillServer.BrowserActivityObserved -= BrowserAutofillServer_OnBrowserActivityObserved;
        AppServices.Current.Lock();
        _windowsSessionLock?.Dispose();
        _windowsSessionLock = null;
        _trayIcon?.Dispose();
        _trayIcon = null;
    }
}
