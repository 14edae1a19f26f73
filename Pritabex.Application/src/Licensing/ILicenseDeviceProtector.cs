/*
 * Protects and unprotects raw bytes synchronously, scoped by account id, and returns byte arrays.
 */
namespace Pritabex.Application.Licensing;

public interface ILicenseDeviceProtector
{
    byte[] Protect(Guid accountId, ReadOnlySpan<byte> plaintext);
    byte[] Unprotect(Guid accountId, ReadOnlySpan<byte> protectedData);
}
