/*
 * Turns a user-picked image file into a small square PNG avatar using the platform WIC decoder and
 * encoder, and turns stored avatar bytes back into a displayable bitmap. CreateAvatarPngAsync
 * checks the file size and pixel dimensions, asks AvatarImageGeometry for crop and scale values,
 * decodes straight into 256x256 BGRA pixels, and re-encodes them as PNG bytes checked against
 * LocalAccountService.MaximumAvatarBytes. Platform and storage failures come out as
 * InvalidDataException. CreateBitmapAsync is the read side and accepts the bytes that method
 * produced.
 */
using System.Runtime.InteropServices;
using Pritabex.Application.Accounts;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.FileProperties;
using Windows.Storage.Streams;

namespace Pritabex.App.Services;

/// <summary>
/// Lokalno obrađuje profilnu sliku bez upload-a niti upravljanog dekodiranja.
/// To drži decoder/encoder spore i output pod eksplicitnim limitima.
/// </summary>
internal static class ProfileAvatarImageService
{
    /// <summary>
    /// Side length of the output avatar; the encoder writes exactly this many pixels in each
    /// direction.
    /// </summary>
    public const uint AvatarPixelSize = 256;

    /// <summary>
    /// 10 * 1024 * 1024 = 10,485,760 bytes, checked against the file's reported size before any
    /// decoding starts.
    /// </summary>
    public const ulong MaximumSourceFileBytes = 10UL * 1024 * 1024;

    public static async Task<byte[]> CreateAvatarPngAsync(StorageFile file)
    {
        // This runs outside the try, so a null file throws ArgumentNullException directly instead
        // of being wrapped like the ArgumentExceptions caught below.
        ArgumentNullException.ThrowIfNull(file);

        try
        {
            BasicProperties properties = await file.GetBasicPropertiesAsync();
            // A zero-byte file is rejected here too, before a decoder is created for it.
            if (properties.Size == 0 || properties.Size > MaximumSourceFileBytes)
            {
                throw new InvalidDataException("Profilna slika mora biti manja od 10 MB.");
            }

            using IRandomAccessStream source = await file.OpenAsync(FileAccessMode.Read);
            BitmapDecoder decoder = await BitmapDecoder.CreateAsync(source);

            // Each side must be between 1 and 16,384 pixels, so a huge or empty image never
            // reaches the crop math or the pixel buffer.
            if (decoder.PixelWidth == 0 || decoder.PixelHeight == 0 ||
                decoder.PixelWidth > 16_384 || decoder.PixelHeight > 16_384)
            {
                throw new InvalidDataException("Dimenzije profilne slike nisu podržane.");
            }

            // Crop se primjenjuje oko centra slike; scale vraća 256x256 output.
            AvatarImageTransform transform = AvatarImageGeometry.CalculateCenterCrop(
                decoder.PixelWidth,
                decoder.PixelHeight,
                decoder.OrientedPixelWidth,
                decoder.OrientedPixelHeight,
                AvatarPixelSize);

            BitmapTransform bitmapTransform = new()
            {
                ScaledWidth = transform.ScaledWidth,
                ScaledHeight = transform.ScaledHeight,
                InterpolationMode = BitmapInterpolationMode.Fant,
                Bounds = new BitmapBounds
                {
                    X = transform.CropX,
                    Y = transform.CropY,
                    Width = transform.CropWidth,
                    Height = transform.CropHeight
                }
            };

            // Cropping, scaling, EXIF rotation and the conversion to sRGB all happen inside this
            // one native call, so the returned buffer is already the final avatar image.
            PixelDataProvider pixels = await decoder.GetPixelDataAsync(
                BitmapPixelFormat.Bgra8,
                BitmapAlphaMode.Premultiplied,
                bitmapTransform,
                ExifOrientationMode.RespectExifOrientation,
                ColorManagementMode.ColorManageToSRgb);

            byte[] bgraPixels = pixels.DetachPixelData();

            using InMemoryRandomAccessStream output = new();
            BitmapEncoder encoder = await BitmapEncoder.CreateAsync(
                BitmapEncoder.PngEncoderId,
                output);

            // The buffer is assumed to hold 256 * 256 * 4 = 262,144 BGRA bytes, matching the
            // scaled size the transform produced.
            encoder.SetPixelData(
                BitmapPixelFormat.Bgra8,
                BitmapAlphaMode.Premultiplied,
                AvatarPixelSize,
                AvatarPixelSize,
                96,
                96,
                bgraPixels);

            await encoder.FlushAsync();

            // Rewinds past the bytes the encoder just wrote so the DataReader below starts at the
            // first PNG byte.
            output.Seek(0);
            // The limit applies to the encoded PNG, which is why it is checked only after
            // FlushAsync.
            if (output.Size > LocalAccountService.MaximumAvatarBytes)
            {
                throw new InvalidDataException("Obrađena profilna slika je prevelika.");
            }

            using DataReader reader = new(output);
            // checked makes a size that does not fit in a uint throw rather than wrap around.
            uint bytesToRead = checked((uint)output.Size);
            await reader.LoadAsync(bytesToRead);

            byte[] avatar = new byte[(int)bytesToRead];
            reader.ReadBytes(avatar);
            return avatar;
        }
        catch (InvalidDataException)
        {
            // Rethrown unchanged so the messages thrown above are not replaced by the generic
            // message below.
            throw;
        }
        catch (Exception ex) when (
            ex is ArgumentException or InvalidOperationException or IOException or
            UnauthorizedAccessException or COMException)
        {
            // WIC/Storage izuzeci ostaju internal; korisnik dobiva tip grešku koju UI
            // može mapirati bez parsiranja native poruka.
            throw new InvalidDataException(
                "PRITABEX nije mogao obraditi odabranu sliku. Odaberite ispravnu PNG, JPG ili BMP datoteku.",
                ex);
        }
    }

    public static async Task<BitmapImage?> CreateBitmapAsync(
        byte[]? avatar,
        int decodePixelSize)
    {
        // Both null and empty input give null, so callers can treat "no avatar" and "empty avatar"
        // the same way.
        if (avatar is null || avatar.Length <= 0)
        {
            return null;
        }

        using InMemoryRandomAccessStream output = new();
        using (DataWriter writer = new(output))
        {
            writer.WriteBytes(avatar);
            await writer.StoreAsync();
            await writer.FlushAsync();
            // Detaching keeps the writer's dispose from also closing output, which is still read
            // by the bitmap below.
            writer.DetachStream();
        }

        output.Seek(0);
        // Setting both decode sizes to the same value decodes a square image at display size
        // instead of at full resolution.
        BitmapImage bitmap = new()
        {
            DecodePixelWidth = decodePixelSize,
            DecodePixelHeight = decodePixelSize
        };

        await bitmap.SetSourceAsync(output);
        return bitmap;
    }
}
