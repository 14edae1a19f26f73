using System.Runtime.InteropServices;

namespace Pritabex.App.Services;

internal sealed record PasskeyProviderStatus(string Message, bool PlatformSupported, bool ProviderRegistered);

/// <summary>
/// Windows offers passkey plug-in authenticators (Windows 11 24H2 and later) through the
/// WebAuthNPlugin exports of webauthn.dll. Windows knows a plug-in only by the COM class id it was
/// registered under, and nothing in this tree registers one, so the provider never counts as
/// registered here.
/// </summary>
internal static class PasskeyProviderStatusService
{
    public static PasskeyProviderStatus GetStatus()
    {
        var platformSupported = false;
        if (NativeLibrary.TryLoad("webauthn.dll", typeof(PasskeyProviderStatusService).Assembly, DllImportSearchPath.System32, out var library))
        {
            platformSupported = NativeLibrary.TryGetExport(library, "WebAuthNPluginGetAuthenticatorState", out _);
            NativeLibrary.Free(library);
        }

        return platformSupported
            ? new("PRITABEX passkey provider nije registriran u Windowsu.", true, false)
            : new("Ova verzija Windowsa ne podržava passkey providere drugih aplikacija.", false, false);
    }
}
