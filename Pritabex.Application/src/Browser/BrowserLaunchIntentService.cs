using Pritabex.Domain;

namespace Pritabex.Application.Browser;

/// <summary>
/// The login the user asked to open and fill from the app, held until the extension asks for it
/// on that site. Only the latest one is kept, and only briefly, so a later visit is not filled.
/// </summary>
public sealed class BrowserLaunchIntentService
{
    private static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(2);
    private readonly object _sync = new();
    private BrowserLaunchIntent? _intent;

    public void Register(LoginItem login, Uri website, bool shouldSubmit)
    {
        lock (_sync)
        {
            _intent = new BrowserLaunchIntent(
                login.Id.ToString("N"),
                website.AbsoluteUri,
                website.IdnHost,
                login.Username,
                shouldSubmit,
                DateTimeOffset.UtcNow.Add(Lifetime));
        }
    }

    /// <summary>
    /// Hands the intent out once, when the host matches and the username, if given, does too.
    /// </summary>
    public BrowserLaunchConsumeResult Consume(string? host, string? username)
    {
        lock (_sync)
        {
            var intent = _intent;
            if (intent is null
                || intent.ExpiresAt <= DateTimeOffset.UtcNow
                || !string.Equals(intent.Host, host, StringComparison.OrdinalIgnoreCase)
                || (!string.IsNullOrEmpty(username) && !string.Equals(intent.Username, username, StringComparison.OrdinalIgnoreCase)))
            {
                return new BrowserLaunchConsumeResult(null);
            }

            _intent = null;
            return new BrowserLaunchConsumeResult(intent);
        }
    }

    public void Clear()
    {
        lock (_sync)
        {
            _intent = null;
        }
    }
}

public sealed record BrowserLaunchIntent(string Id, string Url, string Host, string Username, bool ShouldSubmit, DateTimeOffset ExpiresAt);

public sealed record BrowserLaunchConsumeResult(BrowserLaunchIntent? Login);
