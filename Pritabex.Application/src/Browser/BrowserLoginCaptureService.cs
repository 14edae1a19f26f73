/*
 * Holds credentials captured from a browser page as short-lived pending entries until the user
 * confirms or dismisses them. Each entry has a fresh Guid, and a capture replaces any earlier
 * entry for the same origin. CaptureAsync validates the input and checks the vault's accessible
 * logins. It returns null when the stored password is already identical; otherwise it queues an
 * entry marked "new" or "update". ConfirmAsync takes the entry out and creates or updates a vault
 * login, while GetPending and Dismiss work by origin. A 30-second timer and each locked lookup
 * purge expired entries, all dictionary access goes through _sync, and every removal zeroes the
 * password characters.
 */
using Pritabex.Application.Accounts;
using Pritabex.Application.Vaults;
using Pritabex.Domain;

namespace Pritabex.Application.Browser;

public sealed class BrowserLoginCaptureService : IDisposable
{
    /// <summary>
    /// ExpiresAt is set to capture time plus this, so an unconfirmed entry lives two minutes.
    /// </summary>
    private static readonly TimeSpan PendingLifetime = TimeSpan.FromMinutes(2);
    /// <summary>
    /// The username limit is checked after trimming; the password is never trimmed, so surrounding
    /// whitespace counts toward its limit.
    /// </summary>
    private const int MaximumUsernameLength = 512;
    private const int MaximumPasswordLength = 4096;
    private readonly VaultItemService _vaultItemService;
    private readonly Timer _cleanupTimer;
    private readonly object _sync = new();
    /// <summary>
    /// Keyed by pending id; because CaptureAsync clears same-origin entries before adding, a
    /// capture leaves one entry for its origin.
    /// </summary>
    private readonly Dictionary<Guid, PendingLogin> _pending = new();

    public BrowserLoginCaptureService(VaultItemService vaultItemService)
    {
        _vaultItemService = vaultItemService;
        // The first tick is at 30 s and then every 30 s on a pool thread, which is why the
        // callback takes the lock.
        _cleanupTimer = new Timer(_ => CleanupExpired(), null, TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(30));
    }

    public async Task<PendingBrowserLoginSummary?> CaptureAsync(
        LocalAccountSession session,
        string pageUrl,
        string username,
        string password,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentException.ThrowIfNullOrWhiteSpace(username);
        // Only null or empty is rejected here, so a whitespace-only password is accepted, unlike
        // the username.
        if (string.IsNullOrEmpty(password))
        {
            throw new ArgumentException("Pronađena lozinka je prazna.", nameof(password));
        }

        username = username.Trim();
        if (username.Length > MaximumUsernameLength ||
            password.Length > MaximumPasswordLength)
        {
            throw new ArgumentException("Pronađena prijava prelazi dozvoljenu veličinu.");
        }

        // Throws before any vault access if the URL is not an allowed page.
        var origin = BrowserOriginPolicy.ParseAllowedOrigin(pageUrl);
        var items = await _vaultItemService
            .LoadAccessibleAsync(session, cancellationToken)
            .ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();

        var existing = FindMatchingLogin(items, origin, username);
        // If the password is identical, nothing needs saving: stale prompts for this origin are
        // dropped and null signals that no prompt should be shown.
        if (existing is not null && string.Equals(existing.Password, password, StringComparison.Ordinal))
        {
            RemoveForOrigin(origin);
            return null;
        }

        var action = existing is null ? "new" : "update";
        // The password is kept as a char array so Dispose can overwrite it.
        var pending = new PendingLogin(
            Guid.NewGuid(),
            origin,
            username,
            password.ToCharArray(),
            action,
            DateTimeOffset.UtcNow.Add(PendingLifetime));

        lock (_sync)
        {
            // Purging expired entries first, then same-origin ones, means the newest capture
            // supersedes any older prompt for that site.
            RemoveExpiredLocked();
            RemoveForOriginLocked(origin);
            _pending.Add(pending.Id, pending);
        }

        return pending.ToSummary();
    }

    public PendingBrowserLoginSummary? GetPending(string pageUrl)
    {
        var origin = BrowserOriginPolicy.ParseAllowedOrigin(pageUrl);
        lock (_sync)
        {
            RemoveExpiredLocked();
            // If several entries share the origin, the latest expiry wins, which is the most
            // recent capture; the summary carries no password.
            return _pending.Values
                .Where(candidate => SameOrigin(candidate.Origin, origin))
                .OrderByDescending(candidate => candidate.ExpiresAt)
                .Select(candidate => candidate.ToSummary())
                .FirstOrDefault();
        }
    }

    public async Task<BrowserLoginCaptureResult> ConfirmAsync(
        LocalAccountSession session,
        string pageUrl,
        Guid pendingId,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(session);
        var origin = BrowserOriginPolicy.ParseAllowedOrigin(pageUrl);
        PendingLogin pending;
        lock (_sync)
        {
            RemoveExpiredLocked();
            // Remove takes the entry out even when the origin differs, so a confirm from another
            // site discards it; on a missing id pending is null, hence the null-conditional.
            if (!_pending.Remove(pendingId, out pending!) ||
                !SameOrigin(pending.Origin, origin))
            {
                pending?.Dispose();
                throw new KeyNotFoundException("Pronađena prijava više nije dostupna za ovu stranicu.");
            }
        }

        try
        {
            // The vault is re-read because it may have changed since capture; a now-identical
            // password yields "unchanged" without saving.
            var password = new string(pending.Password);
            var items = await _vaultItemService.LoadAccessibleAsync(session, cancellationToken).ConfigureAwait(false);
            var existing = FindMatchingLogin(items, pending.Origin, pending.Username);
            if (existing is not null && string.Equals(existing.Password, password, StringComparison.Ordinal))
            {
                return new BrowserLoginCaptureResult("unchanged", existing.Id);
            }

            VaultItem saved;
            if (existing is null)
            {
                // A new login is titled by host and gets the cleaned page URI as its only website.
                saved = await _vaultItemService.SaveAsync(
                    session,
                    new LoginItem
                    {
                        Title = pending.Origin.Host,
                        Username = pending.Username,
                        Password = password,
                        Websites = [pending.Origin.PageUri]
                    },
                    cancellationToken).ConfigureAwait(false);
                return new BrowserLoginCaptureResult("created", saved.Id);
            }

            // The with-expression copies the matched login and replaces only its password.
            saved = await _vaultItemService.SaveAsync(
                session,
                existing with { Password = password },
                cancellationToken).ConfigureAwait(false);
            return new BrowserLoginCaptureResult("updated", saved.Id);
        }
        finally
        {
            // Zeroes the captured characters on every exit, including exceptions and the
            // "unchanged" return.
            pending.Dispose();
        }
    }

    /// <summary>
    /// Unlike ConfirmAsync, an origin mismatch leaves the entry in place and returns false.
    /// </summary>
    public bool Dismiss(string pageUrl, Guid pendingId)
    {
        var origin = BrowserOriginPolicy.ParseAllowedOrigin(pageUrl);
        lock (_sync)
        {
            RemoveExpiredLocked();
            if (!_pending.TryGetValue(pendingId, out var pending) ||
                !SameOrigin(pending.Origin, origin))
            {
                return false;
            }

            _pending.Remove(pendingId);
            pending.Dispose();
            return true;
        }
    }

    /// <summary>
    /// Zeroes every pending password regardless of expiry, then empties the dictionary.
    /// </summary>
    public void Clear()
    {
        lock (_sync)
        {
            foreach (var pending in _pending.Values)
            {
                pending.Dispose();
            }

            _pending.Clear();
        }
    }

    public void Dispose()
    {
        // Stops further timer ticks before clearing the entries.
        _cleanupTimer.Dispose();
        Clear();
    }

    private void CleanupExpired()
    {
        lock (_sync)
        {
            RemoveExpiredLocked();
        }
    }

    /// <summary>
    /// Usernames match case-insensitively, and the first login in list order whose websites match
    /// the origin is used.
    /// </summary>
    private static LoginItem? FindMatchingLogin(
        IReadOnlyList<VaultItem> items,
        BrowserOrigin origin,
        string username) =>
        items.OfType<LoginItem>().FirstOrDefault(login =>
            string.Equals(login.Username, username, StringComparison.OrdinalIgnoreCase) &&
            BrowserOriginPolicy.Matches(login, origin));

    private void RemoveForOrigin(BrowserOrigin origin)
    {
        lock (_sync)
        {
            RemoveForOriginLocked(origin);
        }
    }

    private void RemoveForOriginLocked(BrowserOrigin origin)
    {
        // Takes a snapshot with ToArray, because removing from the dictionary while enumerating
        // Values would throw.
        foreach (var item in _pending.Values.Where(candidate => SameOrigin(candidate.Origin, origin)).ToArray())
        {
            _pending.Remove(item.Id);
            item.Dispose();
        }
    }

    private void RemoveExpiredLocked()
    {
        var now = DateTimeOffset.UtcNow;
        // An entry whose ExpiresAt equals now already counts as expired.
        foreach (var item in _pending.Values.Where(candidate => candidate.ExpiresAt <= now).ToArray())
        {
            _pending.Remove(item.Id);
            item.Dispose();
        }
    }

    private static bool SameOrigin(BrowserOrigin left, BrowserOrigin right) =>
        string.Equals(left.Scheme, right.Scheme, StringComparison.OrdinalIgnoreCase) &&
        left.Port == right.Port &&
        string.Equals(left.Host, right.Host, StringComparison.OrdinalIgnoreCase);

    private sealed class PendingLogin : IDisposable
    {
        public PendingLogin(
            Guid id,
            BrowserOrigin origin,
            string username,
            char[] password,
            string action,
            DateTimeOffset expiresAt)
        {
            Id = id;
            Origin = origin;
            Username = username;
            Password = password;
            Action = action;
            ExpiresAt = expiresAt;
        }

        public Guid Id { get; }
        public BrowserOrigin Origin { get; }
        public string Username { get; }
        public char[] Password { get; }
        public string Action { get; }
        public DateTimeOffset ExpiresAt { get; }

        public PendingBrowserLoginSummary ToSummary() =>
            new(Id, Origin.Host, Username, Action, ExpiresAt);

        public void Dispose()
        {
            // Overwrites the characters with '\0'; after this, Password still exists but is blank,
            // so it must be read before disposal.
            Array.Clear(Password);
        }
    }
}

public sealed record PendingBrowserLoginSummary(
    Guid PendingId,
    string Host,
    string Username,
    string Action,
    DateTimeOffset ExpiresAt);

public sealed record BrowserLoginCaptureResult(string Outcome, Guid ItemId);
