namespace Pritabex.BrowserBridge;

public static class BrowserBridgeProtocol
{
    /// <summary>
    /// The largest frame on the app's pipe (after its 4-byte big-endian length), the same 1 MiB the
    /// native-messaging side allows.
    /// </summary>
    public const int MaxMessageBytes = 1_048_576;

    public static async Task<byte[]> ReadExactAsync(this Stream stream, int count, CancellationToken cancellationToken)
    {
        var buffer = new byte[count];
        await stream.ReadExactlyAsync(buffer, cancellationToken).ConfigureAwait(false);
        return buffer;
    }
}
