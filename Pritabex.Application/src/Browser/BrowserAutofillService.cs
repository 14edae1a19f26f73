using Pritabex.Application.Accounts;
using Pritabex.Application.Vaults;
using Pritabex.Domain;

namespace Pritabex.Application.Browser;

/// <summary>
/// The logins the browser may fill on a page: accessible, not deleted, and with a website of the
/// page's scheme, host and port.
/// </summary>
public sealed class BrowserAutofillService
{
    private readonly VaultItemService _vaultItemService;
    private readonly LoginUsageService _loginUsageService;

    public BrowserAutofillService(VaultItemService vaultItemService, LoginUsageService loginUsageService)
    {
        _vaultItemService = vaultItemService;
        _loginUsageService = loginUsageService;
    }

    public async Task<IReadOnlyList<BrowserLoginCandidate>> ListCandidatesAsync(
        LocalAccountSession session,
        string? pageUrl,
        CancellationToken cancellationToken = default)
    {
        // The origin is parsed once and compared with every accessible login.
        var origin = BrowserOriginPolicy.ParseAllowedOrigin(pageUrl);
        // Candidates carry no password; only GetLoginAsync returns one.
        return (await LoadLoginsAsync(session, cancellationToken).ConfigureAwait(false))
            .Where(login => BrowserOriginPolicy.Matches(login, origin))
            .Select(login => new BrowserLoginCandidate(login.Id, login.Title, login.Username))
            .ToArray();
    }

    /// <summary>
    /// Null when the login is gone, not accessible, or not for this page.
    /// </summary>
    public async Task<BrowserAutofillLogin?> GetLoginAsync(
        LocalAccountSession session,
        Guid itemId,
        string? pageUrl,
        CancellationToken cancellationToken = default)
    {
        var origin = BrowserOriginPolicy.ParseAllowedOrigin(pageUrl);
        var login = (await LoadLoginsAsync(session, cancellationToken).ConfigureAwait(false))
            .FirstOrDefault(candidate => candidate.Id == itemId);
        // Uses the first website that matches the page, not simply the first website. A login with
        // no matching website gives null, so its id alone does not release the password for
        // another page.
        var website = login?.Websites.FirstOrDefault(address => BrowserOriginPolicy.Matches(address, origin));
        return login is null || website is null
            ? null
            : new BrowserAutofillLogin(login.Id, login.Title, login.Username, login.Password, website.AbsoluteUri);
    }

    public async Task RecordLoginUsageAsync(LocalAccountSession session, Guid itemId, CancellationToken cancellationToken = default)
    {
        // Usage is recorded only for a login this session can load now. Any other id throws before
        // anything is recorded.
        if (!(await LoadLoginsAsync(session, cancellationToken).ConfigureAwait(false)).Any(login => login.Id == itemId))
        {
            throw new KeyNotFoundException("Prijava nije pronađena.");
        }

        await _loginUsageService.RecordUseAsync(session, itemId, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Every call reloads the accessible items and keeps only LoginItem instances.
    /// </summary>
    private async Task<IEnumerable<LoginItem>> LoadLoginsAsync(LocalAccountSession session, CancellationToken cancellationToken) =>
        (await _vaultItemService.LoadAccessibleAsync(session, cancellationToken).ConfigureAwait(false)).OfType<LoginItem>();
}

public sealed record BrowserLoginCandidate(Guid ItemId, string Title, string Username);

public sealed record BrowserAutofillLogin(Guid ItemId, string Title, string Username, string Password, string Url);
