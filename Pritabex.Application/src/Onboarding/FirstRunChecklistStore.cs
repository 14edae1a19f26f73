/*
 * Keeps each account's first-run checklist progress as an indented, camel-case JSON file under an
 * Onboarding subfolder of the given data directory. The file is named from the account id.
 * LoadAsync returns a fresh default state when the file is absent, holds malformed JSON or a JSON
 * null, or carries a FormatVersion other than the current one. SaveAsync writes to a sibling .tmp
 * file and moves it over the target, and any leftover temporary file is deleted afterwards. Both
 * methods go through GetPath, which rejects Guid.Empty.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Pritabex.Application.Onboarding;

/// <summary>
/// Local per-account persistence for first-run checklist progress.
/// </summary>
public sealed class FirstRunChecklistStore
{
    /// <summary>
    /// Shared by LoadAsync and SaveAsync so that reads and writes use the same format, with enum
    /// step statuses written as camel-case names, for example Deferred as "deferred".
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) }
    };

    private readonly string _directory;

    public FirstRunChecklistStore(string dataDirectory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataDirectory);
        // Only the path is computed here; SaveAsync creates the folder on first write, and
        // LoadAsync never creates it.
        _directory = Path.Combine(dataDirectory, "Onboarding");
    }

    /// <summary>
    /// Returns the account's checklist progress, or a clean default when no
    /// progress was ever written or the stored progress is unreadable or of
    /// another format version.
    /// </summary>
    public async Task<FirstRunChecklistState> LoadAsync(
        Guid accountId,
        CancellationToken cancellationToken = default)
    {
        var path = GetPath(accountId);
        // A missing Onboarding folder also ends up here, because File.Exists is false for it.
        if (!File.Exists(path))
        {
            return new FirstRunChecklistState();
        }

        try
        {
            await using var stream = new FileStream(
                path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                bufferSize: 4096,
                FileOptions.SequentialScan | FileOptions.Asynchronous);
            var state = await JsonSerializer.DeserializeAsync<FirstRunChecklistState>(
                stream,
                SerializerOptions,
                cancellationToken);

            // A JSON null and a stored version such as 0 or 2 both give a default state; a file
            // without a formatVersion property keeps the initializer's value of 1 and is accepted.
            return state?.FormatVersion == FirstRunChecklistState.CurrentFormatVersion
                ? state
                : new FirstRunChecklistState();
        }
        catch (JsonException)
        {
            return new FirstRunChecklistState();
        }
    }

    /// <summary>
    /// Replaces the account's checklist progress by writing a temporary file
    /// and moving it over the previous one.
    /// </summary>
    public async Task SaveAsync(
        Guid accountId,
        FirstRunChecklistState state,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(state);
        Directory.CreateDirectory(_directory);

        var path = GetPath(accountId);
        var temporaryPath = path + ".tmp";
        try
        {
            // The inner using block closes the stream before File.Move runs, so the temporary file
            // is no longer held open when it is moved.
            await using (var stream = new FileStream(
                temporaryPath,
                FileMode.Create,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 4096,
                FileOptions.WriteThrough | FileOptions.Asynchronous))
            {
                await JsonSerializer.SerializeAsync(
                    stream,
                    state,
                    SerializerOptions,
                    cancellationToken);
                await stream.FlushAsync(cancellationToken);
            }

            // The target is replaced by a single move of a fully written file, so this method
            // never leaves a half-written JSON document at the real path.
            File.Move(temporaryPath, path, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary file is gone, so this only cleans up when
            // serialization, flushing or the move threw; the original exception still propagates.
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
        }
    }

    private string GetPath(Guid accountId)
    {
        if (accountId == Guid.Empty)
        {
            throw new ArgumentException("Account ID must not be empty.", nameof(accountId));
        }

        // The "N" format gives 32 hex digits without hyphens.
        return Path.Combine(_directory, $"{accountId:N}.json");
    }
}
