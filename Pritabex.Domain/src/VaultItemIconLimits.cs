namespace Pritabex.Domain;

/// <summary>
/// Limits for a vault item's user-supplied icon image.
/// </summary>
public static class VaultItemIconLimits
{
    /// <summary>Maximum encoded image size in bytes (1 MiB).</summary>
    public const int MaximumImageBytes = 1024 * 1024;

    /// <summary>Maximum image width or height in pixels.</summary>
    public const int MaximumDimension = 4096;

    /// <summary>Maximum pixel count (width × height).</summary>
    public const long MaximumPixelCount = (long)MaximumDimension * MaximumDimension;
}
