/*
 * Imports a LastPass unprotected CSV export into the local vault in two calls. PreviewAsync checks
 * the file, fingerprints the items already in the vault, and parses each row into a login, secure
 * note or custom item marked Ready, Duplicate or Invalid. ImportAsync takes that preview,
 * re-fingerprints the current vault, builds each row's folder path under the bucket for its item
 * type, and saves the item. A fingerprint is a SHA-256 hash of a normalized JSON view of an item,
 * and it is the only duplicate test in both steps. The folder helpers are internal static and take
 * a category list and lookup that the caller must keep in step.
 */
using System.Buffers;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CsvHelper;
using CsvHelper.Configuration;
using Pritabex.Application.Accounts;
using Pritabex.Application.Vaults;
using Pritabex.Domain;

namespace Pritabex.Application.Imports;

/// <summary>
/// Uvozi isključivo LastPass-ov nezaštićeni CSV izvoz. Datoteka se prvo pregleda,
/// a zatim se ispravni redovi koji još ne postoje upisuju u lokalni sef.
/// </summary>
public sealed class LastPassImportService
{
    /// <summary>
    /// 64 MiB, checked both before opening the file and again on the opened stream.
    /// </summary>
    public const long MaximumFileSizeBytes = 64L * 1024 * 1024;
    /// <summary>
    /// Checked before each row is added, so at most 50,000 candidates are kept and the 50,001st
    /// data row aborts the whole parse.
    /// </summary>
    public const int MaximumRecordCount = 50_000;
    /// <summary>
    /// Used both as CsvHelper's MaxFieldSize and as the character limit for the name and extra
    /// columns in ValidateFieldLengths.
    /// </summary>
    private const int MaximumFieldSize = 1_048_576;
    /// <summary>
    /// The totp column is not in this list, so a file without it is accepted and GetField returns
    /// an empty TOTP for every row.
    /// </summary>
    private static readonly string[] RequiredHeaders = ["url", "username", "password", "extra", "name", "grouping", "fav"];
    /// <summary>
    /// Web defaults give camelCase property names, so the JSON behind a fingerprint is stable as
    /// long as the anonymous payload shapes in CreateFingerprint stay the same.
    /// </summary>
    private static readonly JsonSerializerOptions FingerprintJsonOptions = new(JsonSerializerDefaults.Web);

    private readonly VaultItemService _itemService;
    private readonly VaultCategoryService _categoryService;

    public LastPassImportService(VaultItemService itemService, VaultCategoryService categoryService)
    {
        _itemService = itemService;
        _categoryService = categoryService;
    }

    public async Task<LastPassImportPreview> PreviewAsync(
        string sourcePath,
        LocalAccountSession session,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(session);
        var normalizedPath = ValidateSourcePath(sourcePath);
        // The existing items are hashed into the same set that ParseAsync adds to, so a row is
        // marked Duplicate whether it matches a vault item or an earlier row of the same CSV.
        var existingItems = await _itemService.LoadAsync(session, cancellationToken).ConfigureAwait(false);
        var fingerprints = existingItems
            .Select(CreateFingerprint)
            .ToHashSet(StringComparer.Ordinal);
        var candidates = await ParseAsync(normalizedPath, fingerprints, cancellationToken).ConfigureAwait(false);
        // Invalid rows have no item, so their title falls back to "Red" plus the row number, and
        // their type name comes from the null branch of GetItemTypeName.
        var rows = candidates
            .Select(candidate => new LastPassImportPreviewRow(
                candidate.RowNumber,
                candidate.Item?.Title ?? $"Red {candidate.RowNumber}",
                GetItemTypeName(candidate.Item),
                string.Join(" / ", candidate.CategorySegments),
                candidate.Disposition,
                candidate.Message))
            .ToList();

        return new LastPassImportPreview(
            normalizedPath,
            rows,
            candidates.Count(candidate => candidate.Disposition == LastPassImportDisposition.Ready),
            candidates.Count(candidate => candidate.Disposition == LastPassImportDisposition.Duplicate),
            candidates.Count(candidate => candidate.Disposition == LastPassImportDisposition.Invalid),
            // Only Ready rows create folders.
            CountCategoryNodes(candidates
                .Where(candidate => candidate.Disposition == LastPassImportDisposition.Ready)
                .Select(candidate => candidate.CategorySegments)),
            [
                "LastPass CSV ne sadrži priloge.",
                "LastPass trenutno ne izvozi TOTP kodove ni prilagođena polja u generički CSV.",
                "CSV je nezaštićen plaintext i nakon provjere uvoza treba ga sigurno ukloniti."
            ])
        {
            // Candidates holds the parsed items with their passwords and fingerprints and is what
            // ImportAsync iterates. Rows is only the display view of the same list, in the same
            // order.
            Candidates = candidates
        };
    }

    public async Task<LastPassImportResult> ImportAsync(
        LastPassImportPreview preview,
        LocalAccountSession session,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(preview);
        ArgumentNullException.ThrowIfNull(session);
        // PreviewAsync creates one row per candidate, so a mismatch means the preview was not
        // built there intact, and nothing is written.
        if (preview.Candidates.Count != preview.Rows.Count)
        {
            throw new InvalidOperationException("Pregled LastPass uvoza nije potpun.");
        }

        // Capacity is checked once for the Ready count from the preview. Rows found to be
        // duplicates later in the loop only lower the real number saved.
        await _itemService.EnsureCanCreateAsync(session, preview.ReadyCount, cancellationToken).ConfigureAwait(false);
        var categories = (await _categoryService.LoadAsync(session, cancellationToken).ConfigureAwait(false)).ToList();
        var categoryLookup = CreateCategoryLookup(categories);
        // The vault is reloaded rather than reusing the preview's set, so items added or removed
        // since the preview change which rows are saved.
        var existingItems = await _itemService.LoadAsync(session, cancellationToken).ConfigureAwait(false);
        var fingerprints = existingItems.Select(CreateFingerprint).ToHashSet(StringComparer.Ordinal);
        var importedCount = 0;
        var skippedDuplicates = 0;
        var createdCategories = 0;

        foreach (var candidate in preview.Candidates)
        {
            // Cancellation is checked between items, and the loop does not undo saves already
            // made.
            cancellationToken.ThrowIfCancellationRequested();
            if (candidate.Disposition == LastPassImportDisposition.Invalid || candidate.Item is null)
            {
                continue;
            }
            // Duplicate rows are not skipped by their preview disposition but tested again here.
            // An earlier Ready row with the same fingerprint, or a matching vault item, makes the
            // add fail. A row marked Duplicate whose match is gone is saved.
            if (!fingerprints.Add(candidate.Fingerprint))
            {
                skippedDuplicates++;
                continue;
            }

            var bucketId = DefaultVaultBuckets.ForType(candidate.Item.Type);
            // The category list and lookup are shared across iterations, so a folder created for
            // one row is found, not recreated, for later rows with the same path in the same
            // bucket.
            var (parentId, created) = await EnsureCategoryPathAsync(
                _categoryService, session, categories, categoryLookup, bucketId, candidate.CategorySegments, "#A65AF2", cancellationToken)
                .ConfigureAwait(false);
            createdCategories += created;

            // The item is saved as a copy with the bucket and deepest folder id set. A row with no
            // grouping gets a null CategoryId.
            await _itemService.SaveAsync(
                session,
                candidate.Item with { BucketId = bucketId, CategoryId = parentId },
                cancellationToken).ConfigureAwait(false);
            importedCount++;
        }

        // The invalid count comes from the preview because invalid rows are skipped above without
        // being counted.
        return new LastPassImportResult(importedCount, skippedDuplicates, preview.InvalidCount, createdCategories);
    }

    private static async Task<IReadOnlyList<LastPassImportCandidate>> ParseAsync(
        string path,
        HashSet<string> fingerprints,
        CancellationToken cancellationToken)
    {
        var candidates = new List<LastPassImportCandidate>();
        var configuration = new CsvConfiguration(CultureInfo.InvariantCulture)
        {
            Delimiter = ",",
            HasHeaderRecord = true,
            IgnoreBlankLines = true,
            MaxFieldSize = MaximumFieldSize,
            BadDataFound = args => throw new InvalidDataException(
                $"LastPass CSV sadrži neispravan zapis blizu reda {args.Context.Parser?.Row ?? 0}.")
        };

        try
        {
            // The length is checked again on the opened stream because the file can change after
            // ValidateSourcePath.
            await using var stream = new FileStream(
                path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                64 * 1024,
                FileOptions.Asynchronous | FileOptions.SequentialScan);
            if (stream.Length <= 0 || stream.Length > MaximumFileSizeBytes)
            {
                throw new InvalidDataException("LastPass CSV je prazan ili veći od podržanih 64 MiB.");
            }

            // The decoder throws on invalid bytes rather than substituting characters, and the
            // catch below turns that into an InvalidDataException. A byte order mark can still
            // switch the reader to the encoding it names.
            using var reader = new StreamReader(
                stream,
                new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true),
                detectEncodingFromByteOrderMarks: true,
                bufferSize: 64 * 1024,
                leaveOpen: false);
            using var csv = new CsvReader(reader, configuration);

            // The first ReadAsync only positions the reader on the header line. ReadHeader then
            // takes that line, and the loop below reads data rows.
            if (!await csv.ReadAsync().ConfigureAwait(false))
            {
                throw new InvalidDataException("LastPass CSV je prazan.");
            }
            csv.ReadHeader();
            var headerLookup = BuildHeaderLookup(csv.HeaderRecord);
            foreach (var required in RequiredHeaders)
            {
                if (!headerLookup.ContainsKey(required))
                {
                    throw new InvalidDataException("LastPass CSV nema obaveznu kolonu „" + required + "“.");
                }
            }

            while (await csv.ReadAsync().ConfigureAwait(false))
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (candidates.Count >= MaximumRecordCount)
                {
                    throw new InvalidDataException($"LastPass CSV sadrži više od podržanih {MaximumRecordCount:N0} stavki.");
                }

                // This is the parser's row number, so for quoted fields that span lines it can be
                // larger than the count of records read.
                var rowNumber = csv.Context.Parser?.Row ?? 0;
                var raw = new RawLastPassRecord(
                    GetField(csv, headerLookup, "url"),
                    GetField(csv, headerLookup, "username"),
                    GetField(csv, headerLookup, "password"),
                    GetField(csv, headerLookup, "extra"),
                    GetField(csv, headerLookup, "name"),
                    GetField(csv, headerLookup, "grouping"),
                    GetField(csv, headerLookup, "fav"),
                    GetField(csv, headerLookup, "totp"));
                // ConvertRecord adds each Ready row's fingerprint to the shared set, which is how
                // a later identical row in the same file becomes Duplicate.
                candidates.Add(ConvertRecord(rowNumber, raw, fingerprints));
            }
        }
        catch (DecoderFallbackException exception)
        {
            throw new InvalidDataException("LastPass CSV nije ispravno UTF-8 kodiran.", exception);
        }
        catch (CsvHelperException exception)
        {
            throw new InvalidDataException(
                $"LastPass CSV nije moguće pročitati blizu reda {exception.Context?.Parser?.Row ?? 0}.",
                exception);
        }

        // A file with a valid header but no data rows is rejected here rather than producing an
        // empty preview.
        if (candidates.Count == 0)
        {
            throw new InvalidDataException("LastPass CSV ne sadrži nijednu stavku.");
        }
        return candidates;
    }

    private static LastPassImportCandidate ConvertRecord(
        int rowNumber,
        RawLastPassRecord raw,
        HashSet<string> fingerprints)
    {
        // The folder path is parsed before the try, so even an Invalid candidate keeps its
        // grouping segments for display.
        var categories = ParseCategorySegments(raw.Grouping);
        try
        {
            var item = CreateItem(rowNumber, raw);
            var fingerprint = CreateFingerprint(item);
            // HashSet.Add both tests for and records the fingerprint, so the first of several
            // identical rows is Ready and the rest are Duplicate.
            var disposition = fingerprints.Add(fingerprint)
                ? LastPassImportDisposition.Ready
                : LastPassImportDisposition.Duplicate;
            return new LastPassImportCandidate(
                rowNumber,
                item,
                categories,
                disposition,
                disposition == LastPassImportDisposition.Duplicate ? "Identična stavka već postoji u sefu ili CSV-u." : null,
                fingerprint);
        }
        catch (ArgumentException exception)
        {
            // Any ArgumentException from building the item, including the length and empty-content
            // checks, turns the row into an Invalid candidate with that message instead of
            // stopping the parse.
            return new LastPassImportCandidate(
                rowNumber,
                null,
                categories,
                LastPassImportDisposition.Invalid,
                exception.Message,
                string.Empty);
        }
    }

    private static VaultItem CreateItem(int rowNumber, RawLastPassRecord raw)
    {
        ValidateFieldLengths(raw);
        var title = NormalizeTitle(raw.Name, raw.Url, rowNumber);
        var isFavorite = ParseFavorite(raw.Favorite);

        var isSecureNoteMarker = string.Equals(raw.Url.Trim(), "http://sn", StringComparison.OrdinalIgnoreCase)
            || string.Equals(raw.Url.Trim(), "https://sn", StringComparison.OrdinalIgnoreCase);
        if (isSecureNoteMarker || (string.IsNullOrWhiteSpace(raw.Username) && raw.Password.Length == 0 && !string.IsNullOrWhiteSpace(raw.Extra)))
        {
            var content = BuildSecureNoteContent(raw);
            if (string.IsNullOrWhiteSpace(content))
            {
                throw new ArgumentException("Sigurna bilješka nema sadržaj.");
            }
            return new SecureNoteItem { Title = title, Content = content, IsFavorite = isFavorite };
        }

        if (!string.IsNullOrWhiteSpace(raw.Username) && raw.Password.Length > 0)
        {
            Uri[] websites = TryCreateHttpUri(raw.Url, out var uri) ? new[] { uri! } : Array.Empty<Uri>();
            var notes = raw.Extra;
            if (!string.IsNullOrWhiteSpace(raw.Url) && websites.Length == 0)
            {
                notes = AppendLine(notes, "LastPass URL: " + raw.Url);
            }
            return new LoginItem
            {
                Title = title,
                Username = raw.Username,
                Password = raw.Password,
                Websites = websites,
                TotpSecret = string.IsNullOrWhiteSpace(raw.Totp) ? null : raw.Totp,
                Notes = string.IsNullOrWhiteSpace(notes) ? null : notes,
                IsFavorite = isFavorite
            };
        }

        // Each non-empty value becomes its own field, in this order, and field order is part of
        // the custom fingerprint.
        var fields = new List<CustomItemField>();
        AddField(fields, "URL iz LastPassa", CustomFieldType.Password, raw.Url);
        AddField(fields, "Korisničko ime", CustomFieldType.Text, raw.Username);
        AddField(fields, "Lozinka", CustomFieldType.Password, raw.Password);
        AddField(fields, "TOTP", CustomFieldType.Password, raw.Totp);
        AddField(fields, "Bilješke", CustomFieldType.MultilineText, raw.Extra);
        if (fields.Count == 0)
        {
            throw new ArgumentException("Red ne sadrži podatke koji se mogu uvesti.");
        }
        return new CustomVaultItem { Title = title, Fields = fields, IsFavorite = isFavorite };
    }

    /// <summary>
    /// Lengths are in characters. Any field over its limit makes the whole row Invalid through the
    /// ArgumentException.
    /// </summary>
    private static void ValidateFieldLengths(RawLastPassRecord raw)
    {
        if (raw.Name.Length > MaximumFieldSize
            || raw.Url.Length > 16_384
            || raw.Username.Length > 100_000
            || raw.Password.Length > 100_000
            || raw.Totp.Length > 100_000
            || raw.Extra.Length > MaximumFieldSize
            || raw.Grouping.Length > 4_096
            || raw.Favorite.Length > 32)
        {
            throw new ArgumentException("Jedno ili više polja prelazi sigurnosno ograničenje veličine.");
        }
    }

    private static string BuildSecureNoteContent(RawLastPassRecord raw)
    {
        var content = raw.Extra;
        if (!string.IsNullOrWhiteSpace(raw.Username))
        {
            content = AppendLine(content, "Korisničko ime: " + raw.Username);
        }
        if (raw.Password.Length > 0)
        {
            content = AppendLine(content, "Lozinka: " + raw.Password);
        }
        if (!string.IsNullOrWhiteSpace(raw.Totp))
        {
            content = AppendLine(content, "TOTP: " + raw.Totp);
        }
        // Trimming means a note built only from whitespace counts as empty and is rejected by
        // CreateItem.
        return content.Trim();
    }

    private static string AppendLine(string existing, string value)
        => string.IsNullOrWhiteSpace(existing) ? value : existing.TrimEnd() + "\n" + value;

    private static void AddField(ICollection<CustomItemField> fields, string label, CustomFieldType type, string value)
    {
        // The check is on length, not whitespace, so a value of spaces still becomes a field.
        if (value.Length > 0)
        {
            fields.Add(new CustomItemField { Label = label, FieldType = type, Value = value });
        }
    }

    private static bool TryCreateHttpUri(string value, out Uri? uri)
    {
        if (Uri.TryCreate(value.Trim(), UriKind.Absolute, out var parsed)
            && (string.Equals(parsed.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)
                || string.Equals(parsed.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)))
        {
            uri = parsed;
            return true;
        }
        uri = null;
        return false;
    }

    private static string NormalizeTitle(string name, string url, int rowNumber)
    {
        var title = name.Trim();
        if (title.Length == 0 && TryCreateHttpUri(url, out var uri))
        {
            title = uri!.Host;
        }
        if (title.Length == 0)
        {
            title = $"LastPass stavka {rowNumber}";
        }
        // Titles over 160 characters keep 159 characters plus an ellipsis, so the result is
        // exactly 160.
        return title.Length <= 160 ? title : title[..159] + "…";
    }

    private static bool ParseFavorite(string value)
    {
        var trimmed = value.Trim();
        // "1" and any casing of "true" give true. "0", "yes", blank and any other value give
        // false.
        return trimmed == "1" || (bool.TryParse(trimmed, out var parsed) && parsed);
    }

    /// <summary>
    /// Both slash kinds separate folders. Example: "Work\\ Mail / /Old" gives ["Work", "Mail",
    /// "Old"]. Segments over 80 characters are cut to 79 plus an ellipsis, and only the first 12
    /// levels are kept.
    /// </summary>
    private static IReadOnlyList<string> ParseCategorySegments(string grouping)
        => grouping
            .Split(['/', '\\'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(segment => segment.Length <= 80 ? segment : segment[..79] + "…")
            .Where(segment => segment.Length > 0)
            .Take(12)
            .ToList();

    private static string CreateFingerprint(VaultItem item)
    {
        // Titles and custom field labels are trimmed and upper-cased so they match regardless of
        // case. Usernames, passwords, notes and values must match exactly. Websites are sorted, so
        // their order does not matter.
        object payload = item switch
        {
            LoginItem login => new
            {
                type = "login",
                title = login.Title.Trim().ToUpperInvariant(),
                login.Username,
                login.Password,
                websites = login.Websites.Select(uri => uri.AbsoluteUri).Order().ToArray(),
                login.TotpSecret,
                login.Notes
            },
            SecureNoteItem note => new { type = "note", title = note.Title.Trim().ToUpperInvariant(), note.Content },
            CustomVaultItem custom => new
            {
                type = "custom",
                title = custom.Title.Trim().ToUpperInvariant(),
                fields = custom.Fields.Select(field => new { label = field.Label.Trim().ToUpperInvariant(), field.FieldType, field.Value }).ToArray()
            },
            _ => new { type = item.Type.ToString(), id = item.Id }
        };
        var bytes = JsonSerializer.SerializeToUtf8Bytes(payload, FingerprintJsonOptions);
        try
        {
            return Convert.ToHexString(SHA256.HashData(bytes));
        }
        finally
        {
            // The serialized bytes contain the password and notes in plain form, so they are
            // zeroed once the hash is computed, including when hashing throws.
            CryptographicOperations.ZeroMemory(bytes);
        }
    }

    private static Dictionary<string, int> BuildHeaderLookup(string[]? headers)
    {
        if (headers is null || headers.Length == 0)
        {
            throw new InvalidDataException("LastPass CSV nema zaglavlje.");
        }
        var lookup = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (var index = 0; index < headers.Length; index++)
        {
            // Names are trimmed and a leading U+FEFF is removed, so a byte order mark left on the
            // first header does not hide the url column.
            var name = headers[index].Trim().TrimStart('\uFEFF');
            // Names are compared case-insensitively, so "URL" and "url" in one header count as a
            // repeat and reject the file.
            if (name.Length == 0 || !lookup.TryAdd(name, index))
            {
                throw new InvalidDataException("LastPass CSV sadrži prazne ili ponovljene nazive kolona.");
            }
        }
        return lookup;
    }

    private static string GetField(CsvReader csv, IReadOnlyDictionary<string, int> headers, string name)
    {
        if (!headers.TryGetValue(name, out var fieldIndex))
        {
            return string.Empty;
        }
        // A column missing from the header, such as totp, reads as an empty string, as does a null
        // field.
        return csv.GetField(fieldIndex) ?? string.Empty;
    }

    /// <summary>
    /// Bucket entries are excluded so only folders are matched. ToDictionary throws if two folders
    /// share a bucket, a parent and a trimmed name in any casing.
    /// </summary>
    internal static Dictionary<string, VaultCategory> CreateCategoryLookup(IEnumerable<VaultCategory> categories)
        => categories
            .Where(category => !category.IsBucket)
            .ToDictionary(
                category => CreateCategoryKey(category.BucketId, category.ParentId, category.Name),
                category => category,
                StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Finds or creates each folder of the path under the bucket, adding new ones to categories and
    /// categoryLookup. The id returned is the deepest folder's; an empty path gives null.
    /// </summary>
    internal static async Task<(Guid? CategoryId, int CreatedCount)> EnsureCategoryPathAsync(
        VaultCategoryService categoryService,
        LocalAccountSession session,
        List<VaultCategory> categories,
        Dictionary<string, VaultCategory> categoryLookup,
        Guid? bucketId,
        IReadOnlyList<string> segments,
        string color,
        CancellationToken cancellationToken)
    {
        Guid? parentId = null;
        var createdCount = 0;
        foreach (var segment in segments)
        {
            // parentId starts as null, so the first segment is looked up at the root of the
            // bucket, and each later segment is looked up under the folder found or made before
            // it.
            var key = CreateCategoryKey(bucketId, parentId, segment);
            if (!categoryLookup.TryGetValue(key, out var category))
            {
                category = await categoryService.SaveAsync(
                    session,
                    new VaultCategory
                    {
                        Name = segment,
                        BucketId = bucketId,
                        ParentId = parentId,
                        Color = color,
                        Icon = "Import",
                        SortOrder = categories.Count
                    },
                    cancellationToken).ConfigureAwait(false);
                // Both collections are updated so that later segments and later rows see this
                // folder. Example: with "A" existing, the path ["A", "B"] creates only "B", counts
                // 1, and returns B's id.
                categories.Add(category);
                categoryLookup.Add(key, category);
                createdCount++;
            }
            parentId = category.Id;
        }
        return (parentId, createdCount);
    }

    private static string CreateCategoryKey(Guid? bucketId, Guid? parentId, string name)
        => $"{bucketId?.ToString("N") ?? "legacy"}\u001F{parentId?.ToString("N") ?? "root"}\u001F{name.Trim()}";

    /// <summary>
    /// This counts distinct path prefixes, for example "A/B" and "A/C" give 3. It ignores buckets
    /// and existing folders, so the number of folders actually created can differ.
    /// </summary>
    internal static int CountCategoryNodes(IEnumerable<IReadOnlyList<string>> categoryPaths)
    {
        var nodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var segments in categoryPaths)
        {
            var path = string.Empty;
            foreach (var segment in segments)
            {
                // Prefixes are compared case-insensitively, so "Work/Mail" and "work/Mail" count
                // as 2 nodes, not 4.
                path = path.Length == 0 ? segment : path + "\u001F" + segment;
                nodes.Add(path);
            }
        }
        return nodes.Count;
    }

    private static string GetItemTypeName(VaultItem? item)
        => item switch
        {
            LoginItem => "Lozinka",
            SecureNoteItem => "Sigurna bilješka",
            CustomVaultItem => "Prilagođena stavka",
            _ => "Nepoznato"
        };

    /// <summary>
    /// It requires an existing file with a .csv extension in any casing and a size from 1 byte to
    /// 64 MiB, and returns the absolute path that the preview keeps.
    /// </summary>
    private static string ValidateSourcePath(string sourcePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourcePath);
        var fullPath = Path.GetFullPath(sourcePath);
        var file = new FileInfo(fullPath);
        if (!file.Exists)
        {
            throw new FileNotFoundException("Odabrani LastPass CSV ne postoji.", fullPath);
        }
        if (!string.Equals(file.Extension, ".csv", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Odaberite LastPass CSV datoteku.");
        }
        if (file.Length <= 0 || file.Length > MaximumFileSizeBytes)
        {
            throw new InvalidDataException("LastPass CSV je prazan ili veći od podržanih 64 MiB.");
        }
        return fullPath;
    }

    /// <summary>
    /// Holds the raw strings of one CSV row by column. Favorite comes from "fav", Extra from
    /// "extra", and Totp is empty when the column is absent.
    /// </summary>
    private sealed record RawLastPassRecord(
        string Url,
        string Username,
        string Password,
        string Extra,
        string Name,
        string Grouping,
        string Favorite,
        string Totp);
}
