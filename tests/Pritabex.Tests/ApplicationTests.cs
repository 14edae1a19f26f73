using System.Security.Cryptography;
using System.Text.Json;
using Pritabex.Application.Accounts;
using Pritabex.Application.Licensing;
using Pritabex.Application.Security;
using Pritabex.Application.Sync;
using Pritabex.Application.Vaults;
using Pritabex.Domain;
using Pritabex.Security;

namespace Pritabex.Tests;

public class ApplicationTests
{
    private static LoginItem Login(string title, string password, int hoursAgo = 0, bool favorite = false) => new()
    {
        Title = title, Username = "ana", Password = password, IsFavorite = favorite,
        UpdatedAt = DateTimeOffset.UtcNow.AddHours(-hoursAgo)
    };

    [Fact]
    public void ListQueryFiltersByTypeAndSecurityThenSorts()
    {
        var weak = Login("beta", "abc", hoursAgo: 1);
        var strong = Login("Alfa", "Jaka#Lozinka2026", hoursAgo: 5, favorite: true);
        var note = new SecureNoteItem { Title = "Bilješka", Content = "x" };
        VaultItem[] items = [weak, strong, note];
        var weakIds = new HashSet<Guid> { weak.Id, note.Id };
        var none = new HashSet<Guid>();

        var weakLogins = VaultItemListQuery.Apply(items, VaultItemType.Login, VaultSecurityFilter.Weak,
            VaultItemSortMode.UpdatedNewest, weakIds, none, none, new Dictionary<Guid, long>());
        var healthy = VaultItemListQuery.Apply(items, null, VaultSecurityFilter.LocallyHealthy,
            VaultItemSortMode.TitleAscending, weakIds, none, none, new Dictionary<Guid, long>());
        var byUse = VaultItemListQuery.Apply(items, VaultItemType.Login, VaultSecurityFilter.All,
            VaultItemSortMode.MostUsed, weakIds, none, none, new Dictionary<Guid, long> { [strong.Id] = 3 });
        var byTitle = VaultItemListQuery.Apply(items, VaultItemType.Login, VaultSecurityFilter.All,
            VaultItemSortMode.TitleAscending, weakIds, none, none, new Dictionary<Guid, long>());

        Assert.Equal([weak], weakLogins);
        Assert.Equal([strong], healthy);
        Assert.Equal([strong, weak], byUse);
        Assert.Equal([strong, weak], byTitle);
    }

    [Fact]
    public void LocalAuditFindsWeakAndReusedPasswords()
    {
        var items = new VaultItem[]
        {
            Login("Banka", "abc"),
            Login("Pošta", "Jaka#Lozinka2026"),
            Login("Forum", "Jaka#Lozinka2026"),
            Login("Obrisana", "abc") with { IsDeleted = true }
        };

        var result = VaultSecurityAnalyzer.Analyze(items);

        var weak = Assert.Single(result.WeakFindings);
        Assert.Equal("Banka", weak.ItemTitle);
        Assert.Equal(PasswordWeakness.TooShort | PasswordWeakness.MissingUppercase |
            PasswordWeakness.MissingDigit | PasswordWeakness.MissingSymbol, weak.Weaknesses);
        Assert.Equal(["Forum", "Pošta"], result.ReusedFindings.Select(finding => finding.ItemTitle));
        Assert.All(result.ReusedFindings, finding => Assert.Equal(2, finding.ReuseCount));
        Assert.Equal(3, result.PasswordFieldsChecked);
        Assert.Equal(100 - 20 - 27, result.LocalHygieneScore);
    }

    [Theory]
    [InlineData(72.0, LicenseExpirationNoticeKind.Expiring, 3)]
    [InlineData(-1.0, LicenseExpirationNoticeKind.Expired, 0)]
    [InlineData(24.0 * 30, LicenseExpirationNoticeKind.None, 0)]
    public void ExpiryNoticeWarnsInTheLastWeek(double hoursLeft, LicenseExpirationNoticeKind kind, int days)
    {
        var now = new DateTimeOffset(2026, 3, 10, 9, 0, 0, TimeSpan.Zero);
        var status = new LicenseStatus(LicenseValidationState.Licensed, true, null, null, null, null,
            now.AddHours(hoursLeft), true);

        var notice = LicenseExpirationNotice.Evaluate(status, now);

        Assert.Equal(kind, notice.Kind);
        Assert.Equal(days, notice.DaysRemaining);
    }

    private sealed class MemorySyncStore : IDeviceSyncStore
    {
        private ProtectedPayload? _state;

        public Task<ProtectedPayload?> LoadDeviceSyncStateAsync(Guid accountId, ReadOnlyMemory<byte> vaultKey, CancellationToken cancellationToken = default) =>
            Task.FromResult(_state);

        public Task SaveDeviceSyncStateAsync(Guid accountId, ReadOnlyMemory<byte> vaultKey, ProtectedPayload state, CancellationToken cancellationToken = default)
        {
            _state = state;
            return Task.CompletedTask;
        }
    }

    [Fact]
    public async Task ClientPairsAndOpensTheSealedReply()
    {
        var vaultKey = RandomNumberGenerator.GetBytes(32);
        using var session = new LocalAccountSession(Guid.NewGuid(), new LocalAccountProfile("Ana", "ana@example.com"), [.. vaultKey]);
        var service = new DeviceSyncService(new MemorySyncStore(), null!, null!, new VaultKeyProtector());
        var offer = await service.CreatePairingOfferAsync(session, "127.0.0.1", 47_000);

        var client = DeviceSyncCryptography.CreateIdentity();
        var key = DeviceSyncCryptography.DerivePairingKey(client.PrivateKey, offer.ServerPublicKey, offer.Secret, offer.OfferId);
        var web = new JsonSerializerOptions(JsonSerializerDefaults.Web);
        var hello = new PairingClientHello
        {
            OfferId = offer.OfferId,
            ClientPublicKey = client.PublicKey,
            Payload = DeviceSyncCryptography.Protect(key,
                JsonSerializer.SerializeToUtf8Bytes(new PairingClientPayload { DeviceName = "Pixel", Platform = "android" }, web),
                DeviceSyncService.PairRequestAad(offer.OfferId, client.PublicKey))
        };

        var completion = await service.CompletePairingAsync(session, hello);
        var reply = JsonSerializer.Deserialize<PairingServerPayload>(DeviceSyncCryptography.Unprotect(key,
            completion.Response, DeviceSyncService.PairResponseAad(offer.OfferId, completion.Device.Id)), web)!;

        Assert.Equal(vaultKey, Convert.FromBase64String(reply.VaultKey));
        Assert.Equal((session.AccountId, completion.Device.Id, 1L), (reply.AccountId, reply.DeviceId, reply.NextSyncCounter));
        Assert.Null(reply.CompanionLicenseGrant);
        Assert.Equal("Pixel", Assert.Single(await service.GetDevicesAsync(session)).Name);
        // The offer is used up by the pairing.
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.CompletePairingAsync(session, hello));
    }
}
