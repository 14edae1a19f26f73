/*
 * Converts passkey requests to and from a compact little-endian binary frame, and writes responses
 * in a matching frame. Each frame starts with a four-byte marker, a 16-bit protocol version and a
 * one-byte operation code. Variable fields follow, each stored as a 32-bit length and then the raw
 * bytes. WriteBytes and ReadBytes share these length rules, so each field's limit must match on
 * both sides. A null field is written as zero length and read back as an empty array.
 */
using System.Buffers.Binary;
using System.Text;

namespace Pritabex.PasskeyBridge;

/// <summary>
/// Binarni format passkey zahtjeva i odgovora.
/// </summary>
public static class PasskeyBinarySerializer
{
    /// <summary>
    /// These markers tell request frames from response frames; IsBinaryRequest recognizes only the
    /// request marker.
    /// </summary>
    const uint Magic = 0x52504B4C;
    const uint ResponseMagic = 0x53504B4C;
    const int MaximumMessageBytes = 256 * 1024;
    const int MaximumSignatureBytes = 2 * 1024;
    const int MaximumFieldBytes = 16 * 1024;

    public static byte[] Serialize(PasskeyBridgeRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        using var output = new MemoryStream();
        using var writer = new BinaryWriter(output, Encoding.UTF8, true);
        writer.Write(Magic);
        // A version outside 0 to 65535 throws OverflowException instead of being truncated.
        writer.Write(checked((ushort)request.ProtocolVersion));
        writer.Write(ToOperation(request.Type));
        // This is a reserved byte, and the reader requires it to be zero.
        writer.Write((byte)0);
        writer.Write(request.TransactionId.ToByteArray());
        // Only the binary-specific fields are written; JSON properties such as relying party and
        // user data are not part of this frame. A request with all fields empty is 36 bytes: a
        // 4+2+1+1+16 header plus three 4-byte zero lengths.
        WriteBytes(writer, request.EncodedRequest, MaximumMessageBytes);
        WriteBytes(writer, request.RequestSignature, MaximumSignatureBytes);
        WriteBytes(writer, request.UserVerificationSignature, MaximumSignatureBytes);
        writer.Flush();
        return CheckedPayload(output);
    }

    public static PasskeyBridgeRequest DeserializeRequest(ReadOnlySpan<byte> payload)
    {
        using var input = new MemoryStream(payload.ToArray(), false);
        using var reader = new BinaryReader(input, Encoding.UTF8, true);
        // Each header check throws InvalidDataException on a mismatch, so a wrong marker or a
        // nonzero reserved byte rejects the frame before the fields are read.
        Require(reader.ReadUInt32() == Magic);
        var protocolVersion = reader.ReadUInt16();
        var operation = reader.ReadByte();
        Require(reader.ReadByte() == 0);
        var transactionId = new Guid(ReadExact(reader, 16));
        var encodedRequest = ReadBytes(reader, MaximumMessageBytes);
        var requestSignature = ReadBytes(reader, MaximumSignatureBytes);
        var uvSignature = ReadBytes(reader, MaximumSignatureBytes);
        // Any bytes left after the last field make the frame invalid.
        Require(input.Position == input.Length);

        return new PasskeyBridgeRequest
        {
            ProtocolVersion = protocolVersion,
            Id = transactionId.ToString("N"),
            Type = FromOperation(operation),
            TransactionId = transactionId,
            EncodedRequest = encodedRequest,
            RequestSignature = requestSignature,
            UserVerificationSignature = uvSignature
        };
    }

    public static byte[] Serialize(PasskeyBridgeResponse response)
    {
        ArgumentNullException.ThrowIfNull(response);
        using var output = new MemoryStream();
        using var writer = new BinaryWriter(output, Encoding.UTF8, true);
        writer.Write(ResponseMagic);
        writer.Write(checked((ushort)response.ProtocolVersion));
        writer.Write(ToOperation(response.Type));
        // This flag decides which group of fields follows, so a reader must branch on it the same
        // way.
        writer.Write(response.Ok ? (byte)1 : (byte)0);

        if (response.Ok)
        {
            var result = response.Result ?? throw new InvalidDataException("Passkey odgovor nema rezultat.");
            WriteBytes(writer, result.CredentialId, MaximumFieldBytes);
            WriteBytes(writer, result.UserHandle, 64);
            // The 1024 limit counts UTF-8 bytes, not characters.
            WriteBytes(writer, result.UserName is null ? null : Encoding.UTF8.GetBytes(result.UserName), 1024);
            WriteBytes(writer, result.PublicKeySpki, MaximumFieldBytes);
            WriteBytes(writer, result.AuthenticatorData, MaximumFieldBytes);
            WriteBytes(writer, result.Signature, MaximumFieldBytes);
        }
        else
        {
            // A failed response without an Error still gets a default code and message.
            var error = response.Error ?? new PasskeyBridgeError("operation_failed", "Passkey operacija nije uspjela.");
            WriteBytes(writer, Encoding.UTF8.GetBytes(error.Code), 128);
            WriteBytes(writer, Encoding.UTF8.GetBytes(error.Message), MaximumSignatureBytes);
        }

        writer.Flush();
        return CheckedPayload(output);
    }

    public static bool IsBinaryRequest(ReadOnlySpan<byte> payload) =>
        payload.Length >= 4 && BinaryPrimitives.ReadUInt32LittleEndian(payload) == Magic;

    static byte[] CheckedPayload(MemoryStream stream)
    {
        // An encoded request at its full 256 KiB field limit still fails here, because the header
        // and length prefixes push the total past the same cap.
        if (stream.Length <= 0 || stream.Length > MaximumMessageBytes)
            throw new InvalidDataException("Passkey poruka nema dozvoljenu veličinu.");
        return stream.ToArray();
    }

    static void WriteBytes(BinaryWriter writer, byte[]? value, int maximum)
    {
        value ??= [];
        if (value.Length > maximum)
            throw new InvalidDataException("Passkey polje prelazi dozvoljenu veličinu.");
        writer.Write(value.Length);
        writer.Write(value);
    }

    static byte[] ReadBytes(BinaryReader reader, int maximum)
    {
        // The prefix is checked before reading, so a corrupt or negative length cannot drive a
        // large or invalid read.
        var length = reader.ReadInt32();
        if (length < 0 || length > maximum)
            throw new InvalidDataException("Passkey polje nema dozvoljenu veličinu.");
        return ReadExact(reader, length);
    }

    static byte[] ReadExact(BinaryReader reader, int length)
    {
        // BinaryReader.ReadBytes returns fewer bytes at the end of the stream instead of throwing,
        // so a short result means the frame was cut off.
        var value = reader.ReadBytes(length);
        if (value.Length != length)
            throw new EndOfStreamException("Passkey poruka je prerano završena.");
        return value;
    }

    /// <summary>
    /// Codes 1 and 2 must stay mirrored in FromOperation; any other type string fails
    /// serialization.
    /// </summary>
    static byte ToOperation(string operation) => operation switch
    {
        "make_credential" => 1,
        "get_assertion" => 2,
        _ => throw new InvalidDataException("Passkey operacija nije podržana.")
    };

    static string FromOperation(byte operation) => operation switch
    {
        1 => "make_credential",
        2 => "get_assertion",
        _ => throw new InvalidDataException("Passkey operacija nije podržana.")
    };

    static void Require(bool condition)
    {
        if (!condition) throw new InvalidDataException("Binarna passkey poruka nije ispravna.");
    }
}
