namespace Pritabex.Application.Imports;

public sealed record LastPassImportPreviewRow(
    int RowNumber,
    string Title,
    string ItemTypeName,
    string CategoryPath,
    LastPassImportDisposition Disposition,
    string Message)
{
    public string StatusText => Disposition switch
    {
        LastPassImportDisposition.Ready => "Spremno",
        LastPassImportDisposition.Duplicate => "Duplikat — preskače se",
        _ => $"Neispravno — {Message}"
    };

    public string DisplayText =>
        string.IsNullOrWhiteSpace(CategoryPath)
            ? $"{Title}  ·  {ItemTypeName}  ·  {StatusText}"
            : $"{Title}  ·  {ItemTypeName}  ·  {CategoryPath}  ·  {StatusText}";
}

public sealed record LastPassImportPreview(
    string SourcePath,
    IReadOnlyList<LastPassImportPreviewRow> Rows,
    int ReadyCount,
    int DuplicateCount,
    int InvalidCount,
    int CategoryCount,
    IReadOnlyList<string> Notices)
{
    /// <summary>
    /// Internal, so code outside this assembly never supplies candidates.
    /// </summary>
    internal IReadOnlyList<LastPassImportCandidate> Candidates { get; init; } = [];
}

public sealed record LastPassImportResult(
    int ImportedCount,
    int SkippedDuplicateCount,
    int SkippedInvalidCount,
    int CreatedCategoryCount);
