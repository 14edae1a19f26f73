/*
 * Immutable records for a WinSCP import: preview rows with display text, a preview holding
 * per-disposition, password and category counts, and a result summarising an import.
 */
namespace Pritabex.Application.Imports;
public sealed record WinScpImportPreviewRow(
    int SectionNumber,
    string Title,
    string Host,
    string Protocol,
    string CategoryPath,
    WinScpImportDisposition Disposition,
    string Message)
{
    /// <summary>
    /// Ready, Update and Duplicate get fixed labels; every other disposition falls to the default
    /// arm, which appends Message.
    /// </summary>
    public string StatusText => Disposition switch
    {
        WinScpImportDisposition.Ready => "Spremno",
        WinScpImportDisposition.Update => "Dopuna postojeće stavke",
        WinScpImportDisposition.Duplicate => "Duplikat — preskače se",
        _ => $"Neispravno — {Message}"
    };

    /// <summary>
    /// The category segment is left out when CategoryPath is null, empty or whitespace, giving four
    /// segments instead of five.
    /// </summary>
    public string DisplayText =>
        string.IsNullOrWhiteSpace(CategoryPath)
            ? $"{Title}  ·  {Protocol}  ·  {Host}  ·  {StatusText}"
            : $"{Title}  ·  {Protocol}  ·  {Host}  ·  {CategoryPath}  ·  {StatusText}";
}
public sealed record WinScpImportPreview(
    string SourcePath,
    IReadOnlyList<WinScpImportPreviewRow> Rows,
    int ReadyCount,
    int UpdateCount,
    int DuplicateCount,
    int InvalidCount,
    int PasswordCount,
    int DecodedPasswordCount,
    int ProtectedPasswordCount,
    int CategoryCount)
{
    /// <summary>
    /// Defaults to an empty list, so a preview built without candidates never holds null here.
    /// </summary>
    internal IReadOnlyList<WinScpImportCandidate> Candidates { get; init; } = [];
}
public sealed record WinScpImportResult(
    int ImportedCount,
    int UpdatedCount,
    int SkippedDuplicateCount,
    int SkippedInvalidCount,
    int SavedPasswordCount,
    int DecodedPasswordCount,
    int ProtectedPasswordCount,
    int CreatedCategoryCount,
    int CategorizedItemCount);
