namespace Pritabex.Domain;

/// <summary>
/// Limits for encrypted vault attachments. A single aggregate item may
/// store at most <see cref="MaximumCount"/> files, no file may exceed
/// <see cref="MaximumFileBytes"/>, and the aggregate attachment payload
/// must not exceed <see cref="MaximumTotalBytes"/>.
/// </summary>
public static class VaultAttachmentLimits
{
    /// <summary>Maximum attachments per aggregate vault item.</summary>
    public const int MaximumCount = 10;

    /// <summary>Maximum bytes per individual attachment (8 MiB).</summary>
    public const int MaximumFileBytes = 8 * 1024 * 1024;

    /// <summary>Maximum aggregate bytes across all attachments of one item (20 MiB).</summary>
    public const int MaximumTotalBytes = 20 * 1024 * 1024;

    /// <summary>Maximum length of a stored attachment file name.</summary>
    public const int MaximumFileNameLength = 180;

    /// <summary>Maximum length of a stored attachment media type.</summary>
    public const int MaximumMediaTypeLength = 120;
}
