/*
 * Holds the fields describing one available application update, plus an exception type that
 * carries an update failure message with an optional inner cause.
 */
namespace Pritabex.Application.Updates;

public sealed record ApplicationUpdateInfo(
    string Version,
    int Build,
    bool IsRequired,
    DateTimeOffset? PublishedAt,
    long FileSize,
    string Sha256,
    string Signature,
    Uri DownloadUri,
    string ReleaseNotes,
    Uri? ReleaseNotesUri);

public sealed class ApplicationUpdateException : Exception
{
    public ApplicationUpdateException(string message) : base(message)
    {
    }

    public ApplicationUpdateException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
