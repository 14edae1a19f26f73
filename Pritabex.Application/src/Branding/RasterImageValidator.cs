using System.Buffers.Binary;

namespace Pritabex.Application.Branding;

public sealed record RasterImageInfo(string MediaType, int Width, int Height);

/// <summary>
/// Recognises PNG, JPEG, GIF, BMP, ICO and WebP by their headers and reads the pixel size, so
/// a file is accepted by what it is, not by its name or declared type.
/// </summary>
public static class RasterImageValidator
{
    /// <summary>
    /// False, with image left null, for null data, an unrecognised header, a side below 1 or above
    /// maxDimension, or an area above maxPixels. The area is multiplied as long: 65535 × 65535 =
    /// 4,294,836,225 would overflow int.
    /// </summary>
    public static bool TryValidate(byte[] data, int maxDimension, long maxPixels, out RasterImageInfo image)
    {
        image = null!;
        if (data is null || !TryReadHeader(data, out var mediaType, out var width, out var height) ||
            width < 1 || height < 1 || width > maxDimension || height > maxDimension ||
            (long)width * height > maxPixels)
        {
            return false;
        }

        image = new RasterImageInfo(mediaType, width, height);
        return true;
    }

    private static bool TryReadHeader(ReadOnlySpan<byte> data, out string mediaType, out int width, out int height)
    {
        mediaType = string.Empty;
        width = height = 0;
        // The first chunk must be IHDR at offset 12. Width and height are big-endian at 16 and 20,
        // so 24 bytes is the least that can be read.
        if (data.Length >= 24 && data[..8].SequenceEqual(PngSignature) &&
            data.Slice(12, 4).SequenceEqual("IHDR"u8))
        {
            mediaType = "image/png";
            // Non-short-circuit & runs both TryInt calls, so height is always assigned. A value
            // above int.MaxValue becomes 0 and fails the check.
            return TryInt(BinaryPrimitives.ReadUInt32BigEndian(data[16..]), out width) &
                   TryInt(BinaryPrimitives.ReadUInt32BigEndian(data[20..]), out height);
        }

        // The logical screen size is 16-bit little-endian at 6 and 8, so at most 65535 per side.
        if (data.Length >= 10 && (data[..6].SequenceEqual("GIF87a"u8) || data[..6].SequenceEqual("GIF89a"u8)))
        {
            mediaType = "image/gif";
            width = BinaryPrimitives.ReadUInt16LittleEndian(data[6..]);
            height = BinaryPrimitives.ReadUInt16LittleEndian(data[8..]);
            return true;
        }

        if (data.Length >= 26 && data[0] == (byte)'B' && data[1] == (byte)'M')
        {
            mediaType = "image/bmp";
            var headerSize = BinaryPrimitives.ReadUInt32LittleEndian(data[14..]);
            // A 12-byte core header stores 16-bit sizes. Larger headers store 32-bit sizes at 18
            // and 22, which needs the 26 bytes checked above.
            if (headerSize == 12)
            {
                width = BinaryPrimitives.ReadUInt16LittleEndian(data[18..]);
                height = BinaryPrimitives.ReadUInt16LittleEndian(data[20..]);
                return true;
            }

            // A negative height marks a top-down bitmap.
            width = BinaryPrimitives.ReadInt32LittleEndian(data[18..]);
            height = BinaryPrimitives.ReadInt32LittleEndian(data[22..]);
            // Math.Abs(int.MinValue) throws OverflowException. Mapping it to 0 lets the caller
            // reject it instead.
            height = height == int.MinValue ? 0 : Math.Abs(height);
            return headerSize >= 40;
        }

        if (data.Length >= 2 && data[0] == 0xFF && data[1] == 0xD8)
        {
            mediaType = "image/jpeg";
            return TryReadJpegSize(data, out width, out height);
        }

        if (data.Length >= 30 && data[..4].SequenceEqual("RIFF"u8) && data.Slice(8, 4).SequenceEqual("WEBP"u8))
        {
            mediaType = "image/webp";
            return TryReadWebPSize(data, out width, out height);
        }

        // Reserved word 0 and type 1 mark an icon directory; type 2 (cursor) is not accepted.
        if (data.Length >= 6 && BinaryPrimitives.ReadUInt16LittleEndian(data) == 0 &&
            BinaryPrimitives.ReadUInt16LittleEndian(data[2..]) == 1)
        {
            mediaType = "image/x-icon";
            return TryReadIconSize(data, out width, out height);
        }

        return false;
    }

    private static ReadOnlySpan<byte> PngSignature => [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A];

    private static bool TryInt(uint value, out int result)
    {
        result = value > int.MaxValue ? 0 : (int)value;
        return value <= int.MaxValue;
    }

    /// <summary>
    /// Walks the segments after SOI; each must begin with 0xFF. Reaching EOI or SOS before a frame
    /// header fails, as does running out of data.
    /// </summary>
    private static bool TryReadJpegSize(ReadOnlySpan<byte> data, out int width, out int height)
    {
        width = height = 0;
        var offset = 2;
        while (offset + 4 <= data.Length)
        {
            if (data[offset] != 0xFF)
            {
                return false;
            }

            var marker = data[offset + 1];
            // Fill bytes and standalone markers carry no length.
            if (marker == 0xFF || marker == 0x01 || marker is >= 0xD0 and <= 0xD7)
            {
                // A fill byte advances one byte, so the next 0xFF is read as the marker prefix.
                offset += marker == 0xFF ? 1 : 2;
                continue;
            }

            if (marker is 0xD9 or 0xDA)
            {
                return false;
            }

            var length = BinaryPrimitives.ReadUInt16BigEndian(data[(offset + 2)..]);
            if (length < 2)
            {
                return false;
            }

            // SOF0..SOF15 except DHT (C4), JPG (C8) and DAC (CC) hold the frame size.
            if (marker is >= 0xC0 and <= 0xCF and not 0xC4 and not 0xC8 and not 0xCC)
            {
                // Precision sits at offset+4, height at offset+5 and width at offset+7. For a
                // segment at offset 2, the data must be at least 11 bytes long.
                if (length < 7 || offset + 9 > data.Length)
                {
                    return false;
                }

                height = BinaryPrimitives.ReadUInt16BigEndian(data[(offset + 5)..]);
                width = BinaryPrimitives.ReadUInt16BigEndian(data[(offset + 7)..]);
                return true;
            }

            // The length counts its own two bytes but not the two marker bytes.
            offset += 2 + length;
        }

        return false;
    }

    /// <summary>
    /// The caller's 30-byte minimum covers every index read here, the highest being 29.
    /// </summary>
    private static bool TryReadWebPSize(ReadOnlySpan<byte> data, out int width, out int height)
    {
        width = height = 0;
        var chunk = data.Slice(12, 4);
        if (chunk.SequenceEqual("VP8X"u8))
        {
            // VP8X stores width minus one and height minus one as 24-bit little-endian values, so
            // each side is 1 to 16,777,216.
            width = 1 + (data[24] | data[25] << 8 | data[26] << 16);
            height = 1 + (data[27] | data[28] << 8 | data[29] << 16);
            return true;
        }

        if (chunk.SequenceEqual("VP8L"u8))
        {
            if (data[20] != 0x2F)
            {
                return false;
            }

            var bits = BinaryPrimitives.ReadUInt32LittleEndian(data[21..]);
            // 14 bits each, plus one, after the 0x2F signature byte, so each side is 1 to 16384.
            width = 1 + (int)(bits & 0x3FFF);
            height = 1 + (int)((bits >> 14) & 0x3FFF);
            return true;
        }

        if (chunk.SequenceEqual("VP8 "u8) && data[23] == 0x9D && data[24] == 0x01 && data[25] == 0x2A)
        {
            // The mask drops the two scale bits. A result of 0 is possible and is rejected by the
            // caller.
            width = BinaryPrimitives.ReadUInt16LittleEndian(data[26..]) & 0x3FFF;
            height = BinaryPrimitives.ReadUInt16LittleEndian(data[28..]) & 0x3FFF;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Every directory entry must point inside the file; the largest entry gives the size.
    /// </summary>
    private static bool TryReadIconSize(ReadOnlySpan<byte> data, out int width, out int height)
    {
        width = height = 0;
        var count = BinaryPrimitives.ReadUInt16LittleEndian(data[4..]);
        // Every 16-byte entry must fit after the 6-byte header. At most 65535 entries need
        // 1,048,566 bytes, which fits in int.
        if (count == 0 || data.Length < 6 + 16 * count)
        {
            return false;
        }

        for (var index = 0; index < count; index++)
        {
            var entry = data.Slice(6 + 16 * index, 16);
            var size = BinaryPrimitives.ReadUInt32LittleEndian(entry[8..]);
            var offset = BinaryPrimitives.ReadUInt32LittleEndian(entry[12..]);
            // Summed as ulong so that offset plus size cannot wrap: 0xFFFFFFF0 + 0x20 would wrap
            // to 0x10 in uint.
            if (size == 0 || (ulong)offset + size > (ulong)data.Length)
            {
                return false;
            }

            // A stored 0 means 256 pixels.
            width = Math.Max(width, entry[0] == 0 ? 256 : entry[0]);
            height = Math.Max(height, entry[1] == 0 ? 256 : entry[1]);
        }

        return true;
    }
}
