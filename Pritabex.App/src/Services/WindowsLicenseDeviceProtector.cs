using Pritabex.Application.Licensing;
using System.Security.Cryptography;

namespace Pritabex.App.Services;

/// <summary>
/// Binds the license state to this Windows user and device with DPAPI; the account id is the
/// entropy, so one account's state does not open under another.
/// </summary>
public sealed class WindowsLicenseDeviceProtector : ILicenseDeviceProtector
{
    public byte[] Protect(Guid accountId, ReadOnlySpan<byte> plaintext)
    {
        var copy = plaintext.ToArray();
        try
        {
            return ProtectedData.Protect(copy, accountId.ToByteArray(), DataProtectionScope.CurrentUser);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(copy);
        }
    }

    public byte[] Unprotect(Guid accountId, ReadOnlySpan<byte> protectedData)
        => ProtectedData.Unprotect(protectedData.ToArray(), accountId.ToByteArray(), DataProtectionScope.CurrentUser);
}
