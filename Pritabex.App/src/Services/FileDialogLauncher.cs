using System.Runtime.InteropServices;
using Windows.Storage;

namespace Pritabex.App.Services;

/// <summary>Lets one file picker at a time run and brings the main window back after it.</summary>
public static class FileDialogLauncher
{
    private static int _openPickers;

    public static bool IsPickerOpen => Volatile.Read(ref _openPickers) > 0;

    /// <summary>True when this call opened the first picker, so it owns restoring the window.</summary>
    public static bool BeginPicker() => Interlocked.Increment(ref _openPickers) == 1;

    /// <summary>Success is false when the picker itself failed (a COM error), not when cancelled.</summary>
    public static async Task<(bool Success, StorageFile? File)> CompleteAsync(Func<Task<StorageFile?>> pick)
    {
        try
        {
            return (true, await pick());
        }
        catch (COMException)
        {
            return (false, null);
        }
    }

    public static void RestoreMainWindowAfterAll(bool owner)
    {
        if (Interlocked.Decrement(ref _openPickers) == 0 && owner)
        {
            App.Window?.Activate();
        }
    }
}
