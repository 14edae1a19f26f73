using System.Text.Json;

namespace Pritabex.Application.Diagnostics;

/// <summary>
/// A crash kept on this device until the user sends or discards it. It holds no exception message.
/// </summary>
public sealed record PendingCrashReport(
    string Id,
    DateTimeOffset OccurredAt,
    string Source,
    string ExceptionType,
    int HResult,
    string StackTrace);

/// <summary>
/// Keeps at most one pending crash report in a JSON file; a new record replaces the old one.
/// </summary>
public sealed class CrashReportStore
{
    private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.Web);
    private readonly string _path;

    public CrashReportStore(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        _path = path;
    }

    public void Record(string source, Exception? exception)
    {
        var report = new PendingCrashReport(
            Guid.NewGuid().ToString("N"),
            DateTimeOffset.UtcNow,
            source,
            exception?.GetType().FullName ?? "unknown",
            exception?.HResult ?? 0,
            PrivacySafeExceptionFormatter.Format(exception));
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
        var temporaryPath = _path + ".tmp";
        File.WriteAllBytes(temporaryPath, JsonSerializer.SerializeToUtf8Bytes(report, SerializerOptions));
        File.Move(temporaryPath, _path, overwrite: true);
    }

    public PendingCrashReport? Load()
    {
        try
        {
            return File.Exists(_path)
                ? JsonSerializer.Deserialize<PendingCrashReport>(File.ReadAllBytes(_path), SerializerOptions)
                : null;
        }
        catch (JsonException)
        {
            // An unreadable report is worth less than a working start-up.
            return null;
        }
    }

    /// <summary>
    /// Deletes the report only if it is still the one with this id, so a newer crash is kept.
    /// </summary>
    public void Delete(string id)
    {
        if (Load()?.Id == id)
        {
            File.Delete(_path);
        }
    }
}
