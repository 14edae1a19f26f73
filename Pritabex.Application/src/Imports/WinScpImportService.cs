using System.IO;
using System.Text;
using Pritabex.Application.Accounts;
using Pritabex.Application.IO;
using Pritabex.Application.Vaults;
using Pritabex.Domain;

namespace Pritabex.Application.Imports;

/// <summary>
/// Imports the saved sessions of a WinSCP.ini as server items. A stored password is decoded in
/// memory; one protected by a WinSCP master password can't be, and its session comes in without it.
/// </summary>
public sealed class WinScpImportService
{
    public const long MaximumFileSizeBytes = 16L * 1024 * 1024;
    public const int MaximumSessionCount = 10_000;
    private const string SessionSectionPrefix = "Sessions\\";
    // WinSCP keeps the values every new session starts from under this name; it is no site.
    private const string DefaultSettingsSession = "Default Settings";

    private readonly VaultItemService _itemService;
    private readonly VaultCategoryService _categoryService;

    public WinScpImportService(VaultItemService itemService, VaultCategoryService categoryService)
    {
        _itemService = itemService;
        _categoryService = categoryService;
    }

    public async Task<WinScpImportPreview> PreviewAsync(
        string sourcePath,
        LocalAccountSession session,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentException.ThrowIfNullOrWhiteSpace(sourcePath);
        var file = BoundedFileReader.CheckSize(
            sourcePath, MaximumFileSizeBytes, "Odabrana WinSCP INI datoteka ne postoji.", "WinSCP INI je prazan ili veći od podržanih 16 MiB.");

        var sections = ParseIni(await File.ReadAllLinesAsync(file.FullName, cancellationToken).ConfigureAwait(false));
        var masterPasswordProtected = sections.TryGetValue("Configuration\\Security", out var security)
            && security.TryGetValue("UseMasterPassword", out var useMaster) && useMaster == "1";
        var existing = await _itemService.LoadAsync(session, cancellationToken).ConfigureAwait(false);
        var servers = existing.OfType<ServerItem>()
            .GroupBy(CreateFingerprint, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.Ordinal);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var candidates = new List<WinScpImportCandidate>();
        foreach (var (name, values) in sections.Where(section => section.Key.StartsWith(SessionSectionPrefix, StringComparison.OrdinalIgnoreCase)))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var path = Uri.UnescapeDataString(name[SessionSectionPrefix.Length..]);
            if (string.Equals(path, DefaultSettingsSession, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            if (candidates.Count >= MaximumSessionCount)
            {
                throw new InvalidDataException($"WinSCP INI sadrži više od podržanih {MaximumSessionCount:N0} sesija.");
            }
            candidates.Add(CreateCandidate(candidates.Count + 1, path, values, masterPasswordProtected, servers, seen));
        }
        if (candidates.Count == 0)
        {
            throw new InvalidDataException("WinSCP INI ne sadrži nijednu spremljenu sesiju.");
        }

        var rows = candidates.Select(candidate => new WinScpImportPreviewRow(
                candidate.SectionNumber,
                candidate.Item.Title,
                candidate.Item.Host,
                candidate.Item.Protocol ?? string.Empty,
                string.Join(" / ", candidate.CategorySegments),
                candidate.Disposition,
                candidate.Message))
            .ToList();
        var applied = candidates.Where(candidate => candidate.Disposition is WinScpImportDisposition.Ready or WinScpImportDisposition.Update).ToList();
        return new WinScpImportPreview(
            file.FullName,
            rows,
            candidates.Count(candidate => candidate.Disposition == WinScpImportDisposition.Ready),
            candidates.Count(candidate => candidate.Disposition == WinScpImportDisposition.Update),
            candidates.Count(candidate => candidate.Disposition == WinScpImportDisposition.Duplicate),
            candidates.Count(candidate => candidate.Disposition == WinScpImportDisposition.Invalid),
            applied.Count(candidate => candidate.HasPassword),
            applied.Count(candidate => candidate.DecodedPassword),
            applied.Count(candidate => candidate.ProtectedPassword),
            LastPassImportService.CountCategoryNodes(applied.Select(candidate => candidate.CategorySegments)))
        {
            Candidates = candidates
        };
    }

    public async Task<WinScpImportResult> ImportAsync(
        WinScpImportPreview preview,
        LocalAccountSession session,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(preview);
        ArgumentNullException.ThrowIfNull(session);
        if (preview.Candidates.Count != preview.Rows.Count)
        {
            throw new InvalidOperationException("Pregled WinSCP uvoza nije potpun.");
        }

        await _itemService.EnsureCanCreateAsync(session, preview.ReadyCount, cancellationToken).ConfigureAwait(false);
        var categories = (await _categoryService.LoadAsync(session, cancellationToken).ConfigureAwait(false)).ToList();
        var categoryLookup = LastPassImportService.CreateCategoryLookup(categories);
        // Servers are matched again against the vault as it is now, not as it was at the preview.
        var existing = await _itemService.LoadAsync(session, cancellationToken).ConfigureAwait(false);
        var servers = existing.OfType<ServerItem>()
            .GroupBy(CreateFingerprint, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.Ordinal);
        int imported = 0, updated = 0, duplicates = 0, saved = 0, decoded = 0, protectedCount = 0, createdCategories = 0, categorized = 0;
        foreach (var candidate in preview.Candidates)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (candidate.Disposition == WinScpImportDisposition.Invalid)
            {
                continue;
            }

            if (servers.TryGetValue(candidate.Fingerprint, out var server))
            {
                // An existing server is only completed with a password it lacks, never overwritten.
                if (!candidate.HasPassword || !string.IsNullOrEmpty(server.Password))
                {
                    duplicates++;
                    continue;
                }
                servers[candidate.Fingerprint] = (ServerItem)await _itemService.SaveAsync(
                    session, server with { Password = candidate.Item.Password }, cancellationToken).ConfigureAwait(false);
                updated++;
            }
            else
            {
                var (parentId, created) = await LastPassImportService.EnsureCategoryPathAsync(
                    _categoryService, session, categories, categoryLookup, DefaultVaultBuckets.ServersId, candidate.CategorySegments, "#8E6CEF", cancellationToken)
                    .ConfigureAwait(false);
                createdCategories += created;

                servers[candidate.Fingerprint] = (ServerItem)await _itemService.SaveAsync(
                    session,
                    candidate.Item with { BucketId = DefaultVaultBuckets.ServersId, CategoryId = parentId },
                    cancellationToken).ConfigureAwait(false);
                imported++;
                categorized += parentId is null ? 0 : 1;
            }

            saved += candidate.HasPassword ? 1 : 0;
            decoded += candidate.DecodedPassword ? 1 : 0;
            protectedCount += candidate.ProtectedPassword ? 1 : 0;
        }

        return new WinScpImportResult(imported, updated, duplicates, preview.InvalidCount, saved, decoded, protectedCount,
            createdCategories, categorized);
    }

    private static WinScpImportCandidate CreateCandidate(
        int sectionNumber,
        string sessionPath,
        IReadOnlyDictionary<string, string> values,
        bool masterPasswordProtected,
        IReadOnlyDictionary<string, ServerItem> servers,
        HashSet<string> seen)
    {
        // Folders of a saved session are the parts of its name before the last slash.
        var segments = sessionPath.Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(segment => segment.Length <= 80 ? segment : segment[..79] + "…")
            .ToList();
        var title = segments.Count > 0 ? segments[^1] : $"WinSCP sesija {sectionNumber}";
        title = title.Length <= 160 ? title : title[..159] + "…";
        var folders = segments.Count > 1 ? segments.Take(Math.Min(segments.Count - 1, 12)).ToList() : [];
        var host = Value(values, "HostName").Trim();
        var username = Value(values, "UserName");
        var protocol = GetProtocol(Value(values, "FSProtocol"), Value(values, "Ftps"));
        int? port = int.TryParse(Value(values, "PortNumber"), out var parsedPort) && parsedPort is > 0 and <= 65535
            ? parsedPort
            : null;

        string? password = null;
        var decodedPassword = false;
        var protectedPassword = false;
        var message = string.Empty;
        var plain = Value(values, "PasswordPlain");
        var encoded = Value(values, "Password");
        if (plain.Length > 0)
        {
            password = plain;
        }
        else if (encoded.Length > 0)
        {
            switch (TryDecodePassword(encoded, username + host, masterPasswordProtected, out var decoded))
            {
                case WinScpPasswordDecodeStatus.Success:
                    password = decoded;
                    decodedPassword = true;
                    break;
                case WinScpPasswordDecodeStatus.MasterPasswordProtected:
                    protectedPassword = true;
                    break;
                default:
                    message = "spremljena lozinka nije ispravan WinSCP zapis.";
                    break;
            }
        }

        var item = new ServerItem
        {
            Title = title,
            Host = host,
            Port = port,
            Protocol = protocol,
            Username = string.IsNullOrWhiteSpace(username) ? null : username,
            Password = string.IsNullOrEmpty(password) ? null : password,
            Notes = protectedPassword ? "Lozinka je u WinSCP-u zaštićena master lozinkom i nije uvezena." : null
        };
        var fingerprint = CreateFingerprint(item);
        WinScpImportDisposition disposition;
        if (host.Length == 0 || host.Length > 253)
        {
            disposition = WinScpImportDisposition.Invalid;
            message = "sesija nema ispravnu adresu servera.";
        }
        else if (message.Length > 0)
        {
            disposition = WinScpImportDisposition.Invalid;
        }
        else if (!seen.Add(fingerprint))
        {
            disposition = WinScpImportDisposition.Duplicate;
            message = "Ista sesija se ponavlja u datoteci.";
        }
        else if (servers.TryGetValue(fingerprint, out var server))
        {
            disposition = item.Password is not null && string.IsNullOrEmpty(server.Password)
                ? WinScpImportDisposition.Update
                : WinScpImportDisposition.Duplicate;
            message = disposition == WinScpImportDisposition.Update
                ? "Postojećem serveru dodaje se lozinka."
                : "Server već postoji u sefu.";
        }
        else
        {
            disposition = WinScpImportDisposition.Ready;
        }

        return new WinScpImportCandidate(sectionNumber, item, folders, disposition, message, fingerprint,
            item.Password is not null, decodedPassword, protectedPassword);
    }

    /// <summary>
    /// WinSCP's own password storage: every byte is two hex digits, XOR 0xA3 and inverted. A
    /// leading 0xFF flag means the stored text starts with user name plus host, which is cut off.
    /// </summary>
    private static WinScpPasswordDecodeStatus TryDecodePassword(string encoded, string key, bool masterPasswordProtected, out string password)
    {
        password = string.Empty;
        if (masterPasswordProtected)
        {
            return WinScpPasswordDecodeStatus.MasterPasswordProtected;
        }
        if (encoded.Length % 2 != 0 || !encoded.All(Uri.IsHexDigit))
        {
            return WinScpPasswordDecodeStatus.Invalid;
        }

        var bytes = Convert.FromHexString(encoded);
        var position = 0;
        int Next() => position < bytes.Length ? (byte)~(bytes[position++] ^ 0xA3) : -1;
        var flag = Next();
        var length = flag;
        if (flag == 0xFF)
        {
            Next();
            length = Next();
        }
        var skip = Next();
        if (length < 0 || skip < 0 || position + skip + length > bytes.Length)
        {
            return WinScpPasswordDecodeStatus.Invalid;
        }
        position += skip;
        var decoded = new byte[length];
        for (var index = 0; index < length; index++)
        {
            decoded[index] = (byte)Next();
        }

        // WinSCP stores the password as UTF-8 bytes.
        string text;
        try
        {
            text = new UTF8Encoding(false, throwOnInvalidBytes: true).GetString(decoded);
        }
        catch (DecoderFallbackException)
        {
            return WinScpPasswordDecodeStatus.Invalid;
        }
        finally
        {
            Array.Clear(decoded);
            Array.Clear(bytes);
        }
        if (flag == 0xFF)
        {
            if (!text.StartsWith(key, StringComparison.Ordinal))
            {
                return WinScpPasswordDecodeStatus.Invalid;
            }
            text = text[key.Length..];
        }
        password = text;
        return WinScpPasswordDecodeStatus.Success;
    }

    /// <summary>
    /// FSProtocol: 0 SCP, 1 and 2 SFTP (1, the default, may fall back to SCP), 5 FTP, 6 WebDAV,
    /// 7 S3. Ftps other than 0 turns FTP into FTPS.
    /// </summary>
    private static string GetProtocol(string fsProtocol, string ftps) => fsProtocol switch
    {
        "0" => "SCP",
        "5" => ftps is "" or "0" ? "FTP" : "FTPS",
        "6" => "WebDAV",
        "7" => "S3",
        _ => "SFTP"
    };

    private static string CreateFingerprint(ServerItem server)
        => string.Join('\u001F',
            server.Host.Trim().ToUpperInvariant(),
            server.Port?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty,
            (server.Protocol ?? string.Empty).ToUpperInvariant(),
            server.Username ?? string.Empty);

    private static string Value(IReadOnlyDictionary<string, string> values, string name)
        => values.TryGetValue(name, out var value) ? value : string.Empty;

    /// <summary>
    /// WinSCP writes section names and values %-escaped, one key=value per line. A later section
    /// or key of the same name replaces the earlier one.
    /// </summary>
    private static Dictionary<string, Dictionary<string, string>> ParseIni(IEnumerable<string> lines)
    {
        var sections = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, string>? current = null;
        foreach (var rawLine in lines)
        {
            var line = rawLine.Trim();
            if (line.Length == 0 || line[0] is ';' or '#')
            {
                continue;
            }
            if (line[0] == '[' && line[^1] == ']')
            {
                current = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                sections[line[1..^1]] = current;
                continue;
            }
            var separator = line.IndexOf('=');
            if (current is not null && separator > 0)
            {
                current[line[..separator].Trim()] = Uri.UnescapeDataString(line[(separator + 1)..]);
            }
        }
        return sections;
    }
}
