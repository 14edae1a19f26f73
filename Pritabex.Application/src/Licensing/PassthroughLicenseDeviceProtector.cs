namespace Pritabex.Application.Licensing;

/// <summary>
/// Leaves the license envelope in its existing format.
/// </summary>
internal sealed class PassthroughLicenseDeviceProtector : ILicenseDeviceProtector
{
    /// <summary>
    /// Returns an unchanged copy of the input. The account id is ignored.
    /// </summary>
    public byte[] Protect(Guid accountId, ReadOnlySpan<byte> plaintext)
        => plaintext.ToArray();

    public byte[] Unprotect(Guid accountId, ReadOnlySpan<byte> protectedData)
        => protectedData.ToArray();
}
