using Pritabex.Security;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Graphics.Imaging;
using ZXing;
using ZXing.Common;
using FormatException = System.FormatException;

namespace Pritabex.App.Services;

public static class TotpQrImportService
{
    /// <summary>
    /// 10 × 1024 × 1024 = 10,485,760 bytes.
    /// </summary>
    private const int MaximumFileBytes = 10 * 1024 * 1024;
    private const int MaximumImageDimension = 4096;

    public static async Task<string> ReadSecretAsync(Windows.Storage.StorageFile file, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(file);
        var properties = await file.GetBasicPropertiesAsync().AsTask(cancellationToken);
        // Empty files are rejected by the same check.
        if (properties.Size is > MaximumFileBytes or 0)
            throw new FormatException("QR slika mora biti manja od 10 MiB.");

        await using var input = await file.OpenStreamForReadAsync();
        using var stream = input.AsRandomAccessStream();
        var decoder = await BitmapDecoder.CreateAsync(stream).AsTask(cancellationToken);
        // Dimensions come from the decoder before pixel data is requested, which caps the buffer
        // at 4096 × 4096 × 4 = 67,108,864 bytes.
        if (decoder.PixelWidth > MaximumImageDimension || decoder.PixelHeight > MaximumImageDimension)
            throw new FormatException("QR slika smije imati najviše 4096 × 4096 piksela.");
        var pixels = await decoder.GetPixelDataAsync(
            BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied, new BitmapTransform(),
            ExifOrientationMode.IgnoreExifOrientation, ColorManagementMode.DoNotColorManage).AsTask(cancellationToken);
        var source = new RGBLuminanceSource(pixels.DetachPixelData(), (int)decoder.PixelWidth, (int)decoder.PixelHeight,
            RGBLuminanceSource.BitmapFormat.BGRA32);
        var reader = new BarcodeReaderGeneric
        {
            AutoRotate = true,
            Options = new DecodingOptions { PossibleFormats = [BarcodeFormat.QR_CODE], TryHarder = true }
        };
        var result = reader.Decode(source);
        if (result is null || string.IsNullOrWhiteSpace(result.Text))
            throw new FormatException("Na odabranoj slici nije pronađen čitljiv QR kod.");
        // The prefix is compared case-insensitively after trimming leading whitespace, but the
        // untrimmed text goes to the parser.
        if (!result.Text.TrimStart().StartsWith("otpauth://", StringComparison.OrdinalIgnoreCase))
            throw new FormatException("QR kod ne sadrži otpauth TOTP postavku.");
        return TotpProvisioningParser.ParseSecret(result.Text);
    }
}
