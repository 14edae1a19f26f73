/*
 * Manages a per-account product license by talking to a remote license service and caching the
 * signed result in encrypted local state. Activation, refresh, companion grants and deactivation
 * each post JSON through SendAsync, verify the returned Ed25519-signed lease in ValidateLease, and
 * persist an updated LicenseState through SaveStateCoreAsync. Status reads reload that state
 * through LoadStateCoreAsync and judge it with ValidateCachedState without going online. Every
 * public operation holds the single-slot _gate around its load, network and save steps, so state
 * changes never interleave. MaximumObservedUtc acts as a forward-only time anchor that is raised
 * on every write shown here.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Pritabex.Application.Accounts;
using Pritabex.Security;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace Pritabex.Application.Licensing;

public sealed partial class LicenseManager : IVaultEntitlementProvider, ICompanionLicenseGrantProvider
{
    /// <summary>
    /// Number of vault items allowed without the unlimited capability.
    /// </summary>
    public const int FreeItemLimit = 10;
    public const string ProductSlug = "pritabex-pro";
    /// <summary>
    /// Capability name carried in a lease and returned in the expired status built by
    /// RefreshCoreAsync.
    /// </summary>
    public const string UnlimitedItemsCapability = "vault.unlimited_items";

    /// <summary>
    /// Upper bound on any HTTP response body, enforced both from Content-Length and while streaming
    /// in ReadBoundedResponseAsync.
    /// </summary>
    private const int MaximumResponseBytes = 64 * 1024;
    private const int MaximumLeaseBytes = 16 * 1024;
    /// <summary>
    /// Purpose string passed to the vault protector on both load and save; the two must match or
    /// unprotecting the stored state fails.
    /// </summary>
    private const string StatePurpose = "license-state:v1";
    private const string ExpectedIssuer = "https://license.vendor.example";
    private const string ExpectedKeyId = "production-2026-09";
    /// <summary>
    /// Tolerance for lease issue and not-before times that lie slightly ahead of the trusted clock,
    /// and for companion grants that have just expired.
    /// </summary>
    private static readonly TimeSpan ClockSkew = TimeSpan.FromMinutes(5);
    /// <summary>
    /// RefreshIfNeededAsync skips the network only while more than this much time remains before
    /// the cached expiry.
    /// </summary>
    private static readonly TimeSpan RefreshWindow = TimeSpan.FromHours(24);
    /// <summary>
    /// GetStatusAsync rewrites the time anchor at most once per this interval, which limits disk
    /// writes from frequent status checks.
    /// </summary>
    private static readonly TimeSpan TimeAnchorWriteInterval = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reads; the records below override
    /// names with explicit snake_case attributes. Null properties are omitted on write, so empty
    /// state fields are not stored.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// Holds the encrypted state blob per account; LoadStateCoreAsync and SaveStateCoreAsync are
    /// its only users here.
    /// </summary>
    private readonly ILicenseStateStore _store;
    private readonly VaultKeyProtector _protector;
    /// <summary>
    /// Inner encryption layer applied before the vault layer on save and removed after it on load.
    /// </summary>
    private readonly ILicenseDeviceProtector _deviceProtector;
    private readonly HttpClient _httpClient;
    private readonly Uri _baseUri;
    /// <summary>
    /// Raw 32-byte Ed25519 key used to verify every lease signature.
    /// </summary>
    private readonly byte[] _publicKey;
    private readonly string _platform;
    private readonly Func<string> _deviceName;
    private readonly Func<string> _clientVersion;
    /// <summary>
    /// Single-slot lock that serializes every public operation. SemaphoreSlim is not reentrant, so
    /// code holding it must call only the Core helpers and never another public method, or it waits
    /// on itself.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>
    /// Validates dependencies and pins the service endpoint and signing key. Any violation throws
    /// at construction, so a built manager always has an HTTPS base address on the expected host
    /// and a 32-byte public key.
    /// </summary>
    public LicenseManager(
        ILicenseStateStore store,
        VaultKeyProtector protector,
        HttpClient httpClient,
        Uri baseUri,
        string publicKeyBase64,
        string platform,
        Func<string> deviceName,
        Func<string>? clientVersion = null,
        ILicenseDeviceProtector? deviceProtector = null)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(protector);
        ArgumentNullException.ThrowIfNull(httpClient);
        ArgumentNullException.ThrowIfNull(baseUri);
        ArgumentException.ThrowIfNullOrWhiteSpace(publicKeyBase64);
        ArgumentException.ThrowIfNullOrWhiteSpace(platform);
        ArgumentNullException.ThrowIfNull(deviceName);

        // Only an absolute HTTPS URI whose host matches the fixed name is accepted; relative paths
        // later resolve against it, so a base path without a trailing slash loses its last
        // segment.
        if (!baseUri.IsAbsoluteUri ||
            baseUri.Scheme != Uri.UriSchemeHttps ||
            !string.Equals(baseUri.Host, "license.vendor.example", StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException("License service must use the official HTTPS endpoint.", nameof(baseUri));
        }

        // Non-base64 text throws FormatException here; valid base64 of the wrong length throws
        // ArgumentException below.
        _publicKey = Convert.FromBase64String(publicKeyBase64);
        if (_publicKey.Length != 32)
        {
            throw new ArgumentException("The pinned Ed25519 public key is invalid.", nameof(publicKeyBase64));
        }

        _store = store;
        _protector = protector;
        // When no device protector is given, a default implementation is used so the load and save
        // pipelines keep the same two layers.
        _deviceProtector = deviceProtector ?? new PassthroughLicenseDeviceProtector();
        _httpClient = httpClient;
        _baseUri = baseUri;
        // Stored trimmed and lowercase because leases must carry exactly this platform value and
        // requests send it as is.
        _platform = platform.Trim().ToLowerInvariant();
        _deviceName = deviceName;
        // Default client version is the entry assembly's three-part version, or "1.0.0" when no
        // entry assembly or version exists.
        _clientVersion = clientVersion ?? (() => System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "1.0.0");
    }

    /// <summary>
    /// Returns the offline status from cached state and, while the state is valid, advances the
    /// stored time anchor to the current clock.
    /// </summary>
    public async Task<LicenseStatus> GetStatusAsync(
        LocalAccountSession session,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(session);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var state = await LoadStateCoreAsync(session, cancellationToken).ConfigureAwait(false);
            var now = DateTimeOffset.UtcNow;
            var status = ValidateCachedState(state, now);
            // The anchor is written only when it is missing or at least five minutes behind now.
            // If the local clock moved backwards, now minus the anchor is negative, so the anchor
            // is never lowered. Example: anchor 10:00, now 10:03 skips the write; now 10:06 saves
            // 10:06.
            if (state is not null &&
                status.State != LicenseValidationState.Invalid &&
                (state.MaximumObservedUtc is null ||
                 now - state.MaximumObservedUtc.Value >= TimeAnchorWriteInterval))
            {
                await SaveStateCoreAsync(
                    session,
                    state with { MaximumObservedUtc = now },
                    cancellationToken).ConfigureAwait(false);
            }

            return status;
        }
        catch (Exception exception) when (exception is JsonException or FormatException or
            CryptographicException or InvalidDataException)
        {
            // Unreadable, tampered or malformed state degrades to a free status instead of
            // surfacing an error; other exception types still propagate.
            return new LicenseStatus(LicenseValidationState.Free, false, null, null, null, null, null, false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Goes through GetStatusAsync and so takes the gate itself; do not call it while already
    /// holding the gate.
    /// </summary>
    public async Task<bool> HasUnlimitedItemsAsync(
        LocalAccountSession session,
        CancellationToken cancellationToken = default)
    {
        return (await GetStatusAsync(session, cancellationToken).ConfigureAwait(false)).HasUnlimitedItems;
    }

    /// <summary>
    /// Exchanges a license key for an activation and a signed lease, then stores them. Network,
    /// server and validation errors propagate, and nothing is saved unless the lease validates.
    /// </summary>
    public async Task<LicenseStatus> ActivateAsync(
        LocalAccountSession session,
        string licenseKey,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentException.ThrowIfNullOrWhiteSpace(licenseKey);

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Existing state keeps its InstallationId so the same install is reported again; only
            // a first activation creates a new one.
            var state = await LoadStateCoreAsync(session, cancellationToken).ConfigureAwait(false)
                        ?? LicenseState.CreateNew();
            // Fresh per-request nonce that the signed lease must echo, tying the lease to this
            // exact request.
            var nonce = CreateNonce();
            var request = new ActivateRequest(
                licenseKey.Trim(),
                ProductSlug,
                state.InstallationId,
                NormalizeDeviceName(_deviceName()),
                _platform,
                NormalizeVersion(_clientVersion()),
                nonce);

            var response = await SendAsync<ActivationResponse>(
                HttpMethod.Post,
                "api/v1/licenses/activate",
                request,
                cancellationToken).ConfigureAwait(false);

            var data = response.Body.Data ?? throw new InvalidDataException("Licencni server je vratio prazan odgovor.");
            // Trusted time is the later of the stored anchor and the server Date header, falling
            // back to the local clock. Example: anchor 12:00 and server date 11:50 give 12:00, so
            // a lagging server or local clock cannot move validation time backwards.
            var trustedNow = Max(state.MaximumObservedUtc, response.ServerDate ?? DateTimeOffset.UtcNow);
            // Verification happens before any field is copied into state; a failure here throws
            // and leaves the stored state unchanged.
            var lease = ValidateLease(data.Lease.Token, nonce, trustedNow);
            // Lease timing and device name come from the verified token, while the unsigned lease
            // expiry fields from the response body are also stored. Clearing
            // ServerConfirmedExpiredAt lets a new key lift an earlier confirmed expiry.
            var updated = state with
            {
                ActivationId = data.ActivationId,
                ActivationToken = data.ActivationToken,
                LeaseToken = data.Lease.Token,
                ExpiresAt = data.Lease.ExpiresAt,
                GraceUntil = data.Lease.GraceUntil,
                MaximumObservedUtc = trustedNow,
                LastOnlineValidationUtc = DateTimeOffset.UtcNow,
                LicenseExpiresAt = lease.LicenseExpiresAt,
                HasCommercialExpirationClaim = lease.HasCommercialExpirationClaim,
                ServerConfirmedExpiredAt = null,
                DeviceName = lease.DeviceName,
                KeyFingerprint = Fingerprint(licenseKey)
            };

            // The new status is computed from the state just written, not reloaded from the store.
            await SaveStateCoreAsync(session, updated, cancellationToken).ConfigureAwait(false);
            return ValidateCachedState(updated, DateTimeOffset.UtcNow);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Forces an online lease refresh; with no stored activation it returns the free status without
    /// contacting the server.
    /// </summary>
    public async Task<LicenseStatus> RefreshAsync(
        LocalAccountSession session,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(session);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var state = await LoadStateCoreAsync(session, cancellationToken).ConfigureAwait(false);
            // Both activation fields are required because the refresh request authenticates with
            // them.
            if (state is null ||
                string.IsNullOrWhiteSpace(state.ActivationId) ||
                string.IsNullOrWhiteSpace(state.ActivationToken))
            {
                return LicenseStatus.Free;
            }

            return await RefreshCoreAsync(session, state, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Requests a short-lived grant that lets a companion app use this license. It returns null
    /// rather than throwing when this device holds no activation or its cached status lacks
    /// unlimited items, and it never refreshes the lease first.
    /// </summary>
    public async Task<CompanionLicenseGrant?> CreateCompanionGrantAsync(
        LocalAccountSession session,
        string targetPlatform,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentException.ThrowIfNullOrWhiteSpace(targetPlatform);
        var normalizedTarget = targetPlatform.Trim().ToLowerInvariant();
        // Comparison runs after trimming and lowercasing, so only android in any casing with
        // surrounding spaces is accepted.
        if (normalizedTarget != "android")
        {
            throw new ArgumentException("Nepodržana companion platforma.", nameof(targetPlatform));
        }

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var state = await LoadStateCoreAsync(session, cancellationToken).ConfigureAwait(false);
            // The cached check uses the local clock only, so an expired or invalid lease blocks
            // grant requests without a network call.
            if (state is null ||
                string.IsNullOrWhiteSpace(state.ActivationId) ||
                string.IsNullOrWhiteSpace(state.ActivationToken) ||
                !ValidateCachedState(state, DateTimeOffset.UtcNow).HasUnlimitedItems)
            {
                return null;
            }

            // Grant requests reuse the activation credentials and the installation id; no nonce is
            // sent and the grant is not signature-checked here, only shape-checked below.
            var response = await SendAsync<CompanionGrantResponse>(
                HttpMethod.Post,
                "api/v1/licenses/companion-grants",
                new CompanionGrantRequest(
                    state.ActivationId,
                    state.ActivationToken,
                    ProductSlug,
                    state.InstallationId,
                    normalizedTarget),
                cancellationToken).ConfigureAwait(false);

            var data = response.Body.Data ??
                       throw new InvalidDataException("Licencni server nije vratio companion grant.");
            // Grant token must be non-blank, at most 256 characters and free of control
            // characters.
            var grantToken = RequireOpaqueCredential(data.GrantToken, "grant_token", 256);
            if (!string.Equals(data.Product, ProductSlug, StringComparison.Ordinal) ||
                !string.Equals(data.TargetPlatform, normalizedTarget, StringComparison.Ordinal))
            {
                throw new InvalidDataException("Companion grant nije izdan za očekivani proizvod i platformu.");
            }

            // Expiry must lie within the window from now minus five minutes to now plus ten
            // minutes. Example at 12:00: 12:08 is accepted, 12:15 is rejected as too long-lived,
            // and 11:54 is rejected as already expired.
            if (!DateTimeOffset.TryParse(data.ExpiresAt, out var expiresAt) ||
                expiresAt <= DateTimeOffset.UtcNow - ClockSkew ||
                expiresAt > DateTimeOffset.UtcNow.AddMinutes(10))
            {
                throw new InvalidDataException("Vrijeme važenja companion granta nije ispravno.");
            }

            return new CompanionLicenseGrant(data.Product, grantToken, data.TargetPlatform, expiresAt);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Refreshes online only when needed and falls back to the cached status when the service
    /// cannot be reached.
    /// </summary>
    public async Task<LicenseStatus> RefreshIfNeededAsync(
        LocalAccountSession session,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(session);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var state = await LoadStateCoreAsync(session, cancellationToken).ConfigureAwait(false);
            if (state is null ||
                string.IsNullOrWhiteSpace(state.ActivationId) ||
                string.IsNullOrWhiteSpace(state.ActivationToken))
            {
                return LicenseStatus.Free;
            }

            var cached = ValidateCachedState(state, DateTimeOffset.UtcNow);
            // The online call is skipped only for a licensed lease with a commercial expiry claim,
            // no server-confirmed expiry, and more than 24 hours left. A null ExpiresAt makes the
            // comparison false and forces a refresh. Example: 30 hours left returns the cache,
            // while 20 hours left refreshes.
            if (cached.State == LicenseValidationState.Licensed &&
                state.HasCommercialExpirationClaim &&
                state.ServerConfirmedExpiredAt is null &&
                (cached.ExpiresAt - DateTimeOffset.UtcNow) > RefreshWindow)
            {
                return cached;
            }

            try
            {
                return await RefreshCoreAsync(session, state, cancellationToken).ConfigureAwait(false);
            }
            catch (HttpRequestException)
            {
                // Transport failures and non-success statuses other than the license error codes
                // arrive as HttpRequestException and keep the cached status.
                return cached;
            }
            catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // A cancellation not requested by the caller is treated as an HTTP timeout; caller
                // cancellation still propagates.
                return cached;
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Tells the service to release this installation's activation and then clears local activation
    /// data; with no activation it does nothing.
    /// </summary>
    public async Task DeactivateAsync(
        LocalAccountSession session,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(session);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var state = await LoadStateCoreAsync(session, cancellationToken).ConfigureAwait(false);
            if (state is null ||
                string.IsNullOrWhiteSpace(state.ActivationId) ||
                string.IsNullOrWhiteSpace(state.ActivationToken))
            {
                return;
            }

            // Any failure here throws before the save below, so the local activation survives a
            // failed deactivation. The response body is deserialized but not inspected.
            await SendAsync<DeactivateResponse>(
                HttpMethod.Post,
                "api/v1/licenses/deactivate",
                new DeactivateRequest(state.ActivationId, state.ActivationToken, ProductSlug, state.InstallationId),
                cancellationToken).ConfigureAwait(false);

            // Only clear local entitlement after a successful hub response.
            await SaveStateCoreAsync(session, state.ClearActivation(), cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Shared refresh path; callers must already hold the gate. It maps the expired and suspended
    /// server errors to persisted terminal states, and every other exception propagates.
    /// </summary>
    private async Task<LicenseStatus> RefreshCoreAsync(
        LocalAccountSession session,
        LicenseState state,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(state.ActivationId) || string.IsNullOrWhiteSpace(state.ActivationToken))
        {
            return LicenseStatus.Free;
        }

        var nonce = CreateNonce();
        var request = new RefreshRequest(
            state.ActivationId,
            state.ActivationToken,
            ProductSlug,
            state.InstallationId,
            NormalizeDeviceName(_deviceName()),
            _platform,
            NormalizeVersion(_clientVersion()),
            nonce);

        try
        {
            var response = await SendAsync<RefreshResponse>(
                HttpMethod.Post,
                "api/v1/licenses/refresh",
                request,
                cancellationToken).ConfigureAwait(false);

            var data = response.Body.Data ?? throw new InvalidDataException("Licencni server je vratio prazan odgovor.");
            var trustedNow = Max(state.MaximumObservedUtc, response.ServerDate ?? DateTimeOffset.UtcNow);
            var lease = ValidateLease(data.Lease.Token, nonce, trustedNow);
            // Activation token and key fingerprint are kept from the existing state because the
            // refresh response does not carry them.
            var updated = state with
            {
                ActivationId = data.ActivationId,
                LeaseToken = data.Lease.Token,
                ExpiresAt = data.Lease.ExpiresAt,
                GraceUntil = data.Lease.GraceUntil,
                MaximumObservedUtc = trustedNow,
                LastOnlineValidationUtc = DateTimeOffset.UtcNow,
                LicenseExpiresAt = lease.LicenseExpiresAt,
                HasCommercialExpirationClaim = lease.HasCommercialExpirationClaim,
                ServerConfirmedExpiredAt = null,
                DeviceName = lease.DeviceName
            };
            await SaveStateCoreAsync(session, updated, cancellationToken).ConfigureAwait(false);
            return ValidateCachedState(updated, DateTimeOffset.UtcNow);
        }
        catch (LicenseActivationException exception) when (exception.Code is "license_expired" or "license_suspended")
        {
            // "expired" means the signed lease window ended; it does not mean
            // the purchased PRITABEX Pro term ended. Only the server's explicit
            // license_expired error may expire the durable commercial clock.
            var confirmedExpiration = exception.Code == "license_expired"
                ? exception.LicenseExpiresAt ?? state.LicenseExpiresAt ?? DateTimeOffset.UtcNow
                : (DateTimeOffset?)null;
            // Activation credentials are kept so a later refresh can retry. A suspension moves the
            // lease and grace ends to the Unix epoch so cached checks see them as past, and it
            // leaves the commercial expiry unchanged. An expiry pins all three to the confirmed
            // date.
            var terminalState = state with
            {
                ExpiresAt = confirmedExpiration ?? DateTimeOffset.UnixEpoch,
                GraceUntil = confirmedExpiration ?? DateTimeOffset.UnixEpoch,
                MaximumObservedUtc = Max(state.MaximumObservedUtc, exception.ServerDate ?? DateTimeOffset.UtcNow),
                LicenseExpiresAt = confirmedExpiration ?? state.LicenseExpiresAt,
                HasCommercialExpirationClaim = true,
                ServerConfirmedExpiredAt = confirmedExpiration ?? state.ServerConfirmedExpiredAt
            };
            await SaveStateCoreAsync(session, terminalState, cancellationToken).ConfigureAwait(false);
            // A suspension reports no capabilities and the Invalid state, while an expiry reports
            // the Expired state with the unlimited-items capability listed.
            var capabilities = exception.Code == "license_suspended" ? [] : new[] { UnlimitedItemsCapability };
            return new LicenseStatus(
                exception.Code == "license_expired" ? LicenseValidationState.Expired : LicenseValidationState.Invalid,
                false,
                terminalState.ExpiresAt,
                terminalState.GraceUntil,
                state.DeviceName,
                state.KeyFingerprint,
                terminalState.LicenseExpiresAt,
                true,
                capabilities);
        }
    }

    /// <summary>
    /// Verifies a three-part signed lease token and returns its checked claims. The signature is
    /// checked before any JSON is parsed, then header and payload fields must match fixed values,
    /// and time claims are range-checked against the trusted clock.
    /// </summary>
    private ValidatedLease ValidateLease(string token, string? expectedNonce, DateTimeOffset trustedNow)
    {
        // Token length is measured in characters against the 16 KiB limit before any decoding
        // work.
        if (string.IsNullOrWhiteSpace(token) || token.Length > MaximumLeaseBytes)
        {
            throw new InvalidDataException("Licencni lease nije ispravan.");
        }

        var parts = token.Split('.');
        if (parts.Length != 3 || parts.Any(string.IsNullOrWhiteSpace))
        {
            throw new InvalidDataException("Licencni lease nema ispravan format.");
        }

        // Signed bytes are the ASCII text of the first two parts joined by a dot, exactly as they
        // appear in the token.
        var signedPayload = System.Text.Encoding.ASCII.GetBytes($"{parts[0]}.{parts[1]}");
        var signature = DecodeBase64Url(parts[2], 64);
        try
        {
            // Ed25519 verification uses BouncyCastle with the pinned key. The length check rejects
            // signatures that decode to fewer than 64 bytes, because DecodeBase64Url only caps the
            // maximum.
            var verifier = new Ed25519Signer();
            verifier.Init(false, new Ed25519PublicKeyParameters(_publicKey, 0));
            verifier.BlockUpdate(signedPayload, 0, signedPayload.Length);
            if (signature.Length != 64 || !verifier.VerifySignature(signature))
            {
                throw new CryptographicException("Potpis licence nije ispravan.");
            }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(signedPayload);
            CryptographicOperations.ZeroMemory(signature);
        }

        // Header is limited to 2 KiB decoded and the payload to 16 KiB; both are parsed only after
        // the signature check passed.
        using var header = JsonDocument.Parse(DecodeBase64Url(parts[0], 2048));
        using var document = JsonDocument.Parse(DecodeBase64Url(parts[1], MaximumLeaseBytes));
        var root = header.RootElement;
        var payload = document.RootElement;
        // Each listed field must be a JSON string equal to its expected value. The platform must
        // equal the normalized platform given to the constructor.
        if (GetRequiredString(root, "alg") != "EdDSA" ||
            GetRequiredString(root, "typ") != "NOVA-LICENSE-LEASE" ||
            GetRequiredString(root, "kid") != ExpectedKeyId ||
            GetRequiredString(payload, "iss") != ExpectedIssuer ||
            GetRequiredString(payload, "product") != ProductSlug ||
            GetRequiredString(payload, "plan") != "licensed" ||
            GetRequiredString(payload, "activation_mode") != "device" ||
            GetRequiredString(payload, "platform") != _platform)
        {
            throw new InvalidDataException("Licenca nije izdana za ovaj PRITABEX klijent.");
        }

        // A device lease must not bind to an IP or host; the properties may be absent or null, and
        // any other value rejects the lease.
        if ((payload.TryGetProperty("bound_ip", out var boundIp) && boundIp.ValueKind != JsonValueKind.Null) ||
            (payload.TryGetProperty("bound_hostname", out var boundHost) && boundHost.ValueKind != JsonValueKind.Null))
        {
            throw new InvalidDataException("Uređajska licenca sadrži neočekivano vezivanje servera.");
        }

        // A null expected nonce skips this check: ValidateCachedState re-reads a lease whose nonce
        // was checked when it arrived.
        if (expectedNonce is not null && GetRequiredString(payload, "nonce") != expectedNonce)
        {
            throw new CryptographicException("Odgovor licencnog servera nije povezan sa zahtjevom.");
        }

        // Time claims are integer Unix seconds; a missing or non-integer value throws through
        // GetRequiredInt64.
        var issuedAt = DateTimeOffset.FromUnixTimeSeconds(GetRequiredInt64(payload, "iat"));
        var notBefore = DateTimeOffset.FromUnixTimeSeconds(GetRequiredInt64(payload, "nbf"));
        var expiresAt = DateTimeOffset.FromUnixTimeSeconds(GetRequiredInt64(payload, "exp"));
        var graceUntil = DateTimeOffset.FromUnixTimeSeconds(GetRequiredInt64(payload, "grace_until"));
        // Absent property gives no expiry and a false claim flag; an explicit null gives no expiry
        // but a true flag; a number gives that time; any other type throws.
        var hasLicenseExpiry = payload.TryGetProperty("license_expires_at", out var rawLicenseExpiry);
        DateTimeOffset? licenseExpiresAt = hasLicenseExpiry
            ? rawLicenseExpiry.ValueKind switch
            {
                JsonValueKind.Number when rawLicenseExpiry.TryGetInt64(out var value) =>
                    DateTimeOffset.FromUnixTimeSeconds(value),
                JsonValueKind.Null => null,
                _ => throw new InvalidDataException("Datum isteka kupljene licence nije ispravan.")
            }
            : null;

        // Issue and not-before may be at most five minutes past trusted time. Expiry must follow
        // issue, grace must fall within 120 days after expiry, and a commercial expiry may not
        // precede lease expiry. Example: expiry on day 0 allows grace through day 120, while day
        // 121 is rejected.
        if (issuedAt > trustedNow + ClockSkew ||
            notBefore > trustedNow + ClockSkew ||
            expiresAt <= issuedAt ||
            graceUntil < expiresAt ||
            graceUntil > expiresAt.AddDays(120) ||
            licenseExpiresAt is not null && licenseExpiresAt.Value < expiresAt)
        {
            throw new InvalidDataException("Vrijeme važenja licence nije ispravno.");
        }

        // Capabilities must be present as an array; blank or null entries are dropped and
        // duplicates removed by ordinal comparison.
        var capabilities = payload.GetProperty("capabilities").EnumerateArray()
            .Select(value => value.GetString())
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Cast<string>()
            .Distinct(StringComparer.Ordinal)
            .ToArray();

        return new ValidatedLease(
            expiresAt,
            graceUntil,
            GetRequiredString(payload, "device_name"),
            capabilities,
            licenseExpiresAt,
            hasLicenseExpiry);
    }

    /// <summary>
    /// Posts a JSON body to a path under the pinned base address and returns the deserialized body
    /// with the server Date header. Responses with status 401, 403 or 422 become
    /// LicenseActivationException.
    /// </summary>
    private async Task<HttpResult<TResponse>> SendAsync<TResponse>(
        HttpMethod method,
        string relativePath,
        object body,
        CancellationToken cancellationToken)
    {
        // Relative path resolution uses standard URI rules against the pinned base address.
        using var request = new HttpRequestMessage(method, new Uri(_baseUri, relativePath))
        {
            Content = JsonContent.Create(body, options: JsonOptions)
        };
        // Do not propagate locally installed TLS certificates, HTTP headers or
        // client identifiers for abuse prevention. The endpoint is already
        // pinned to the official HTTPS origin by the manager constructor.
        request.Headers.Accept.ParseAdd("application/json");

        // Reading only headers first lets the size checks reject a large body before it is
        // buffered.
        using var response = await _httpClient.SendAsync(
            request,
            HttpCompletionOption.ResponseHeadersRead,
            cancellationToken).ConfigureAwait(false);
        // A missing Content-Length compares as false and passes here; the streaming limit still
        // applies.
        if (response.Content.Headers.ContentLength > MaximumResponseBytes)
        {
            throw new InvalidDataException("Odgovor licencnog servera je prevelik.");
        }

        var responseBytes = await ReadBoundedResponseAsync(response.Content, cancellationToken).ConfigureAwait(false);
        try
        {
            // These statuses carry a structured license error, so they are mapped before
            // EnsureSuccessStatusCode would turn them into HttpRequestException.
            if (response.StatusCode is System.Net.HttpStatusCode.Unauthorized or
                System.Net.HttpStatusCode.Forbidden or System.Net.HttpStatusCode.UnprocessableEntity)
            {
                throw CreateLicenseActivationException(responseBytes, response.Headers.Date);
            }

            // Remaining failure statuses throw HttpRequestException, which RefreshIfNeededAsync
            // treats as offline.
            response.EnsureSuccessStatusCode();
            var result = JsonSerializer.Deserialize<TResponse>(responseBytes, JsonOptions)
                         ?? throw new InvalidDataException("Licencni server je vratio prazan odgovor.");
            return new HttpResult<TResponse>(result, response.Headers.Date);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(responseBytes);
        }
    }

    /// <summary>
    /// Builds the exception for a license error response, keeping the server's error code and Date
    /// header for RefreshCoreAsync.
    /// </summary>
    private static LicenseActivationException CreateLicenseActivationException(
        byte[] responseBytes,
        DateTimeOffset? serverDate)
    {
        try
        {
            var failure = JsonSerializer.Deserialize<ErrorResponse>(responseBytes, JsonOptions);
            // Only license_expired carries the server's commercial expiry date; other codes keep
            // the code with no date. A body without an error object yields a null code, which
            // RefreshCoreAsync's filter does not catch.
            return failure?.Error?.Code == "license_expired"
                ? new LicenseActivationException(
                    "PRITABEX Pro licenca je istekla. Produžite licencu u Licencnom portalu.",
                    failure.Error.Code,
                    failure.Error.LicenseExpiresAt,
                    serverDate)
                : new LicenseActivationException(
                    "Licenca nije važeća ili je dostignut broj dopuštenih uređaja.",
                    failure?.Error?.Code,
                    null,
                    serverDate);
        }
        catch (JsonException)
        {
            // An unparsable error body still yields a license exception, with a null code so no
            // terminal state is written.
            return new LicenseActivationException(
                "Licenca nije važeća ili je dostignut broj dopuštenih uređaja.",
                null,
                null,
                serverDate);
        }
    }

    /// <summary>
    /// Copies the response stream in 8 KiB chunks and throws once the total would exceed 64 KiB.
    /// Example: with 61,440 bytes stored, another 8,192-byte read would reach 69,632 and throws,
    /// while exactly 65,536 is allowed.
    /// </summary>
    private static async Task<byte[]> ReadBoundedResponseAsync(
        HttpContent content,
        CancellationToken cancellationToken)
    {
        await using var input = await content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        using var output = new MemoryStream();
        var buffer = new byte[8192];
        try
        {
            while (true)
            {
                var read = await input.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
                if (read == 0)
                {
                    return output.ToArray();
                }

                // The check runs before writing, so the stream never holds more than the limit.
                if (output.Length + read > MaximumResponseBytes)
                {
                    throw new InvalidDataException("Odgovor licencnog servera je prevelik.");
                }

                output.Write(buffer, 0, read);
            }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(buffer);
            // ToArray has already copied the data before this finally block runs, so zeroing the
            // stream's internal buffer leaves the returned array intact; the caller zeroes that
            // copy.
            if (output.TryGetBuffer(out var outputBuffer) && outputBuffer.Array is not null)
            {
                CryptographicOperations.ZeroMemory(outputBuffer.Array.AsSpan(0, outputBuffer.Count));
            }
        }
    }

    /// <summary>
    /// Loads and decrypts the stored state for the session's account, returning null when nothing
    /// is stored. Decryption removes the vault layer first and the device layer second, the reverse
    /// of SaveStateCoreAsync.
    /// </summary>
    private async Task<LicenseState?> LoadStateCoreAsync(
        LocalAccountSession session,
        CancellationToken cancellationToken)
    {
        byte[] vaultKey = session.CopyVaultKey();
        byte[]? deviceProtectedState = null;
        byte[]? plaintext = null;
        try
        {
            var encrypted = await _store.LoadLicenseStateAsync(
                session.AccountId,
                vaultKey,
                cancellationToken).ConfigureAwait(false);
            if (encrypted is null)
            {
                return null;
            }

            // Account id and purpose take part in unprotecting, so state saved for another account
            // or purpose fails to decrypt.
            deviceProtectedState = _protector.UnprotectVaultPayload(
                vaultKey,
                encrypted,
                session.AccountId,
                StatePurpose);
            plaintext = _deviceProtector.Unprotect(session.AccountId, deviceProtectedState);

            var state = JsonSerializer.Deserialize<LicenseState>(plaintext, JsonOptions)
                        ?? throw new InvalidDataException("Šifrirano stanje licence je prazno.");
            // Only version 1 with a non-empty installation id is accepted; anything else throws
            // InvalidDataException, which GetStatusAsync turns into a free status.
            if (state.Version != 1 || state.InstallationId == Guid.Empty)
            {
                throw new InvalidDataException("Verzija stanja licence nije podržana.");
            }

            return state;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(vaultKey);
            if (plaintext is not null)
            {
                CryptographicOperations.ZeroMemory(plaintext);
            }
            if (deviceProtectedState is not null)
            {
                CryptographicOperations.ZeroMemory(deviceProtectedState);
            }
        }
    }

    /// <summary>
    /// Serializes, device-protects, vault-encrypts and stores the state; this layer order must stay
    /// the mirror of LoadStateCoreAsync.
    /// </summary>
    private async Task SaveStateCoreAsync(
        LocalAccountSession session,
        LicenseState state,
        CancellationToken cancellationToken)
    {
        byte[] vaultKey = session.CopyVaultKey();
        byte[] plaintext = JsonSerializer.SerializeToUtf8Bytes(state, JsonOptions);
        byte[]? deviceProtectedState = null;
        try
        {
            // The session's vault key copy is zeroed in the finally block whether or not the store
            // write succeeds.
            deviceProtectedState = _deviceProtector.Protect(session.AccountId, plaintext);
            var encrypted = _protector.ProtectVaultPayload(
                vaultKey,
                deviceProtectedState,
                session.AccountId,
                StatePurpose);
            await _store.SaveLicenseStateAsync(
                session.AccountId,
                vaultKey,
                encrypted,
                cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(vaultKey);
            CryptographicOperations.ZeroMemory(plaintext);
            if (deviceProtectedState is not null)
            {
                CryptographicOperations.ZeroMemory(deviceProtectedState);
            }
        }
    }

    /// <summary>
    /// 24 random bytes encode to exactly 32 base64 characters with no padding, and the character
    /// swaps make the nonce URL-safe.
    /// </summary>
    private static string CreateNonce()
        => Convert.ToBase64String(RandomNumberGenerator.GetBytes(24))
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');

    /// <summary>
    /// Blank names become a fixed default; others are trimmed and cut to 120 characters.
    /// </summary>
    private static string NormalizeDeviceName(string value)
    {
        var normalized = string.IsNullOrWhiteSpace(value) ? "PRITABEX uređaj" : value.Trim();
        return normalized.Length > 120 ? normalized[..120] : normalized;
    }

    /// <summary>
    /// Keeps only ASCII letters, digits and the characters dot, dash, plus and underscore,
    /// truncated to 64 characters, and falls back to "1.0.0" when nothing remains. Example: "2.1.0
    /// (beta)" becomes "2.1.0beta".
    /// </summary>
    private static string NormalizeVersion(string value)
    {
        var normalized = new string(value.Where(character =>
            char.IsAsciiLetterOrDigit(character) || character is '.' or '-' or '+' or '_').ToArray());
        return string.IsNullOrWhiteSpace(normalized) ? "1.0.0" : normalized[..Math.Min(64, normalized.Length)];
    }

    /// <summary>
    /// Short identifier for the key: the first 6 bytes of its SHA-256 hash as 12 uppercase hex
    /// characters. The key is hashed exactly as passed, without trimming.
    /// </summary>
    private static string Fingerprint(string licenseKey)
    {
        var hash = SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(licenseKey));
        try
        {
            return Convert.ToHexString(hash.AsSpan(0, 6));
        }
        finally
        {
            CryptographicOperations.ZeroMemory(hash);
        }
    }

    /// <summary>
    /// Decodes base64url text with a size cap. The pre-check allows twice the byte limit in
    /// characters, which exceeds the four-thirds growth of base64; the decoded length is checked
    /// exactly afterwards.
    /// </summary>
    private static byte[] DecodeBase64Url(string value, int maximumBytes)
    {
        if (value.Length > maximumBytes * 2)
        {
            throw new InvalidDataException("Kodirani dio licence je prevelik.");
        }

        var normalized = value.Replace('-', '+').Replace('_', '/');
        // Restores padding to a multiple of four. Example: 86 characters leave remainder 2 and get
        // two equals signs; remainder 1 is invalid and makes FromBase64String throw
        // FormatException.
        normalized += new string('=', (4 - normalized.Length % 4) % 4);
        var bytes = Convert.FromBase64String(normalized);
        if (bytes.Length > maximumBytes)
        {
            CryptographicOperations.ZeroMemory(bytes);
            throw new InvalidDataException("Dekodirani dio licence je prevelik.");
        }

        return bytes;
    }

    /// <summary>
    /// Returns a property that must exist and be a JSON string; numbers, nulls and missing
    /// properties throw InvalidDataException.
    /// </summary>
    private static string GetRequiredString(JsonElement element, string name)
    {
        if (!element.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.String)
        {
            throw new InvalidDataException($"Nedostaje polje licence: {name}.");
        }

        return value.GetString() ?? throw new InvalidDataException($"Nedostaje polje licence: {name}.");
    }

    /// <summary>
    /// Checks a server-issued token for presence, length and absence of control characters, and
    /// returns it unchanged.
    /// </summary>
    private static string RequireOpaqueCredential(string? value, string name, int maximumLength)
    {
        if (string.IsNullOrWhiteSpace(value) ||
            value.Length > maximumLength ||
            value.Any(char.IsControl))
        {
            throw new InvalidDataException($"Licencni server je vratio neispravno polje: {name}.");
        }

        return value;
    }

    /// <summary>
    /// Returns a required property that must be an integer in Int64 range; fractional or
    /// out-of-range numbers throw InvalidDataException.
    /// </summary>
    private static long GetRequiredInt64(JsonElement element, string name)
    {
        return element.TryGetProperty(name, out var value) && value.TryGetInt64(out var result)
               ? result
               : throw new InvalidDataException($"Nedostaje vrijeme licence: {name}.");
    }

    /// <summary>
    /// Returns the later of the two times, treating null as absent. Example: null and 10:00 give
    /// 10:00; 11:00 and 10:00 give 11:00.
    /// </summary>
    private static DateTimeOffset Max(DateTimeOffset? left, DateTimeOffset right)
        => left is null || left.Value <= right ? right : left.Value;

    /// <summary>
    /// Persisted license cache, serialized as JSON and encrypted. ClearActivation keeps the
    /// installation id, version and time anchor, so reactivation reports the same installation and
    /// the anchor never moves back.
    /// </summary>
    private sealed record LicenseState
    {
        public int Version { get; init; } = 1;
        public required Guid InstallationId { get; init; }
        public string? ActivationId { get; init; }
        public string? ActivationToken { get; init; }
        public string? LeaseToken { get; init; }
        public DateTimeOffset? ExpiresAt { get; init; }
        public DateTimeOffset? GraceUntil { get; init; }
        /// <summary>
        /// Highest trusted time seen; every write in this class either keeps it or raises it.
        /// </summary>
        public DateTimeOffset? MaximumObservedUtc { get; init; }
        public DateTimeOffset? LastOnlineValidationUtc { get; init; }
        public DateTimeOffset? LicenseExpiresAt { get; init; }
        /// <summary>
        /// True once a lease includes the license expiry property, even as null, or after a server
        /// expiry or suspension error.
        /// </summary>
        public bool HasCommercialExpirationClaim { get; init; }
        public DateTimeOffset? ServerConfirmedExpiredAt { get; init; }
        public string? DeviceName { get; init; }
        public string? KeyFingerprint { get; init; }

        /// <summary>
        /// New state with a random installation id and default version 1.
        /// </summary>
        public static LicenseState CreateNew() => new() { InstallationId = Guid.NewGuid() };

        /// <summary>
        /// Removes all activation, lease and expiry data, leaving only identity and the time
        /// anchor.
        /// </summary>
        public LicenseState ClearActivation() => this with
        {
            ActivationId = null,
            ActivationToken = null,
            LeaseToken = null,
            ExpiresAt = null,
            GraceUntil = null,
            LicenseExpiresAt = null,
            HasCommercialExpirationClaim = false,
            ServerConfirmedExpiredAt = null,
            LastOnlineValidationUtc = null,
            DeviceName = null,
            KeyFingerprint = null
        };
    }

    /// <summary>
    /// Deserialized body paired with the response Date header, which the callers feed into the
    /// trusted-time calculation.
    /// </summary>
    private sealed record HttpResult<T>(T Body, DateTimeOffset? ServerDate);

    /// <summary>
    /// Request bodies use explicit snake_case names, which override the camelCase naming from the
    /// web defaults.
    /// </summary>
    private sealed record ActivateRequest(
        [property: JsonPropertyName("license_key")] string LicenseKey,
        [property: JsonPropertyName("product")] string Product,
        [property: JsonPropertyName("installation_id")] Guid InstallationId,
        [property: JsonPropertyName("device_name")] string DeviceName,
        [property: JsonPropertyName("platform")] string Platform,
        [property: JsonPropertyName("client_version")] string ClientVersion,
        [property: JsonPropertyName("nonce")] string Nonce);

    private sealed record RefreshRequest(
        [property: JsonPropertyName("activation_id")] string ActivationId,
        [property: JsonPropertyName("activation_token")] string ActivationToken,
        [property: JsonPropertyName("product")] string Product,
        [property: JsonPropertyName("installation_id")] Guid InstallationId,
        [property: JsonPropertyName("device_name")] string DeviceName,
        [property: JsonPropertyName("platform")] string Platform,
        [property: JsonPropertyName("client_version")] string ClientVersion,
        [property: JsonPropertyName("nonce")] string Nonce);

    private sealed record DeactivateRequest(
        [property: JsonPropertyName("activation_id")] string ActivationId,
        [property: JsonPropertyName("activation_token")] string ActivationToken,
        [property: JsonPropertyName("product")] string Product,
        [property: JsonPropertyName("installation_id")] Guid InstallationId);

    /// <summary>
    /// Non-nullable properties in these response records are not enforced by the serializer, so
    /// missing fields can arrive as null.
    /// </summary>
    private sealed record ActivationResponse([property: JsonPropertyName("data")] ActivationData? Data);

    private sealed record CompanionGrantRequest(
        [property: JsonPropertyName("activation_id")] string ActivationId,
        [property: JsonPropertyName("activation_token")] string ActivationToken,
        [property: JsonPropertyName("product")] string Product,
        [property: JsonPropertyName("installation_id")] Guid InstallationId,
        [property: JsonPropertyName("target_platform")] string TargetPlatform);

    private sealed record CompanionGrantResponse(
        [property: JsonPropertyName("data")] CompanionGrantData? Data);

    private sealed record CompanionGrantData(
        [property: JsonPropertyName("grant_token")] string? GrantToken,
        [property: JsonPropertyName("product")] string? Product,
        [property: JsonPropertyName("target_platform")] string? TargetPlatform,
        [property: JsonPropertyName("expires_at")] string? ExpiresAt);

    /// <summary>
    /// Activation payload: the activation identity and credential plus the lease, whose token is
    /// verified before use.
    /// </summary>
    private sealed record ActivationData(
        [property: JsonPropertyName("activation_id")] string ActivationId,
        [property: JsonPropertyName("activation_token")] string ActivationToken,
        [property: JsonPropertyName("lease")] LeaseResponse Lease);

    private sealed record RefreshResponse([property: JsonPropertyName("data")] RefreshData? Data);

    /// <summary>
    /// A refresh returns the activation id and a new lease, but no new activation token.
    /// </summary>
    private sealed record RefreshData(
        [property: JsonPropertyName("activation_id")] string ActivationId,
        [property: JsonPropertyName("lease")] LeaseResponse Lease);

    /// <summary>
    /// Lease envelope; only the token, expiry and grace fields are read by the code in this class.
    /// </summary>
    private sealed record LeaseResponse(
        [property: JsonPropertyName("token")] string Token,
        [property: JsonPropertyName("expires_at")] DateTimeOffset ExpiresAt,
        [property: JsonPropertyName("grace_until")] DateTimeOffset GraceUntil,
        [property: JsonPropertyName("key_id")] string KeyId,
        [property: JsonPropertyName("algorithm")] string Algorithm);

    /// <summary>
    /// Deactivation success is decided by the HTTP status; this payload is only deserialized.
    /// </summary>
    private sealed record DeactivateResponse([property: JsonPropertyName("data")] DeactivateData? Data);

    private sealed record DeactivateData(
        [property: JsonPropertyName("deactivated")] bool Deactivated);

    /// <summary>
    /// Error body read by CreateLicenseActivationException; its expiry is used only for the
    /// license_expired code.
    /// </summary>
    private sealed record ErrorResponse([property: JsonPropertyName("error")] ErrorData? Error);

    private sealed record ErrorData(
        [property: JsonPropertyName("code")] string? Code,
        [property: JsonPropertyName("message")] string? Message,
        [property: JsonPropertyName("license_expires_at")] DateTimeOffset? LicenseExpiresAt);

    /// <summary>
    /// Claims extracted from a verified lease token, with times converted from Unix seconds.
    /// </summary>
    private sealed record ValidatedLease(
        DateTimeOffset ExpiresAt,
        DateTimeOffset GraceUntil,
        string DeviceName,
        IReadOnlyList<string> Capabilities,
        DateTimeOffset? LicenseExpiresAt,
        bool HasCommercialExpirationClaim);
}
