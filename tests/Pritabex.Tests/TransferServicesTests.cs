/*
 * Runs the vault transfer services end to end against real stores in a temporary folder.
 * TransferServicesFixture builds two vaults, registers one account in each and seeds the source
 * vault with a category, a categorised login and a secure note. Every test reads from or adds to
 * this shared state, so assertions compare against counts read at run time rather than fixed
 * numbers. The tests cover backup export and restore, JSON exchange import, WinSCP session import
 * and the site icon cache, each through public service methods. Fake HTTP handlers answer the icon
 * requests, so no network is used.
 */
using System.Net;
using System.Security.Authentication;
using System.Text;
using Pritabex.Application.Accounts;
using Pritabex.Application.Backups;
using Pritabex.Application.Branding;
using Pritabex.Application.Imports;
using Pritabex.Application.Transfers;
using Pritabex.Application.Vaults;
using Pritabex.Domain;
using Pritabex.Security;
using Pritabex.Storage.Accounts;
using Pritabex.Storage.Branding;

namespace Pritabex.Tests;

/// <summary>
/// Services built as AppServices builds them, on real stores in a temp folder. Two accounts are
/// registered once for the whole class, since Argon2id is slow.
/// </summary>
public sealed class TransferServicesFixture : IAsyncLifetime
{
    /// <summary>
    /// Both registrations use this password, and the backup test uses it again to restore and
    /// unlock the restored copy, so all of these must agree.
    /// </summary>
    public const string MasterPassword = "Korektna-Baterija-Konj-42!";
    /// <summary>
    /// The GUID suffix gives each fixture instance its own folder, and DisposeAsync removes that
    /// whole tree.
    /// </summary>
    public string Root { get; } = Path.Combine(Path.GetTempPath(), "pritabex-tests-" + Guid.NewGuid().ToString("N"));
    public Vault Source { get; private set; } = null!;
    public Vault Target { get; private set; } = null!;

    /// <summary>
    /// One data directory with the stores StorageServices creates over it, plus the session of the
    /// account registered there.
    /// </summary>
    public sealed class Vault(string directory) : StorageServices(directory)
    {
        public LocalAccountSession Session { get; set; } = null!;

        /// <summary>
        /// Keeps the session returned by registration, because every later store call on this vault
        /// needs it.
        /// </summary>
        public async Task RegisterAsync(string name)
            => Session = (await Accounts.RegisterAsync(new RegisterLocalAccountRequest(name, name + "@example.com", MasterPassword))).Session;
    }

    /// <summary>
    /// xUnit runs this once for the whole class, so the slow key derivation in registration is paid
    /// twice rather than once per test.
    /// </summary>
    public async Task InitializeAsync()
    {
        Source = new Vault(Path.Combine(Root, "source"));
        Target = new Vault(Path.Combine(Root, "target"));
        await Source.RegisterAsync("Ana");
        await Target.RegisterAsync("Ivo");
        // The category is saved first because the login needs its Id. The exchange test later
        // checks that the category name travels with the item.
        var work = await Source.Categories.SaveAsync(Source.Session,
            new VaultCategory { Name = "Posao", BucketId = DefaultVaultBuckets.PasswordsId });
        await Source.Items.SaveAsync(Source.Session, new LoginItem
        {
            Title = "Pošta", Username = "ana", Password = "tajna-lozinka-1",
            Websites = [new Uri("https://mail.example.com/")], CategoryId = work.Id, BucketId = DefaultVaultBuckets.PasswordsId
        });
        // This note has no category, so at setup the source holds one categorised item and one
        // uncategorised item.
        await Source.Items.SaveAsync(Source.Session, new SecureNoteItem { Title = "Bilješka", Content = "PIN 1234" });
    }

    public Task DisposeAsync()
    {
        try { Directory.Delete(Root, recursive: true); } catch (IOException) { }
        return Task.CompletedTask;
    }
}

public sealed class TransferServicesTests(TransferServicesFixture fixture) : IClassFixture<TransferServicesFixture>
{
    /// <summary>
    /// This password has 19 characters and so passes the 15-character minimum. The rejected
    /// "Backup-lozink" below has only 13.
    /// </summary>
    private const string BackupPassword = "Backup-lozinka-2026";

    [Fact]
    public async Task BackupRestoresOntoEmptyDataDirectory()
    {
        var source = fixture.Source;
        var path = Path.Combine(fixture.Root, "vault.pritabex-backup");
        var exporter = new VaultBackupService(source.Store, new PortableBackupProtector(), new VaultKeyProtector());
        // The backup dialog asks for at least 15 characters.
        await Assert.ThrowsAsync<ArgumentException>(() => exporter.ExportAsync(source.Session, path, "Backup-lozink"));
        var exported = await exporter.ExportAsync(source.Session, path, BackupPassword);
        Assert.True(exported.FileSizeBytes > 0);

        // A third, empty directory with no account, so the restore has to create the account from
        // the backup alone.
        var restoredVault = new TransferServicesFixture.Vault(Path.Combine(fixture.Root, "restored"));
        var backups = new VaultBackupService(restoredVault.Store, new PortableBackupProtector(), new VaultKeyProtector());
        // A wrong backup password must fail with a credential error, and the next line checks that
        // the failed attempt left no account behind.
        await Assert.ThrowsAsync<InvalidCredentialException>(
            () => backups.RestoreAsync(path, "Kriva-backup-lozinka", TransferServicesFixture.MasterPassword));
        Assert.False(await restoredVault.Accounts.ExistsAsync());

        // The restore needs both passwords: the backup password opens the file and the master
        // password is the one the account was registered with. The account Id must survive.
        var restored = await backups.RestoreAsync(path, BackupPassword, TransferServicesFixture.MasterPassword);
        Assert.Equal(source.Session.AccountId, restored.AccountId);
        // Unlocking with the original master password shows that the restored vault opens like the
        // source vault. The session is disposed at the end of the test.
        using var session = await restoredVault.Accounts.UnlockAsync(TransferServicesFixture.MasterPassword);
        var items = await restoredVault.Items.LoadAsync(session);
        Assert.Contains(items, item => item is LoginItem { Title: "Pošta", Password: "tajna-lozinka-1" });
        Assert.Contains(items, item => item is SecureNoteItem { Content: "PIN 1234" });
    }

    [Fact]
    public async Task ExchangeExportImportsIntoSecondAccountOnce()
    {
        var path = Path.Combine(fixture.Root, "export.json");
        var exported = await new VaultExchangeService(fixture.Source.Items, fixture.Source.Categories)
            .ExportAsync(fixture.Source.Session, path);
        var target = fixture.Target;
        var exchange = new VaultExchangeService(target.Items, target.Categories);

        // On the first run every exported item is new to the target account, so all of them should
        // be ready.
        var preview = await exchange.PreviewImportAsync(path, target.Session);
        Assert.Equal(exported.ItemCount, preview.ReadyCount);
        var result = await exchange.ImportAsync(preview, target.Session);
        Assert.Equal(exported.ItemCount, result.ImportedCount);
        Assert.Equal(exported.CategoryCount, result.CreatedCategoryCount);
        var categories = await target.Categories.LoadAsync(target.Session);
        var login = Assert.Single((await target.Items.LoadAsync(target.Session)).OfType<LoginItem>(), item => item.Title == "Pošta");
        // The category is created again in the target under its own new Id. The imported login
        // must point at that Id, which is found here by the category name "Posao".
        Assert.Equal("Posao", categories.Single(category => category.Id == login.CategoryId).Name);

        // A second preview of the same file, taken after the import, must find nothing ready and
        // count every item as a duplicate, so importing twice adds nothing.
        var second = await exchange.PreviewImportAsync(path, target.Session);
        Assert.Equal(0, second.ReadyCount);
        Assert.Equal(exported.ItemCount, second.DuplicateCount);
    }

    [Fact]
    public async Task WinScpSessionsBecomeServerItems()
    {
        var path = Path.Combine(fixture.Root, "WinSCP.ini");
        // This file has three sessions. The first has a folder part and an escaped space in its
        // name, plus an encoded password. "Default Settings" has an empty host. The third has no
        // password. The test expects 2 ready sessions and 1 decoded password, so the empty-host
        // entry is left out.
        await File.WriteAllTextAsync(path, $"""
            [Sessions\Produkcija/web%20server]
            HostName=web.example.com
            PortNumber=2222
            UserName=deploy
            Password={EncodeWinScpPassword("deploy", "web.example.com", "S3rver-lozinka")}
            [Sessions\Default%20Settings]
            HostName=
            [Sessions\backup]
            HostName=backup.example.com
            UserName=root
            FSProtocol=5
            """);
        var source = fixture.Source;
        var winScp = new WinScpImportService(source.Items, source.Categories);

        var preview = await winScp.PreviewAsync(path, source.Session);
        Assert.Equal(2, preview.ReadyCount);
        Assert.Equal(1, preview.DecodedPasswordCount);
        var result = await winScp.ImportAsync(preview, source.Session);
        // The result is 2 items imported, 1 category created from the "Produkcija" folder part,
        // and only the web session placed in that category.
        Assert.Equal((2, 1, 1), (result.ImportedCount, result.CreatedCategoryCount, result.CategorizedItemCount));

        var servers = (await source.Items.LoadAsync(source.Session)).OfType<ServerItem>().ToList();
        // The title is the name after the last slash with %20 turned into a space:
        // "Produkcija/web%20server" becomes "web server".
        var web = Assert.Single(servers, server => server.Title == "web server");
        // The port is taken from PortNumber. The web session has no FSProtocol line and is
        // expected to come out as SFTP.
        Assert.Equal(("S3rver-lozinka", 2222, "SFTP"), (web.Password, web.Port, web.Protocol));
        var backup = Assert.Single(servers, server => server.Host == "backup.example.com");
        // For the backup session, FSProtocol=5 is expected to give FTP, and having no Password
        // line gives a null password.
        Assert.Equal(("FTP", null), (backup.Protocol, backup.Password));
    }

    [Fact]
    public async Task SiteIconIsFetchedOnceThenServedFromEncryptedCache()
    {
        var handler = new IconSiteHandler();
        var icons = new SiteIconService(
            new EncryptedSiteIconCacheStore(fixture.Source.Directory),
            new SiteIconFetcher(new HttpClient(handler)),
            new VaultKeyProtector());

        var first = await icons.GetIconAsync(fixture.Source.Session, new Uri("https://mail.example.com/login"));
        // This captures how many HTTP calls one fresh icon lookup costs, instead of hard-coding
        // the number of page and favicon requests.
        var requests = handler.Requests;
        // Clearing the in-memory cache forces the next lookup to go to the encrypted files on
        // disk.
        icons.ClearMemoryCache();
        // A different path on the same host is expected to hit the same cache entry, so the
        // request count must not grow.
        var second = await icons.GetIconAsync(fixture.Source.Session, new Uri("https://mail.example.com/inbox"));

        Assert.Equal("image/png", first?.MediaType);
        Assert.Equal(first!.Bytes, second?.Bytes);
        Assert.Equal(requests, handler.Requests);

        // A damaged cache file is fetched again and rewritten.
        var file = Assert.Single(Directory.GetFiles(Path.Combine(fixture.Source.Directory, "site-icons"), "*.json", SearchOption.AllDirectories));
        await File.WriteAllTextAsync(file, "garbage");
        icons.ClearMemoryCache();
        Assert.Equal(first.Bytes, (await icons.GetIconAsync(fixture.Source.Session, new Uri("https://mail.example.com/")))?.Bytes);
        // A damaged file costs one full fetch again, so the count doubles. For example, 2 requests
        // become 4.
        Assert.Equal(2 * requests, handler.Requests);
        // The damaged file must have been overwritten with a fresh entry.
        Assert.NotEqual("garbage", await File.ReadAllTextAsync(file));
    }

    /// <summary>WinSCP's stored form: flag 0xFF, length, no padding, then user, host and password.</summary>
    private static string EncodeWinScpPassword(string user, string host, string password)
    {
        // The length goes into a single byte through the (byte) cast, so the combined text must
        // stay under 256 bytes. Here the lengths are 6 + 15 + 14 = 35, giving the header FF 00 23
        // 00.
        var text = Encoding.UTF8.GetBytes(user + host + password);
        byte[] plain = [0xFF, 0x00, (byte)text.Length, 0x00, .. text];
        // Each byte is bit-inverted, then XORed with 0xA3, and the result is written as uppercase
        // hex.
        return Convert.ToHexString(plain.Select(value => (byte)(~value ^ 0xA3)).ToArray());
    }

    /// <summary>Answers as a website with no icon links in its page and a PNG favicon.</summary>
    private sealed class IconSiteHandler : HttpMessageHandler
    {
        /// <summary>
        /// This is a fixed PNG image served as the favicon body.
        /// </summary>
        private static readonly byte[] Png = Convert.FromBase64String(
            "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg==");

        public int Requests { get; private set; }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Requests++;
            // Only /favicon.ico returns the image, and every other path gets a page with no icon
            // links. The service therefore has to fall back to /favicon.ico to get the PNG.
            return Task.FromResult(request.RequestUri!.AbsolutePath == "/favicon.ico"
                ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(Png) }
                : new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("<html><head></head></html>") });
        }
    }
}
