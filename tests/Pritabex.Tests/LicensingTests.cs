using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using Pritabex.Application.Accounts;
using Pritabex.Application.Licensing;
using Pritabex.Security;

namespace Pritabex.Tests;

public class LicensingTests
{
    private static readonly Ed25519PrivateKeyParameters LeaseKey = new(new SecureRandom());
    private static readonly DateTimeOffset Now = DateTimeOffset.UtcNow;

    private sealed class MemoryLicenseStore : ILicenseStateStore
    {
        private ProtectedPayload? _state;

        public Task<ProtectedPayload?> LoadLicenseStateAsync(Guid accountId, ReadOnlyMemory<byte> vaultKey, CancellationToken cancellationToken = default) =>
            Task.FromResult(_state);

        public Task SaveLicenseStateAsync(Guid accountId, ReadOnlyMemory<byte> vaultKey, ProtectedPayload state, CancellationToken cancellationToken = default)
        {
            _state = state;
            return Task.CompletedTask;
        }
    }

    /// <summary>Answers as the license server would: a signed lease on activation, else the given reply.</summary>
    private sealed class LicenseServer(TimeSpan exp, TimeSpan grace, DateTimeOffset? date = null) : HttpMessageHandler
    {
        public HttpResponseMessage? NextReply { get; set; }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            if (NextReply is not null) return NextReply;
            using var body = JsonDocument.Parse(await request.Content!.ReadAsStringAsync(cancellationToken));
            var token = SignLease(body.RootElement.GetProperty("nonce").GetString()!, Now + exp, Now + grace);
            var json = $$"""{"data":{"activation_id":"act-1","activation_token":"tok-1","lease":{"token":"{{token}}","expires_at":"{{Now + exp:O}}","grace_until":"{{Now + grace:O}}","key_id":"production-2026-09","algorithm":"EdDSA"} } }""";
            var response = new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
            response.Headers.Date = date;
            return response;
        }
    }

    private static string Url(string json) => Convert.ToBase64String(Encoding.UTF8.GetBytes(json)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static string SignLease(string nonce, DateTimeOffset exp, DateTimeOffset grace)
    {
        var issued = (exp < Now ? exp : Now).AddHours(-1).ToUnixTimeSeconds();
        var signed = Url("""{"alg":"EdDSA","typ":"NOVA-LICENSE-LEASE","kid":"production-2026-09"}""") + "." + Url(
            $$"""{"iss":"https://license.vendor.example","product":"pritabex-pro","plan":"licensed","activation_mode":"device","platform":"windows","nonce":"{{nonce}}","iat":{{issued}},"nbf":{{issued}},"exp":{{exp.ToUnixTimeSeconds()}},"grace_until":{{grace.ToUnixTimeSeconds()}},"license_expires_at":{{exp.AddDays(30).ToUnixTimeSeconds()}},"capabilities":["vault.unlimited_items"],"device_name":"Radni PC"}""");
        var signer = new Ed25519Signer();
        signer.Init(true, LeaseKey);
        var bytes = Encoding.ASCII.GetBytes(signed);
        signer.BlockUpdate(bytes, 0, bytes.Length);
        return signed + "." + Convert.ToBase64String(signer.GenerateSignature()).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    private static (LicenseManager Manager, LocalAccountSession Session) Create(LicenseServer server) => (
        new LicenseManager(new MemoryLicenseStore(), new VaultKeyProtector(), new HttpClient(server),
            new Uri("https://license.vendor.example/"), Convert.ToBase64String(LeaseKey.GeneratePublicKey().GetEncoded()),
            "windows", () => "Radni PC"),
        new LocalAccountSession(Guid.NewGuid(), new LocalAccountProfile("Ana", "ana@example.com"), RandomNumberGenerator.GetBytes(32)));

    [Theory]
    [InlineData(48, 96, LicenseValidationState.Licensed, true)]
    [InlineData(-1, 24, LicenseValidationState.OfflineGrace, true)]
    [InlineData(-2, -1, LicenseValidationState.RequiresOnlineValidation, false)]
    public async Task CachedLeaseIsJudgedByExpiryAndGrace(int expHours, int graceHours, LicenseValidationState state, bool unlimited)
    {
        var (manager, session) = Create(new LicenseServer(TimeSpan.FromHours(expHours), TimeSpan.FromHours(graceHours)));
        Assert.Equal(LicenseValidationState.Free, (await manager.GetStatusAsync(session)).State);

        await manager.ActivateAsync(session, "KEY-1234");
        var status = await manager.GetStatusAsync(session);

        Assert.Equal((state, unlimited), (status.State, status.HasUnlimitedItems));
    }

    [Fact]
    public async Task ClockMovedBackDoesNotExtendTheLease()
    {
        // The server's date is ten days ahead, so the local clock is behind the time already seen.
        var (manager, session) = Create(new LicenseServer(TimeSpan.FromDays(5), TimeSpan.FromDays(8), Now.AddDays(10)));

        var status = await manager.ActivateAsync(session, "KEY-1234");

        Assert.Equal(LicenseValidationState.RequiresOnlineValidation, status.State);
        Assert.False(status.HasUnlimitedItems);
    }

    [Fact]
    public async Task ServerConfirmedExpiryStaysExpired()
    {
        var server = new LicenseServer(TimeSpan.FromHours(2), TimeSpan.FromDays(3));
        var (manager, session) = Create(server);
        var activated = await manager.ActivateAsync(session, "KEY-1234");
        server.NextReply = new HttpResponseMessage(HttpStatusCode.Forbidden)
        {
            Content = new StringContent($$"""{"error":{"code":"license_expired","license_expires_at":"{{Now.AddDays(-1):O}}"} }""")
        };

        var refreshed = await manager.RefreshAsync(session);
        var cached = await manager.GetStatusAsync(session);

        Assert.Equal(LicenseValidationState.Expired, refreshed.State);
        Assert.Equal(activated.KeyFingerprint, refreshed.KeyFingerprint);
        Assert.Equal((LicenseValidationState.Expired, false), (cached.State, cached.HasUnlimitedItems));
    }
}
