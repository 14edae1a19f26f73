using System.Text.Json;

namespace Pritabex.Application.Updates;

/// <summary>
/// Remembers the one update version the user chose to skip.
/// </summary>
public sealed class UpdatePromptPreferenceStore
{
    private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.Web);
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
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
        var temporaryPath = _path + ".tmp";
        File.WriteAllBytes(temporaryPath, JsonSerializer.SerializeToUtf8Bytes(new UpdatePromptState(version), SerializerOptions));
        File.Move(temporaryPath, _path, overwrite: true);
    }

    private string? LoadSkippedVersion()
    {
        try
        {
            return File.Exists(_path)
                ? JsonSerializer.Deserialize<UpdatePromptState>(File.ReadAllBytes(_path), SerializerOptions)?.SkippedVersion
                : null;
        }
        catch (JsonException)
        {
            // A damaged preference only means the prompt comes back.
            return null;
        }
    }

    private sealed record UpdatePromptState(string? SkippedVersion);
}
