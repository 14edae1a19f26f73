using Pritabex.Application.IO;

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
        AtomicJsonFile.Write(_path, report);
    }

    public PendingCrashReport? Load() => AtomicJsonFile.Read<PendingCrashReport>(_path);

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
