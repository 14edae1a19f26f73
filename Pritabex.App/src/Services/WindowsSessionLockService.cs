using Microsoft.UI.Dispatching;
using Pritabex.Application.Security;
using System.Runtime.InteropServices;

namespace Pritabex.App.Services;

/// <summary>
/// Hooks the main window for session-change and power notifications and locks the vault when
/// 005's policy says the change must lock at once.
/// </summary>
public sealed class WindowsSessionLockService : IDisposable
{
    private const uint WmPowerBroadcast = 0x0218;
    private const uint WmWtsSessionChange = 0x02B1;
    private const int NotifyForThisSession = 0;
    private const int DeviceNotifyWindowHandle = 0;
    /// <summary>
    /// The same id must reach SetWindowSubclass and RemoveWindowSubclass, or the subclass is not
    /// removed.
    /// </summary>
    private const nuint SubclassId = 0x5052_4954;

    private readonly IntPtr _hwnd;
    private readonly DispatcherQueue _dispatcherQueue;
    private readonly Func<bool> _isUnlocked;
    private readonly Action _lockVault;
    // Held in a field so the delegate outlives the native subclass that calls it.
    private readonly SubclassProc _subclassProc;
    private IntPtr _suspendResumeRegistration;
    private bool _sessionRegistered;
    private bool _subclassed;

    public WindowsSessionLockService(IntPtr hwnd, DispatcherQueue dispatcherQueue, Func<bool> isUnlocked, Action lockVault)
    {
        _hwnd = hwnd;
        _dispatcherQueue = dispatcherQueue;
        _isUnlocked = isUnlocked;
        _lockVault = lockVault;
        // Stored once so that RemoveWindowSubclass gets the same delegate instance that
        // SetWindowSubclass got.
        _subclassProc = WindowProc;
    }

    /// <summary>
    /// Subclassing comes first so that the notifications registered afterwards reach WindowProc. If
    /// session registration throws, _subclassed is already true and Dispose still removes the
    /// subclass.
    /// </summary>
    public void Start()
    {
        if (!SetWindowSubclass(_hwnd, _subclassProc, SubclassId, 0))
        {
            throw new InvalidOperationException("Praćenje Windows sesije nije moguće uključiti.");
        }

        _subclassed = true;
        _sessionRegistered = WTSRegisterSessionNotification(_hwnd, NotifyForThisSession);
        if (!_sessionRegistered)
        {
            throw new InvalidOperationException("Praćenje Windows sesije nije moguće uključiti.");
        }

        // Top-level windows get WM_POWERBROADCAST anyway; this adds suspend on modern standby.
        _suspendResumeRegistration = RegisterSuspendResumeNotification(_hwnd, DeviceNotifyWindowHandle);
    }

    /// <summary>
    /// The decision, through 005's classifier and policy: session lock, logoff and suspend lock;
    /// other messages and codes do not.
    /// </summary>
    public static bool RequiresLock(uint message, nuint code) => message switch
    {
        WmWtsSessionChange => VaultLockPolicy.RequiresImmediateLock(WindowsWorkstationEventClassifier.ClassifySessionChange(code)),
        WmPowerBroadcast => VaultLockPolicy.RequiresImmediateLock(WindowsWorkstationEventClassifier.ClassifyPowerBroadcast(code)),
        _ => false
    };

    private IntPtr WindowProc(IntPtr hwnd, uint message, nuint wParam, IntPtr lParam, nuint id, nuint refData)
    {
        // The first check runs on the window's message thread. The queued callback checks again
        // because the vault may be locked before the callback runs, so it is not locked twice.
        if (RequiresLock(message, wParam) && _isUnlocked())
        {
            _dispatcherQueue.TryEnqueue(() =>
            {
                if (_isUnlocked())
                {
                    _lockVault();
                }
            });
        }

        // Every message, lock-triggering ones included, still goes to the next handler.
        return DefSubclassProc(hwnd, message, wParam, lParam);
    }

    /// <summary>
    /// Undoes Start in reverse order. Each step is guarded by its flag and resets it, so a second
    /// call, or a call after Start failed part-way, does nothing extra.
    /// </summary>
    public void Dispose()
    {
        if (_suspendResumeRegistration != IntPtr.Zero)
        {
            UnregisterSuspendResumeNotification(_suspendResumeRegistration);
            _suspendResumeRegistration = IntPtr.Zero;
        }

        if (_sessionRegistered)
        {
            WTSUnRegisterSessionNotification(_hwnd);
            _sessionRegistered = false;
        }

        if (_subclassed)
        {
            RemoveWindowSubclass(_hwnd, _subclassProc, SubclassId);
            _subclassed = false;
        }
    }

    private delegate IntPtr SubclassProc(IntPtr hwnd, uint message, nuint wParam, IntPtr lParam, nuint id, nuint refData);

    [DllImport("comctl32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetWindowSubclass(IntPtr hwnd, SubclassProc proc, nuint id, nuint refData);

    [DllImport("comctl32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool RemoveWindowSubclass(IntPtr hwnd, SubclassProc proc, nuint id);

    [DllImport("comctl32.dll")]
    private static extern IntPtr DefSubclassProc(IntPtr hwnd, uint message, nuint wParam, IntPtr lParam);

    [DllImport("wtsapi32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool WTSRegisterSessionNotification(IntPtr hwnd, int flags);

    [DllImport("wtsapi32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool WTSUnRegisterSessionNotification(IntPtr hwnd);

    [DllImport("user32.dll")]
    private static extern IntPtr RegisterSuspendResumeNotification(IntPtr recipient, int flags);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool UnregisterSuspendResumeNotification(IntPtr handle);
}
