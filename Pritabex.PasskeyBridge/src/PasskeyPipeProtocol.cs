/*
 * Frames each message as a 4-byte little-endian length followed by that many payload bytes.
 * ReadAsync returns null only when the stream ends before any byte of a frame, while an end inside
 * a frame throws EndOfStreamException. Both directions reject sizes of zero or above
 * MaximumMessageBytes. Requests come back as raw bytes, and responses are serialized here as
 * binary or JSON.
 */
using System.Buffers.Binary;

namespace Pritabex.PasskeyBridge;

public static class PasskeyPipeProtocol
{
    public static async ValueTask<byte[]?> ReadAsync(
        Stream stream,
        CancellationToken cancellationToken)
    {
        var lengthBytes = new byte[sizeof(int)];
        // A short first read is completed from offset read; with read = 1, three prefix bytes
        // remain.
        var read = await stream.ReadAsync(lengthBytes, cancellationToken).ConfigureAwait(false);
        if (read == 0) return null;
        await ReadExactlyAsync(stream, lengthBytes.AsMemory(read), cancellationToken)
            .ConfigureAwait(false);

        var length = BinaryPrimitives.ReadInt32LittleEndian(lengthBytes);
        // Checked before allocating, so a negative or oversized prefix never sizes the buffer.
        if (length <= 0 || length > PasskeyBridgeConstants.MaximumMessageBytes)
            throw new InvalidDataException("Passkey provider poruka nema dozvoljenu veličinu.");

        var payload = new byte[length];
        await ReadExactlyAsync(stream, payload, cancellationToken).ConfigureAwait(false);
        return payload;
    }

    public static async ValueTask WriteAsync(
        Stream stream,
        PasskeyBridgeResponse response,
        bool binary,
        CancellationToken cancellationToken)
    {
        var payload = binary ? PasskeyBinarySerializer.Serialize(response) : PasskeyBridgeSerializer.Serialize(response);
        if (payload.Length <= 0 || payload.Length > PasskeyBridgeConstants.MaximumMessageBytes)
            throw new InvalidDataException("Passkey provider odgovor nema dozvoljenu veličinu.");

        var lengthBytes = new byte[sizeof(int)];
        BinaryPrimitives.WriteInt32LittleEndian(lengthBytes, payload.Length);
        await stream.WriteAsync(lengthBytes, cancellationToken).ConfigureAwait(false);
        await stream.WriteAsync(payload, cancellationToken).ConfigureAwait(false);
        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    private static async ValueTask ReadExactlyAsync(
        Stream stream,
        Memory<byte> buffer,
        CancellationToken cancellationToken)
    {
        while (!buffer.IsEmpty)
        {
            var read = await stream.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
            if (read == 0)
                throw new EndOfStreamException("Passkey provider veza je prerano zatvorena.");
            // Advancing the slice past the bytes just read makes each loop fill only what is still
            // missing.
            buffer = buffer[read..];
        }
    }
}
