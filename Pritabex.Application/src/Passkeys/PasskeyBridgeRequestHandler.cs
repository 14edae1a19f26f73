/*
 * Answers passkey bridge requests. It first checks the protocol version and request id, then
 * passes the request to the platform validator and dispatches on the validated operation type to
 * credential creation or assertion. Both paths load the session's vault items and match passkeys
 * by relying party id, ignoring case, and by credential id, using fixed-time byte comparison. They
 * then call PasskeyCredentialService and save the resulting item through VaultItemService before
 * replying. A fixed set of exception types becomes error responses that carry the request id; any
 * other exception propagates.
 */
using Pritabex.Application.Accounts;
using Pritabex.Application.Security;
using Pritabex.Application.Vaults;
using Pritabex.Domain;
using Pritabex.PasskeyBridge;

namespace Pritabex.Application.Passkeys;

/// <summary>
/// Validates a bounded IPC request and returns a bounded response containing
/// only public passkey data or an assertion produced by the private key.
/// </summary>
public sealed class PasskeyBridgeRequestHandler
{
    /// <summary>
    /// Any other version, for example 1, is rejected before the validator is called.
    /// </summary>
    private const int SupportedProtocolVersion = 2;

    private readonly VaultItemService _itemService;
    private readonly PasskeyCredentialService _credentialService;
    private readonly IPasskeyPlatformRequestValidator _platformRequestValidator;

    public PasskeyBridgeRequestHandler(
        VaultItemService itemService,
        PasskeyCredentialService credentialService,
        IPasskeyPlatformRequestValidator platformRequestValidator)
    {
        _itemService = itemService;
        _credentialService = credentialService;
        _platformRequestValidator = platformRequestValidator;
    }

    public async ValueTask<PasskeyBridgeResponse> HandleAsync(
        LocalAccountSession session,
        PasskeyBridgeRequest request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(request);
        // These checks run before validation so malformed requests never reach the validator;
        // Error copes with a null Id or Type.
        if (request.ProtocolVersion != SupportedProtocolVersion ||
            string.IsNullOrWhiteSpace(request.Id))
        {
            return Error(request, "invalid_request", "Passkey provider koristi nepodržan protokol.");
        }

        try
        {
            // Dispatch uses the validated type, while Success and Error echo the raw request.Type
            // back.
            var validated = _platformRequestValidator.Validate(request);
            return validated.Type switch
            {
                "make_credential" =>
                    await CreateAsync(session, request, validated, cancellationToken).ConfigureAwait(false),
                "get_assertion" =>
                    await AssertAsync(session, request, validated, cancellationToken).ConfigureAwait(false),
                _ => Error(request, "unsupported_operation", "Passkey operacija nije podržana.")
            };
        }
        catch (Exception exception) when (
            exception is ArgumentException or
            InvalidOperationException or
            NotSupportedException or
            InvalidDataException or
            IOException or
            System.Security.Cryptography.CryptographicException or
            OverflowException)
        {
            // The exception's own message becomes the response text; OperationCanceledException is
            // not in the filter and propagates.
            return Error(request, "operation_failed", exception.Message);
        }
    }

    private async ValueTask<PasskeyBridgeResponse> CreateAsync(
        LocalAccountSession session,
        PasskeyBridgeRequest request,
        ValidatedPasskeyRequest validated,
        CancellationToken cancellationToken)
    {
        // The user handle length must be 1 to 64, so an empty or 65-long handle is refused before
        // the vault is loaded.
        if (validated.UserHandle is not { Length: >= 1 and <= 64 } ||
            string.IsNullOrWhiteSpace(validated.UserName))
        {
            return Error(request, "invalid_request", "Zahtjev za kreiranje passkeya nije potpun.");
        }

        var items = await _itemService.LoadAsync(session, cancellationToken).ConfigureAwait(false);
        var excluded = validated.CredentialIds;
        // Creation is refused when an existing passkey for the same relying party has a credential
        // id equal, byte for byte, to any id in the exclude list; an empty list never matches.
        if (items.OfType<PasskeyItem>().Any(item =>
            string.Equals(item.RelyingPartyId, validated.RelyingPartyId, StringComparison.OrdinalIgnoreCase) &&
            excluded.Any(id => System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(id, item.CredentialId))))
        {
            return Error(request, "credential_excluded", "Ovaj račun već ima passkey za traženu web stranicu.");
        }

        var passkey = _credentialService.CreateCredential(
            validated.RelyingPartyId,
            validated.RelyingPartyName,
            validated.UserHandle,
            validated.UserName,
            validated.UserDisplayName,
            validated.Algorithms);
        var saved = (PasskeyItem)await _itemService
            .SaveAsync(session, passkey, cancellationToken)
            .ConfigureAwait(false);
        // The response is built from the saved item and carries only public data; no private key
        // material is included.
        return Success(request, new PasskeyBridgeResult
        {
            CredentialId = saved.CredentialId,
            UserHandle = saved.UserHandle,
            UserName = saved.UserName,
            PublicKeySpki = saved.PublicKeySpki,
        });
    }

    private async ValueTask<PasskeyBridgeResponse> AssertAsync(
        LocalAccountSession session,
        PasskeyBridgeRequest request,
        ValidatedPasskeyRequest validated,
        CancellationToken cancellationToken)
    {
        // The client data hash must be exactly 32 bytes, the size of a SHA-256 digest.
        if (validated.ClientDataHash is not { Length: 32 })
        {
            return Error(request, "invalid_request", "Zahtjev za passkey prijavu nije potpun.");
        }

        // An empty allow list lets every passkey for the relying party qualify; a non-empty list
        // narrows the matches to the listed credential ids.
        var allowed = validated.CredentialIds;
        var matches = (await _itemService.LoadAsync(session, cancellationToken).ConfigureAwait(false))
            .OfType<PasskeyItem>()
            .Where(item => string.Equals(item.RelyingPartyId, validated.RelyingPartyId, StringComparison.OrdinalIgnoreCase))
            .Where(item => allowed.Length == 0 ||
                allowed.Any(id => System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(id, item.CredentialId)))
            .ToArray();
        if (matches.Length == 0)
        {
            return Error(request, "credential_not_found", "Nema odgovarajućeg passkeya u otključanom trezoru.");
        }

        // Ambiguity is reported instead of picking one, for example when two accounts exist for
        // the site and the allow list is empty.
        if (matches.Length > 1)
        {
            return Error(request, "credential_selection_required", "Windows mora odabrati jedan korisnički račun.");
        }

        var assertion = _credentialService.CreateAssertion(
            matches[0],
            validated.RelyingPartyId,
            validated.ClientDataHash);
        // The item returned with the assertion is saved before the signature is sent, so a save
        // that throws an I/O or validation exception produces an error instead of a signature.
        var saved = (PasskeyItem)await _itemService
            .SaveAsync(session, assertion.UpdatedItem, cancellationToken)
            .ConfigureAwait(false);
        return Success(request, new PasskeyBridgeResult
        {
            CredentialId = saved.CredentialId,
            UserHandle = saved.UserHandle,
            UserName = saved.UserName,
            AuthenticatorData = assertion.AuthenticatorData,
            Signature = assertion.Signature,
        });
    }

    private static PasskeyBridgeResponse Success(
        PasskeyBridgeRequest request,
        PasskeyBridgeResult result) =>
        new() { Id = request.Id, Type = request.Type, Ok = true, Result = result };

    /// <summary>
    /// Fallbacks for a null Id or Type are needed because this also answers requests that failed
    /// the initial checks.
    /// </summary>
    private static PasskeyBridgeResponse Error(
        PasskeyBridgeRequest request,
        string code,
        string message) =>
        new()
        {
            Id = request.Id ?? string.Empty,
            Type = request.Type ?? "invalid",
            Ok = false,
            Error = new PasskeyBridgeError(code, message)
        };
}
