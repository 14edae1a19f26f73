using Pritabex.Application.IO;

namespace Pritabex.Application.Updates;

/// <summary>
/// Remembers the one update version the user chose to skip.
/// </summary>
public sealed class UpdatePromptPreferenceStore
{
    private readonly string _path;

    public UpdatePromptPreferenceStore(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        _path = path;
    }

    /// <summary>
    /// A skipped version is offered again only when the user asks or the update is required.
    /// </summary>
    public bool ShouldOffer(ApplicationUpdateInfo update, bool userInitiated)
    {
        ArgumentNullException.ThrowIfNull(update);
        return userInitiated || update.IsRequired || !string.Equals(LoadSkippedVersion(), update.Version, StringComparison.Ordinal);
    }

    public void SkipVersion(string version)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(version);
        AtomicJsonFile.Write(_path, new UpdatePromptState(version));
    }

    private string? LoadSkippedVersion() => AtomicJsonFile.Read<UpdatePromptState>(_path)?.SkippedVersion;

    private sealed record UpdatePromptState(string? SkippedVersion);
}
