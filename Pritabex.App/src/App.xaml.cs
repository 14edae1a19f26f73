using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Markup;
using System;
using System.IO;
using System.Threading;
using Pritabex.Application.Diagnostics;
using Pritabex.App.Localization;
using Pritabex.App.Services;
using WinRT.Interop;

namespace Pritabex.App;

using Application = Microsoft.UI.Xaml.Application;

public partial class App : Application, IXamlMetadataProvider
{
    private const string ApplicationMutexName = "PRITABEX-4DB75B82-33C7-43E7-BEE9-A602535D7D58";
    private const long MaximumStartupLogBytes = 512 * 1024;
    /// <summary>
    /// Held for the process lifetime once this process owns the named mutex; it stays null when
    /// another instance already owns it.
    /// </summary>
    private static Mutex? instanceMutex;
    /// <summary>
    /// 0 until the first crash, then 1. Interlocked.Exchange lets only the first caller, on any
    /// thread, write the pending crash report, while every crash still reaches the startup log.
    /// </summary>
    private static int crashReportRecorded;

    public static Window? Window { get; private set; }
    public static DispatcherQueue? DispatcherQueue { get; private set; }
    /// <summary>
    /// Only valid after OnLaunched has assigned Window.
    /// </summary>
    public static IntPtr WindowHandle => WindowNative.GetWindowHandle(Window!);

    public App()
    {
        LanguageManager.Initialize();
        // The constructor requests initial ownership, so isFirstInstance is false when another
        // process already holds this name. That process keeps running and this one exits with code
        // 0 before hooking handlers or building any UI.
        instanceMutex = new Mutex(true, ApplicationMutexName, out var isFirstInstance);
        if (!isFirstInstance)
        {
            instanceMutex.Dispose();
            instanceMutex = null;
            Environment.Exit(0);
        }

        // The AppDomain event carries an object rather than an Exception, so a non-Exception
        // payload is recorded as null.
        AppDomain.CurrentDomain.UnhandledException += (_, eventArgs) =>
            RecordCrashDiagnostic("AppDomain.UnhandledException", eventArgs.ExceptionObject as Exception);
        UnhandledException += (_, eventArgs) =>
            RecordCrashDiagnostic("Application.UnhandledException", eventArgs.Exception);

        InitializeComponent();
    }

    /// <summary>
    /// The splash is awaited before the main window is created, so the window appears only after
    /// the splash finishes or fails.
    /// </summary>
    protected override async void OnLaunched(LaunchActivatedEventArgs args)
    {
        DispatcherQueue = DispatcherQueue.GetForCurrentThread();
        var launchArguments = Environment.GetCommandLineArgs();
        // Matches "--skip-splash" in any letter case, e.g. "--SKIP-SPLASH".
        var noSplash = Array.Exists(
            launchArguments,
            argument => string.Equals(argument, "--skip-splash", StringComparison.OrdinalIgnoreCase));
        if (!noSplash)
        {
            var splashPath = Path.Combine(AppContext.BaseDirectory, "Assets", "Brand", "pritabex-source.png");
            try
            {
                await LayeredSplashScreen.ShowAsync(splashPath, TimeSpan.FromMilliseconds(2500));
            }
            catch (Exception exception)
            {
                // A splash failure is only logged, and launch continues to the main window.
                WriteStartupDiagnostic("App.SplashScreen", exception);
            }
        }

        try
        {
            Window = new MainWindow();
            Window.Activate();
        }
        catch (Exception exception)
        {
            RecordCrashDiagnostic("App.OnLaunched", exception);
            // Rethrows after recording so the launch failure still propagates.
            throw;
        }
    }

    /// <summary>
    /// Every call appends to startup.log, but only the first call per process writes
    /// pending-crash-report.json.
    /// </summary>
    private static void RecordCrashDiagnostic(string source, Exception? exception)
    {
        WriteStartupDiagnostic(source, exception);
        if (Interlocked.Exchange(ref crashReportRecorded, 1) != 0)
        {
            return;
        }

        try
        {
            var path = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "PRITABEX",
                "Data",
                "pending-crash-report.json");
            new CrashReportStore(path).Record(source, exception);
        }
        catch
        {
            // The original exception may be the reason the app cannot write to disk.
        }
    }

    internal static void WriteStartupDiagnostic(string source, Exception? exception)
    {
        try
        {
            var directory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "PRITABEX",
                "Logs");
            Directory.CreateDirectory(directory);
            var path = Path.Combine(directory, "startup.log");
            // Size is checked before appending. At 524288 bytes (512 * 1024) or more, the log
            // replaces startup.previous.log, so at most two logs remain, and the current one can
            // pass the limit by one entry.
            if (File.Exists(path) && new FileInfo(path).Length >= MaximumStartupLogBytes)
            {
                File.Move(path, Path.Combine(directory, "startup.previous.log"), true);
            }

            var message = new System.Text.StringBuilder()
                .AppendLine($"[{DateTimeOffset.Now:O}] {source}")
                .AppendLine(PrivacySafeExceptionFormatter.Format(exception))
                .AppendLine()
                .ToString();
            File.AppendAllText(path, message);
        }
        catch
        {
            // Diagnostics are best-effort and must not hide the original launch failure.
        }
    }
}
