/*
 * Records for importing a vault exchange file: a preview with display rows and per-status counts,
 * the counts after an import, and internal records for parsed categories and candidate items. The
 * preview also holds a hash, categories and candidates visible only inside the assembly.
 */
using Pritabex.Domain;

namespace Pritabex.Application.Transfers;

public sealed record VaultExchangeImportPreview(
	string SourcePath,
	DateTimeOffset ExportedAt,
	IReadOnlyList<VaultExchangePreviewRow> Rows,
	int ReadyCount,
	int DuplicateCount,
	int InvalidCount,
	int MissingCategoryCount
)
{
	/// <summary>
	/// Defaults to empty, so a preview built without these values has empty collections rather than
	/// null.
	/// </summary>
	internal byte[] SourceHash { get; init; } = [];

	internal IReadOnlyList<VaultExchangeCategory> Categories { get; init; } = [];

	internal IReadOnlyList<VaultExchangeCandidate> Candidates { get; init; } = [];
}

public sealed record VaultExchangePreviewRow(
	string Title,
	string ItemTypeName,
	string CategoryPath,
	VaultExchangeImportDisposition Disposition,
	string Message
)
{
	/// <summary>
	/// Any disposition other than Ready or Duplicate falls through to the invalid text, with
	/// Message appended.
	/// </summary>
	public string StatusText => Disposition switch
	{
		VaultExchangeImportDisposition.Ready => "Spremno",
		VaultExchangeImportDisposition.Duplicate => "Duplikat — preskače se",
		_ => $"Neispravno — {Message}"
	};

	/// <summary>
	/// A blank or whitespace-only category path drops that segment, leaving three parts instead of
	/// four.
	/// </summary>
	public string DisplayText =>
		string.IsNullOrWhiteSpace(CategoryPath)
			? $"{Title}  ·  {ItemTypeName}  ·  {StatusText}"
			: $"{Title}  ·  {ItemTypeName}  ·  {CategoryPath}  ·  {StatusText}";
}

public sealed record VaultExchangeImportResult(
	int ImportedCount,
	int SkippedDuplicateCount,
	int SkippedInvalidCount,
	int CreatedCategoryCount
);

internal sealed record VaultExchangeCategory(
	Guid SourceId,
	string Name,
	bool IsBucket,
	Guid? BucketSourceId,
	Guid? ParentSourceId,
	bool IsVisibleInSidebar,
	VaultItemType? DefaultItemType,
	string SystemKey,
	string Color,
	string Icon,
	int SortOrder
);

internal sealed record VaultExchangeCandidate(
	Guid SourceId,
	VaultItem Item,
	VaultExchangeImportDisposition Disposition,
	string Reason
);
