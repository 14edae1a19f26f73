/*
 * Exercises LAN device sync over loopback TCP: each test registers a fresh account holding one
 * note, starts a LanSyncServer, and plays a phone that pairs from the offer's QR payload and then
 * sends encrypted sync batches. Requests and replies are JSON framed by a 4-byte big-endian length
 * on one reused connection. The pairing key comes from the phone's identity, the server key, the
 * offer secret and the offer id, while each sync request and its reply use a key derived from the
 * device id and the counter.
 */
using System.Buffers.Binary;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Web;
using Pritabex.Application.Accounts;
using Pritabex.Application.Sync;
using Pritabex.Application.Vaults;
using Pritabex.Domain;
using Pritabex.Security;

namespace Pritabex.Tests;

public sealed class LanSyncTests : IDisposable
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    // Item payloads are written as VaultItemService writes them.
    private static readonly JsonSerializerOptions ItemJson = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) }
    };
    private readonly string _directory = Directory.CreateTempSubdirectory().FullName;
    /// <summary>
    /// Set by StartAsync, so each test calls it before anything reads these fields.
    /// </summary>
    private LocalAccountSession _session = null!;
    private DeviceSyncService _sync = null!;

    public void Dispose() => Directory.Delete(_directory, true);

    [Fact]
    public async Task PhonePairsAndSyncsWithTheVault()
    {
        var server = await StartAsync();
        var paired = new TaskCompletionSource<PairedDevice>();
        // TrySetResult keeps a repeated event from throwing once the task is already completed.
        server.DevicePaired += (_, device) => paired.TrySetResult(device);
        using var phone = await PairAsync(server);
        Assert.Equal(phone.DeviceId, (await paired.Task.WaitAsync(TimeSpan.FromSeconds(10))).Id);
        Assert.Equal("Telefon", Assert.Single(await _sync.GetDevicesAsync(_session)).Name);
        // The free plan gets no companion license from the pairing.
        Assert.Null(phone.Server.CompanionLicenseGrant);

        var note = new SecureNoteItem { Title = "S telefona", Content = "x", Revision = 1 };
        var response = await phone.SyncAsync(1, phone.Record(note));
        Assert.Null(response.Error);
        // Open must use the same counter as the request, because both keys are derived from it.
        var reply = phone.Open(1, response);

        // Two items come back: the note saved on the computer in StartAsync and the one just sent
        // from the phone.
        Assert.Equal(1, reply.AppliedItems);
        Assert.Equal(2, reply.Snapshot.Items.Count);
        Assert.Contains(reply.Snapshot.Items, record => record.Id == note.Id);
        server.Stop();
    }

    [Fact]
    public async Task ReplayRevokedDeviceAndStoppedServerAreRefused()
    {
        var server = await StartAsync();
        using var phone = await PairAsync(server);
        // Counter 1 succeeds once; the same counter again is refused, and after revocation even a
        // fresh counter 2 is refused.
        Assert.Null((await phone.SyncAsync(1)).Error);

        Assert.NotNull((await phone.SyncAsync(1)).Error);
        await _sync.RevokeDeviceAsync(_session, phone.DeviceId);
        Assert.NotNull((await phone.SyncAsync(2)).Error);

        server.Stop();
        Assert.False(server.IsRunning);
        // Once stopped, the existing connection fails and a new connection to the same port is
        // refused.
        await Assert.ThrowsAnyAsync<Exception>(() => phone.SyncAsync(2));
        await Assert.ThrowsAsync<SocketException>(() => new TcpClient().ConnectAsync("127.0.0.1", phone.Port));
    }

    [Fact]
    public async Task SyncIsRefusedOnceTheLicenseHasExpired()
    {
        // The license ended one second before start, so pairing still succeeds but the first sync
        // is refused.
        var server = await StartAsync(DateTimeOffset.UtcNow.AddSeconds(-1));
        using var phone = await PairAsync(server);
        Assert.NotNull((await phone.SyncAsync(1)).Error);
        server.Stop();
    }

    // Built as 006 AppServices builds them, with one item already in the vault.
    private async Task<LanSyncServer> StartAsync(DateTimeOffset? expiresAt = null)
    {
        var services = new StorageServices(_directory);
        _session = (await services.Accounts.RegisterAsync(
            new RegisterLocalAccountRequest("Ana", "ana@example.com", "Ljubicasta-Planina-42!"))).Session;
        await services.Items.SaveAsync(_session, new SecureNoteItem { Title = "S računala", Content = "y" });
        _sync = services.Sync;
        var server = new LanSyncServer(_sync);
        server.Start(_session, [], expiresAt);
        return server;
    }

    // The phone's side: scans the offer's QR payload and pairs on loopback.
    private static async Task<Phone> PairAsync(LanSyncServer server)
    {
        // The QR payload is a URI whose query carries sid, port, pk and secret; pk becomes the
        // phone's server key.
        var query = HttpUtility.ParseQueryString(
            new Uri((await server.CreatePairingOfferAsync()).ToQrPayload()).Query);
        var offerId = Guid.Parse(query["sid"]!);
        var phone = new Phone(int.Parse(query["port"]!), query["pk"]!);
        var key = DeviceSyncCryptography.DerivePairingKey(
            phone.PrivateKey, phone.ServerKey, query["secret"]!, offerId);
        // The payload is encrypted with the pairing key and bound by its associated data to the
        // offer id and the phone's public key.
        var hello = new PairingClientHello
        {
            OfferId = offerId,
            ClientPublicKey = phone.PublicKey,
            Payload = DeviceSyncCryptography.Protect(key, JsonSerializer.SerializeToUtf8Bytes(
                    new PairingClientPayload { DeviceName = "Telefon", Platform = "android", RequestCompanionLicense = true }, Json),
                DeviceSyncService.PairRequestAad(offerId, phone.PublicKey))
        };
        var reply = await phone.SendAsync(new LanSyncRequest { Pair = hello });
        // The reply is opened with associated data of the offer id and the newly assigned device
        // id, so DeviceId must be set first.
        phone.DeviceId = reply.DeviceId!.Value;
        phone.Server = JsonSerializer.Deserialize<PairingServerPayload>(DeviceSyncCryptography.Unprotect(
            key, reply.Response!, DeviceSyncService.PairResponseAad(offerId, phone.DeviceId)), Json)!;
        return phone;
    }

    /// <summary>
    /// Each phone creates its own key pair and one TCP connection to the server's port, reused for
    /// every request.
    /// </summary>
    private sealed class Phone(int port, string serverKey) : IDisposable
    {
        private readonly TcpClient _client = new("127.0.0.1", port);
        private readonly (string PrivateKey, string PublicKey) _identity =
            DeviceSyncCryptography.CreateIdentity();

        public int Port => port;
        public string ServerKey => serverKey;
        public string PrivateKey => _identity.PrivateKey;
        public string PublicKey => _identity.PublicKey;
        public Guid DeviceId { get; set; }
        public PairingServerPayload Server { get; set; } = null!;

        /// <summary>
        /// Encrypts the item JSON under the vault key the server handed over at pairing, with a
        /// context of account, item id, type and revision, in the format VaultItemService writes;
        /// ItemJson gives camelCase enum names.
        /// </summary>
        public EncryptedVaultRecord Record(VaultItem item) => new()
        {
            Id = item.Id,
            ItemType = item.Type,
            Revision = item.Revision,
            UpdatedAt = item.UpdatedAt,
            Payload = new VaultKeyProtector().ProtectRecord(
                Convert.FromBase64String(Server.VaultKey),
                JsonSerializer.SerializeToUtf8Bytes(item, item.GetType(), ItemJson),
                new VaultRecordContext(Server.AccountId, item.Id, item.Type.ToString(), item.Revision))
        };

        /// <summary>
        /// Each call derives its key from the counter passed in, so a test reuses a counter to
        /// check replay refusal.
        /// </summary>
        public Task<LanSyncResponse> SyncAsync(long counter, params EncryptedVaultRecord[] items) =>
            SendAsync(new LanSyncRequest
            {
                Sync = new DeviceSyncRequest
                {
                    DeviceId = DeviceId,
                    Counter = counter,
                    Payload = DeviceSyncCryptography.Protect(Key(counter),
                        JsonSerializer.SerializeToUtf8Bytes(new DeviceSyncBatch { Items = items }, Json),
                        DeviceSyncService.SyncRequestAad(DeviceId, counter))
                }
            });

        public DeviceSyncResponsePayload Open(long counter, LanSyncResponse reply) =>
            JsonSerializer.Deserialize<DeviceSyncResponsePayload>(DeviceSyncCryptography.Unprotect(
                Key(counter), reply.Response!, DeviceSyncService.SyncResponseAad(DeviceId, counter)), Json)!;

        public async Task<LanSyncResponse> SendAsync(LanSyncRequest request)
        {
            var stream = _client.GetStream();
            var body = JsonSerializer.SerializeToUtf8Bytes(request, Json);
            var header = new byte[4];
            BinaryPrimitives.WriteInt32BigEndian(header, body.Length);
            await stream.WriteAsync(header);
            await stream.WriteAsync(body);
            await stream.ReadExactlyAsync(header);
            // The reply length comes straight from the header and the body is read in full with
            // ReadExactlyAsync.
            var reply = new byte[BinaryPrimitives.ReadInt32BigEndian(header)];
            await stream.ReadExactlyAsync(reply);
            return JsonSerializer.Deserialize<LanSyncResponse>(reply, Json)!;
        }

        public void Dispose() => _client.Dispose();

        /// <summary>
        /// The key depends on both identities, the assigned DeviceId and the counter, so it can
        /// only be derived after pairing.
        /// </summary>
        private byte[] Key(long counter) =>
            DeviceSyncCryptography.DeriveSyncKey(PrivateKey, ServerKey, DeviceId, counter);
    }
}
