/*
 * Validates one browser-bridge message and either answers it directly or passes it to a vault
 * handler supplied by the caller. HandleAsync checks the message in a fixed order: origin, JSON
 * parse, protocol version, request id, type, page address and then the fields each type needs. The
 * first failed check returns a response built by Error. HandleAsync answers only hello and status
 * itself. Every other accepted type goes to vaultHandler, or gets vault_unavailable when no
 * handler is given.
 */
namespace Pritabex.BrowserBridge;

using Pritabex.Security;
using System.Text.Json;
using System.Text.RegularExpressions;

public static partial class BrowserBridgeRequestHandler
{
    public static BrowserBridgeResponse Handle(string origin, ReadOnlySpan<byte> payload)
    {
        // The span is copied to an array because a span cannot be kept across the await inside
        // HandleAsync. No vault handler is passed, so every type except hello and status ends in
        // vault_unavailable, and the call blocks until the task completes.
        return HandleAsync(origin, payload.ToArray()).AsTask().GetAwaiter().GetResult();
    }

    public static async ValueTask<BrowserBridgeResponse> HandleAsync(
        string origin,
        ReadOnlyMemory<byte> payload,
        Func<BrowserBridgeRequest, CancellationToken, ValueTask<BrowserBridgeResponse>>? vaultHandler = null,
        CancellationToken cancellationToken = default,
        Func<string, bool>? originValidator = null)
    {
        var isAllowedOrigin = originValidator ?? BrowserBridgeConstants.IsAllowedOrigin;
        // The origin is checked before parsing, so a disallowed origin gets origin_not_allowed
        // whatever the payload holds.
        if (!isAllowedOrigin(origin))
        {
            return Error(null, "origin_not_allowed", "Porijeklo proširenja nije dozvoljeno.");
        }

        BrowserBridgeRequest? request;
        try
        {
            request = JsonSerializer.Deserialize(payload.Span, BrowserBridgeJson.Context.BrowserBridgeRequest);
        }
        catch (JsonException)
        {
            return Error(null, "invalid_json", "Poruka nije ispravan JSON.");
        }

        if (request is null)
        {
            return Error(null, "invalid_request", "Poruka ne sadrži zahtjev.");
        }

        if (request.ProtocolVersion != 1)
        {
            // The id has not been checked yet, so it is echoed back only if it matches
            // RequestIdPattern; otherwise the response carries a null id.
            return Error(ValidIdOrNull(request.Id), "unsupported_protocol", "Verzija protokola nije podržana.");
        }

        if (string.IsNullOrWhiteSpace(request.Id) || !RequestIdPattern().IsMatch(request.Id))
        {
            return Error(null, "invalid_id", "Identifikator zahtjeva nije ispravan.");
        }

        // hello and status skip the page, item and credential checks and need no vault handler.
        if (request.Type is "hello" or "status")
        {
            return new BrowserBridgeResponse
            {
                Id = request.Id,
                Ok = true,
                Type = request.Type,
                Data = new BrowserBridgeStatus()
            };
        }

        if (request.Type is not ("list_logins" or "get_login" or "record_login_use" or "consume_launch" or "capture_login" or "pending_login" or "confirm_login" or "dismiss_login"))
        {
            return Error(request.Id, "unsupported_request", "Vrsta zahtjeva nije podržana.");
        }

        if (!IsValidBrowserPageUrl(request.PageUrl))
        {
            return Error(request.Id, "invalid_page", "Automatsko popunjavanje zahtijeva HTTPS ili lokalnu HTTP adresu.");
        }

        // ItemId must be exactly 32 hex digits without hyphens (Guid format N), so a GUID written
        // with hyphens is rejected.
        if (request.Type is "get_login" or "record_login_use" && !Guid.TryParseExact(request.ItemId, "N", out _))
        {
            return Error(request.Id, "invalid_item", "Odabrana stavka nije ispravna.");
        }

        // The password check uses IsNullOrEmpty, so a password made only of whitespace passes,
        // while a username made only of whitespace does not.
        if (request.Type == "capture_login"
            && (string.IsNullOrWhiteSpace(request.Username)
                || request.Username.Length > 512
                || string.IsNullOrEmpty(request.Password)
                || request.Password.Length > 4_096))
        {
            return Error(request.Id, "invalid_credential", "Pronađena prijava nije ispravna.");
        }

        if (request.Type is "confirm_login" or "dismiss_login"
            && !Guid.TryParseExact(request.PendingId, "N", out _))
        {
            return Error(request.Id, "invalid_pending", "Pronađena prijava nije ispravna.");
        }

        if (vaultHandler is null)
        {
            return Error(request.Id, "vault_unavailable", "PRITABEX trezor nije dostupan.");
        }

        return await vaultHandler(request, cancellationToken).ConfigureAwait(false);
    }

    public static BrowserBridgeResponse ProtocolError(string message)
    {
        return Error(null, "protocol_error", message);
    }

    /// <summary>
    /// The id goes through ValidIdOrNull, so a malformed id coming back from the vault side is
    /// replaced by null.
    /// </summary>
    public static BrowserBridgeResponse VaultError(string? id, string code, string message)
    {
        return Error(ValidIdOrNull(id), code, message);
    }

    private static BrowserBridgeResponse Error(string? id, string code, string message)
    {
        return new BrowserBridgeResponse
        {
            Id = id,
            Ok = false,
            Type = "error",
            Error = new BrowserBridgeError(code, message)
        };
    }

    private static string? ValidIdOrNull(string? id)
    {
        return string.IsNullOrWhiteSpace(id) || !RequestIdPattern().IsMatch(id)
            ? null
            : id;
    }

    private static bool IsValidBrowserPageUrl(string? pageUrl)
    {
        // The length is capped at 2,048 characters before parsing. The address must be absolute
        // and must then pass BrowserPageAddressPolicy.
        return !string.IsNullOrWhiteSpace(pageUrl)
               && pageUrl.Length <= 2_048
               && Uri.TryCreate(pageUrl, UriKind.Absolute, out var address)
               && BrowserPageAddressPolicy.IsAllowedPage(address);
    }

    /// <summary>
    /// An id is 1 to 64 ASCII letters, digits, underscores or hyphens; for example "req_7-a"
    /// matches, but "a b" does not.
    /// </summary>
    [GeneratedRegex("^[A-Za-z0-9_-]{1,64}$", RegexOptions.CultureInvariant)]
    private static partial Regex RequestIdPattern();
}
