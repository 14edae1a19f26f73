/*
 * Frames bridge messages on a native messaging stream: each frame is a 4-byte little-endian length
 * followed by that many bytes of UTF-8 JSON. ReadPayloadAsync reads one frame with the help of
 * ReadUpToAsync. The two WriteAsync overloads serialize a response or a request and write it as
 * one frame. Both directions reject an empty body and a body larger than
 * BrowserBridgeProtocol.MaxMessageBytes.
 */
namespace Pritabex.BrowserBridge;

using System.Buffers.Binary;
using System.IO;
using System.Text.Json;

public static class NativeMessagingProtocol
{
    public static async ValueTask<byte[]?> ReadPayloadAsync(Stream input, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(input);

        var header = new byte[sizeof(uint)];
        var count = await ReadUpToAsync(input, header, cancellationToken);
        // Zero bytes means the stream ended cleanly between messages, which is reported as null
        // rather than as an error; one to three bytes is a cut-off header.
        if (count == 0)
        {
            return null;
        }

        if (count != header.Length)
        {
            throw new InvalidDataException("Native Messaging zaglavlje je nepotpuno.");
        }

        // For example, the header bytes 10 00 00 00 give a length of 16.
        var length = BinaryPrimitives.ReadUInt32LittleEndian(header);
        if (length is 0 or > BrowserBridgeProtocol.MaxMessageBytes)
        {
            throw new InvalidDataException("Native Messaging poruka ima nedozvoljenu veličinu.");
        }

        var payload = new byte[(int)length];
        // Fewer bytes than the stated length means the stream ended partway through the message,
        // and that throws.
        count = await ReadUpToAsync(input, payload, cancellationToken);
        return count == payload.Length
            ? payload
            : throw new InvalidDataException("Native Messaging poruka je nepotpuna.");
    }

    public static async ValueTask WriteAsync(
        Stream output,
        BrowserBridgeResponse message,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(output);

        var payload = JsonSerializer.SerializeToUtf8Bytes(message, BrowserBridgeJson.Context.BrowserBridgeResponse);
        if (payload.Length is > BrowserBridgeProtocol.MaxMessageBytes or 0)
        {
            throw new InvalidDataException("Native Messaging odgovor ima nedozvoljenu veličinu.");
        }

        var header = new byte[sizeof(uint)];
        BinaryPrimitives.WriteUInt32LittleEndian(header, (uint)payload.Length);
        // The header is written before the payload, and the flush sends both at once so the reader
        // can take the whole frame without waiting for more output.
        await output.WriteAsync(header, cancellationToken);
        await output.WriteAsync(payload, cancellationToken);
        await output.FlushAsync(cancellationToken);
    }

    public static async ValueTask WriteAsync(
        Stream output,
        BrowserBridgeRequest message,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(output);

        var payload = JsonSerializer.SerializeToUtf8Bytes(message, BrowserBridgeJson.Context.BrowserBridgeRequest);
        if (payload.Length is > BrowserBridgeProtocol.MaxMessageBytes or 0)
        {
            throw new InvalidDataException("Browser bridge zahtjev ima nedozvoljenu veličinu.");
        }

        var header = new byte[sizeof(uint)];
        BinaryPrimitives.WriteUInt32LittleEndian(header, (uint)payload.Length);
        await output.WriteAsync(header, cancellationToken);
        await output.WriteAsync(payload, cancellationToken);
        await output.FlushAsync(cancellationToken);
    }

    private static async ValueTask<int> ReadUpToAsync(Stream input, Memory<byte> buffer, CancellationToken cancellationToken)
    {
        var total = 0;
        // Stream.ReadAsync may return fewer bytes than asked for, so reading repeats until the
        // buffer is full or a read returns 0 at end of stream. The result is below buffer.Length
        // only in that end-of-stream case.
        while (total < buffer.Length)
        {
            var read = await input.ReadAsync(buffer[total..], cancellationToken);
            if (read == 0)
            {
                break;
            }

            total += read;
        }

        return total;
    }
}
