/*
 * Stores a Windows Hello binding record in a small binary file and reads it back with strict
 * checks. Write lays out the magic bytes, a container version, the binding's format version, the
 * account Guid, the enable time and two length-prefixed byte fields. Read expects exactly that
 * order and rejects bad sizes, an unknown header, invalid UTF-8 or trailing bytes. The helpers
 * apply the same length limits on both sides.
 */
using System;
using System.IO;
using System.Text;
using Pritabex.Application.Accounts;

namespace Pritabex.Storage.Accounts;

internal static class WindowsHelloBindingSerializer
{
    private const int ContainerVersion = 1;
    /// <summary>
    /// Read checks this against the file length before opening the file, so an oversized file is
    /// never parsed.
    /// </summary>
    private const int MaximumFileSize = 16 * 1024;
    private const int MaximumProviderIdLength = 128;
    private const int MaximumCiphertextLength = 4096;
    private static readonly byte[] Magic = "LOKOTHEL"u8.ToArray();

    public static WindowsHelloBinding Read(string path)
    {
        var fileInfo = new FileInfo(path);
        if (fileInfo.Length is <= 0 or > MaximumFileSize)
        {
            throw new InvalidDataException("Windows Hello zapis ima neispravnu veličinu.");
        }

        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        using var reader = new BinaryReader(stream, Encoding.UTF8, leaveOpen: true);
        // The header is fixed-length magic bytes followed by a container version, which is
        // separate from the binding's own format version stored next.
        if (!reader.ReadBytes(Magic.Length).AsSpan().SequenceEqual(Magic) || reader.ReadInt32() != ContainerVersion)
        {
            throw new InvalidDataException("Windows Hello zapis nije prepoznat.");
        }

        // Fields must be read in Write's order. EnabledAt comes back in UTC with millisecond
        // precision, so any original offset and finer ticks are lost.
        var binding = new WindowsHelloBinding
        {
            FormatVersion = reader.ReadInt32(),
            AccountId = new Guid(ReadExact(reader, 16)),
            EnabledAt = DateTimeOffset.FromUnixTimeMilliseconds(reader.ReadInt64()),
            ProviderId = ReadString(reader),
            ProtectedVaultKey = ReadBytes(reader, 1, MaximumCiphertextLength)
        };
        // Requiring the position to equal the length rejects files with extra bytes after the last
        // field.
        if (binding.FormatVersion != WindowsHelloBinding.CurrentFormatVersion
            || binding.AccountId == Guid.Empty
            || stream.Position != stream.Length)
        {
            throw new InvalidDataException("Windows Hello zapis nije ispravan ili nije podržan.");
        }

        return binding;
    }

    public static void Write(Stream stream, WindowsHelloBinding binding)
    {
        ArgumentNullException.ThrowIfNull(stream);
        ArgumentNullException.ThrowIfNull(binding);
        // These checks mirror Read's limits, so a file that is written can be read back. The
        // provider id is limited by UTF-8 byte count: 64 two-byte characters use 128 bytes and
        // still fit.
        if (binding.FormatVersion != WindowsHelloBinding.CurrentFormatVersion
            || binding.AccountId == Guid.Empty
            || string.IsNullOrWhiteSpace(binding.ProviderId)
            || Encoding.UTF8.GetByteCount(binding.ProviderId) > MaximumProviderIdLength
            || binding.ProtectedVaultKey.Length is < 1 or > MaximumCiphertextLength)
        {
            throw new ArgumentException("Windows Hello zapis nije ispravan.", nameof(binding));
        }

        // leaveOpen keeps the stream owned by the caller.
        using var writer = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: true);
        writer.Write(Magic);
        writer.Write(ContainerVersion);
        writer.Write(binding.FormatVersion);
        writer.Write(binding.AccountId.ToByteArray());
        writer.Write(binding.EnabledAt.ToUnixTimeMilliseconds());
        // WriteBytes is used instead of BinaryWriter.Write(string) because ReadString expects a
        // 4-byte Int32 length prefix, not a 7-bit encoded one.
        WriteBytes(writer, Encoding.UTF8.GetBytes(binding.ProviderId));
        WriteBytes(writer, binding.ProtectedVaultKey);
        writer.Flush();
    }

    private static string ReadString(BinaryReader reader)
    {
        var bytes = ReadBytes(reader, 1, MaximumProviderIdLength);
        try
        {
            // throwOnInvalidBytes turns malformed UTF-8 into an error instead of silently
            // replacing it.
            return new UTF8Encoding(false, throwOnInvalidBytes: true).GetString(bytes);
        }
        catch (DecoderFallbackException exception)
        {
            throw new InvalidDataException("Windows Hello zapis sadrži neispravan tekst.", exception);
        }
    }

    private static byte[] ReadBytes(BinaryReader reader, int minimumLength, int maximumLength)
    {
        var length = reader.ReadInt32();
        // A negative length from corrupt data fails here because the minimum is at least 1.
        if (length < minimumLength || length > maximumLength)
        {
            throw new InvalidDataException("Windows Hello zapis sadrži neispravnu dužinu polja.");
        }

        return ReadExact(reader, length);
    }

    private static byte[] ReadExact(BinaryReader reader, int length)
    {
        // BinaryReader.ReadBytes returns a shorter array at end of stream, so truncation is
        // detected by comparing lengths.
        var value = reader.ReadBytes(length);
        if (value.Length != length)
        {
            throw new EndOfStreamException("Windows Hello zapis je prekinut.");
        }

        return value;
    }

    private static void WriteBytes(BinaryWriter writer, byte[] value)
    {
        writer.Write(value.Length);
        writer.Write(value);
    }
}
