/*
 * Integration tests over the local store. StorageFixture registers one account once per test
 * class. Each test then calls CopyVault to get a private copy of that data directory, with
 * services built over it; the fixture's open session still works on every copy. The tests cover
 * unlocking, two-factor unlock, recovery, preferences and avatar, every item type and the
 * free-plan limit, the trash cycle, categories, LastPass import, the password audit, and database
 * encryption. The license server only refuses, so every copy stays on the free plan.
 */
using System.Net;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Pritabex.Application.Accounts;
using Pritabex.Application.Imports;
using Pritabex.Application.Licensing;
using Pritabex.Application.Security;
using Pritabex.Application.Sync;
using Pritabex.Application.Vaults;
using Pritabex.Domain;
using Pritabex.Security;
using Pritabex.Storage.Accounts;

namespace Pritabex.Tests;

/// <summary>
/// The services over one data directory, built with AppServices' arguments: the license manager
/// has the pinned key and the vendor's address, and its server only ever refuses.
/// </summary>
public class StorageServices
{
    /// <summary>
    /// Each service gets its own VaultKeyProtector. The LicenseManager is passed to the item
    /// service and twice to the sync service, and the store three times.
    /// </summary>
    public StorageServices(string directory, RefusingLicenseServer? licenseServer = null)
    {
        Directory = directory;
        Store = new LocalAccountStore(directory);
        Accounts = new LocalAccountService(Store, new VaultKeyProtector());
        // The HttpClient sends through the refusing handler, so no request leaves the process. The
        // key string and device name are fixed values.
        Licenses = new LicenseManager(Store, new VaultKeyProtector(), new HttpClient(licenseServer ?? new RefusingLicenseServer()),
            new Uri("https://license.vendor.example/"), "YFGkvrbOZtZvULNA7HWH8IAUhGr15V4ByyqkDIOXrNI=", "windows", () => "test-pc");
        Items = new VaultItemService(Store, new VaultKeyProtector(), Licenses);
        Categories = new VaultCategoryService(Store, new VaultKeyProtector());
        Organization = new VaultOrganizationService(Categories);
        Sync = new DeviceSyncService(Store, Store, Store, new VaultKeyProtector(), Licenses, Licenses);
        LastPass = new LastPassImportService(Items, Categories);
    }

    public string Directory { get; }
    public LocalAccountStore Store { get; }
    public LocalAccountService Accounts { get; }
    public LicenseManager Licenses { get; }
    public VaultItemService Items { get; }
    public VaultCategoryService Categories { get; }
    public VaultOrganizationService Organization { get; }
    public DeviceSyncService Sync { get; }
    public LastPassImportService LastPass { get; }
}

/// <summary>The license server as every test meets it: each request gets the same refusal.</summary>
public sealed class RefusingLicenseServer(HttpStatusCode status = HttpStatusCode.Forbidden, string body = """{"error":{"code":"invalid_license"}}""")
    : HttpMessageHandler
{
    /// <summary>
    /// Ignores the request and answers every call with a new response carrying the same status and
    /// body.
    /// </summary>
    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        => Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(body) });
}

/// <summary>
/// Registers one account (Argon2id is slow); each test works on its own copy of that data
/// directory, which the shared session still opens.
/// </summary>
public sealed class StorageFixture : IAsyncLifetime
{
    public const string Password = "Plavi-Kamion-42-Ljeto!";
    /// <summary>
    /// Every path handed out is recorded here so DisposeAsync can delete it.
    /// </summary>
    private readonly List<string> _directories = [];
    /// <summary>
    /// The directory holding the registered account; CopyVault copies from it.
    /// </summary>
    private string _template = "";

    public LocalAccountSession Session { get; private set; } = null!;
    public string RecoveryCode { get; private set; } = "";

    /// <summary>
    /// xUnit runs this once per test class that uses the fixture. The directory must hold no
    /// account yet, and the session from registration stays open for all tests.
    /// </summary>
    public async Task InitializeAsync()
    {
        _template = NewDirectory();
        var services = new StorageServices(_template);
        Assert.False(await services.Accounts.ExistsAsync());
        var registration = await services.Accounts.RegisterAsync(new RegisterLocalAccountRequest("Ana Anić", "ana@example.com", Password));
        (Session, RecoveryCode) = (registration.Session, registration.RecoveryCode);
    }

    /// <summary>
    /// Only picks and records a unique path under the temp folder; it does not create the
    /// directory.
    /// </summary>
    public string NewDirectory()
    {
        var directory = Path.Combine(Path.GetTempPath(), "pritabex-" + Guid.NewGuid().ToString("N"));
        _directories.Add(directory);
        return directory;
    }

    public StorageServices CopyVault(RefusingLicenseServer? licenseServer = null)
    {
        var directory = NewDirectory();
        System.IO.Directory.CreateDirectory(directory);
        // Only files directly in the template are copied; GetFiles does not descend into
        // subdirectories.
        foreach (var file in System.IO.Directory.GetFiles(_template))
        {
            File.Copy(file, Path.Combine(directory, Path.GetFileName(file)));
        }

        return new StorageServices(directory, licenseServer);
    }

    /// <summary>
    /// The session is disposed first. Paths that were recorded but never created are skipped by the
    /// Exists filter.
    /// </summary>
    public Task DisposeAsync()
    {
        Session.Dispose();
        foreach (var directory in _directories.Where(System.IO.Directory.Exists))
        {
            System.IO.Directory.Delete(directory, recursive: true);
        }

        return Task.CompletedTask;
    }
}

public class StorageTests(StorageFixture fixture) : IClassFixture<StorageFixture>
{
    private const string Password = StorageFixture.Password;
    /// <summary>
    /// Every copy holds the same account, so the fixture's session has a matching account id and
    /// keys on any copy.
    /// </summary>
    private LocalAccountSession Session => fixture.Session;

    [Fact]
    public async Task Unlock_OpensTheAccountWithTheMasterPassword_AndRefusesAWrongOne()
    {
        var services = fixture.CopyVault();
        // A fresh unlock must return the registered account id and display name.
        using (var session = await services.Accounts.UnlockAsync(Password))
        {
            Assert.Equal((Session.AccountId, "Ana Anić"), (session.AccountId, session.Profile.DisplayName));
        }

        await Assert.ThrowsAsync<InvalidCredentialException>(() => services.Accounts.UnlockAsync("Kriva-Lozinka-Dugacka-1"));
    }

    [Fact]
    public async Task TwoFactor_UnlockAsksForACode_RefusesABadOne_AndAcceptsAValidOne()
    {
        var services = fixture.CopyVault();
        var totp = new TotpService();
        var enrollment = services.Accounts.BeginTwoFactorEnrollment(Session);
        // Enrollment is confirmed with the current code, which spends that time step.
        await services.Accounts.ConfirmTwoFactorEnrollmentAsync(Session, enrollment, totp.GenerateCode(enrollment.SecretBase32));

        // Without a code, unlock asks for one. A code from an hour earlier is refused as a wrong
        // credential.
        await Assert.ThrowsAsync<TwoFactorRequiredException>(() => services.Accounts.UnlockAsync(Password));
        await Assert.ThrowsAsync<InvalidCredentialException>(() => services.Accounts.UnlockAsync(Password, totp.GenerateCode(enrollment.SecretBase32, DateTimeOffset.UtcNow.AddHours(-1))));
        // The enrollment code's step is spent, so the next step's code unlocks.
        var nextCode = totp.GenerateCode(enrollment.SecretBase32, DateTimeOffset.UtcNow.AddSeconds(30));
        using var session = await services.Accounts.UnlockAsync(Password, nextCode);
        Assert.Equal(Session.AccountId, session.AccountId);
    }

    [Fact]
    public async Task Recovery_SetsANewPassword_ThenPasswordChangeAndRecoveryRotationTakeOver()
    {
        var services = fixture.CopyVault();
        // Recovery sets a new password. The password is then changed again and the recovery code
        // rotated.
        using var recovered = await services.Accounts.RecoverAsync(fixture.RecoveryCode, "Nova-Lozinka-2026-A");
        await services.Accounts.ChangeMasterPasswordAsync(recovered, "Nova-Lozinka-2026-A", "Treca-Lozinka-2027-B");
        var newCode = await services.Accounts.RotateRecoveryCodeAsync(recovered);

        // The intermediate password and the first recovery code must both be refused. The latest
        // password and the new code must both work.
        await Assert.ThrowsAsync<InvalidCredentialException>(() => services.Accounts.UnlockAsync("Nova-Lozinka-2026-A"));
        using (await services.Accounts.UnlockAsync("Treca-Lozinka-2027-B")) { }
        await Assert.ThrowsAsync<InvalidCredentialException>(() => services.Accounts.RecoverAsync(fixture.RecoveryCode, "Cetvrta-Lozinka-2028"));
        using (await services.Accounts.RecoverAsync(newCode, "Cetvrta-Lozinka-2028")) { }
    }

    [Fact]
    public async Task PreferencesAndAvatar_AreReadBackAfterUnlockingAgain()
    {
        var services = fixture.CopyVault();
        var preferences = new UserPreferences { AutoLockMinutes = 15, ClipboardClearSeconds = 60, Theme = AppThemePreference.Dark, Language = "hr-HR", CrashReports = CrashReportPreference.Ask };
        // The eight-byte PNG signature followed by three arbitrary bytes.
        byte[] avatar = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 1, 2, 3];
        // Both values are saved in one session that is closed before a second unlock reads them
        // back, so they must come from disk.
        using (var session = await services.Accounts.UnlockAsync(Password))
        {
            await services.Accounts.SavePreferencesAsync(session, preferences);
            await services.Accounts.UpdateAvatarAsync(session, avatar);
        }

        using var again = await services.Accounts.UnlockAsync(Password);
        Assert.Equal(avatar, again.Profile.Avatar);
        Assert.Equal(preferences, await services.Accounts.LoadPreferencesAsync(again));
    }

    [Fact]
    public async Task VaultItems_OfEveryTypeRoundTrip_AndTheFreePlanRefusesTheEleventh()
    {
        var services = fixture.CopyVault();
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // Ten items, one per type, which the test expects to fill the free plan.
        VaultItem[] items =
        [
            new LoginItem { Title = "Pošta", Username = "ana", Password = "Lozinka-1" },
            new SoftwareLicenseItem { Title = "Uređivač", ProductName = "Uređivač", LicenseKey = "AAAA-BBBB" },
            new SecureNoteItem { Title = "Bilješka", Content = "tajna" },
            new IdentityItem { Title = "Osobna", FullName = "Ana Anić" },
            new PaymentCardItem { Title = "Kartica", CardholderName = "ANA ANIC", CardNumber = "4111111111111111" },
            new BankAccountItem { Title = "Banka", AccountHolder = "Ana Anić" },
            new ServerItem { Title = "Server", Host = "server.example" },
            new SecretKeyItem { Title = "API", KeyKind = SecretKeyKind.ApiToken, Secret = "sk_test_1" },
            new PasskeyItem
            {
                Title = "Passkey", RelyingPartyId = "example.com", UserHandle = [1, 2, 3], UserName = "ana",
                CredentialId = new byte[16], PrivateKeyPkcs8 = key.ExportPkcs8PrivateKey(), PublicKeySpki = key.ExportSubjectPublicKeyInfo()
            },
            new CustomVaultItem { Title = "Knjižnica", Fields = [new CustomItemField { Label = "PIN", FieldType = CustomFieldType.Password, Value = "1234" }] }
        ];
        var saved = new List<VaultItem>();
        foreach (var item in items)
        {
            saved.Add(await services.Items.SaveAsync(Session, item));
        }

        // Items are compared as JSON of their runtime type and sorted, so subtype fields count and
        // load order does not.
        static string Json(VaultItem item) => JsonSerializer.Serialize(item, item.GetType());
        Assert.Equal(saved.Select(Json).Order(), (await services.Items.LoadAsync(Session)).Select(Json).Order());
        // With the free plan full, an eleventh item must be refused.
        await Assert.ThrowsAsync<VaultItemLimitExceededException>(
            () => services.Items.SaveAsync(Session, new SecureNoteItem { Title = "Jedanaesta", Content = "x" }));
    }

    [Fact]
    public async Task VaultItems_EditChecksTheRevision_AndGoThroughTrashRestoreAndPermanentDelete()
    {
        var services = fixture.CopyVault();
        var note = await services.Items.SaveAsync(Session, new SecureNoteItem { Title = "Bilješka", Content = "prva" });
        var edited = await services.Items.SaveAsync(Session, note with { Title = "Bilješka 2" });
        // Saving the stale copy after the edit must throw, so the revision taken on load is
        // checked.
        await Assert.ThrowsAsync<InvalidOperationException>(() => services.Items.SaveAsync(Session, note with { Title = "Zastarjela" }));

        // Deleting moves the note to the trash. LoadAsync then shows nothing, and LoadDeletedAsync
        // shows it until it is restored or permanently deleted.
        await services.Items.DeleteAsync(Session, edited);
        Assert.Empty(await services.Items.LoadAsync(Session));
        var restored = await services.Items.RestoreAsync(Session, Assert.Single(await services.Items.LoadDeletedAsync(Session)));
        Assert.Equal("Bilješka 2", Assert.Single(await services.Items.LoadAsync(Session)).Title);

        await services.Items.DeleteAsync(Session, restored);
        await services.Items.PermanentlyDeleteAsync(Session, Assert.Single(await services.Items.LoadDeletedAsync(Session)));
        Assert.Empty(await services.Items.LoadDeletedAsync(Session));
    }

    [Fact]
    public async Task Categories_DefaultsAreCreated_ThenSavedRenamedDeleted_AndACycleIsRefused()
    {
        var services = fixture.CopyVault();
        // Ensuring with no items must create exactly as many buckets as DefaultVaultBuckets
        // defines.
        var ensured = await services.Organization.EnsureAsync(Session, [], await services.Categories.LoadAsync(Session));
        Assert.Equal(DefaultVaultBuckets.Create().Count(), ensured.Count(category => category.IsBucket));

        var parent = await services.Categories.SaveAsync(Session, new VaultCategory { Name = "Posao", BucketId = DefaultVaultBuckets.CustomId });
        var child = await services.Categories.SaveAsync(Session, new VaultCategory { Name = "Klijenti", BucketId = DefaultVaultBuckets.CustomId, ParentId = parent.Id });
        // Making the parent a child of its own child would close a cycle and must throw
        // ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => services.Categories.SaveAsync(Session, parent with { ParentId = child.Id }));

        var renamed = await services.Categories.SaveAsync(Session, child with { Name = "Kupci" });
        Assert.Contains(await services.Categories.LoadAsync(Session), category => category.Name == "Kupci");
        await services.Categories.DeleteAsync(Session, renamed);
        Assert.DoesNotContain(await services.Categories.LoadAsync(Session), category => category.Id == child.Id);
    }

    [Fact]
    public async Task LastPassImport_PreviewsReadyDuplicateAndInvalidRows_ThenImportsIntoTheVault()
    {
        var services = fixture.CopyVault();
        var path = Path.Combine(services.Directory, "lastpass.csv");
        // Three rows: the first is ready, the identical second is a duplicate, and the third has
        // only a name and is invalid. That gives counts of 1, 1, 1 and one import.
        await File.WriteAllTextAsync(path, """
            url,username,password,totp,extra,name,grouping,fav
            https://mail.example,ana,Lozinka-1,,,Pošta,Posao/Mail,0
            https://mail.example,ana,Lozinka-1,,,Pošta,Posao/Mail,0
            ,,,,,Prazno,,0
            """);

        var preview = await services.LastPass.PreviewAsync(path, Session);
        Assert.Equal((1, 1, 1), (preview.ReadyCount, preview.DuplicateCount, preview.InvalidCount));
        Assert.Equal(1, (await services.LastPass.ImportAsync(preview, Session)).ImportedCount);

        var login = Assert.IsType<LoginItem>(Assert.Single(await services.Items.LoadAsync(Session)));
        Assert.Equal(("Pošta", "ana"), (login.Title, login.Username));
        // The grouping "Posao/Mail" must put the login in a category named "Mail".
        Assert.Contains(await services.Categories.LoadAsync(Session), category => category.Id == login.CategoryId && category.Name == "Mail");
    }

    [Fact]
    public async Task SecurityAudit_OverStoredItems_FindsReusedAndWeakPasswords()
    {
        var services = fixture.CopyVault();
        var first = await services.Items.SaveAsync(Session, new LoginItem { Title = "A", Username = "ana", Password = "Dugacka-Jaka-Lozinka-2026!" });
        var second = await services.Items.SaveAsync(Session, new LoginItem { Title = "B", Username = "ana", Password = "Dugacka-Jaka-Lozinka-2026!" });
        var weak = await services.Items.SaveAsync(Session, new LoginItem { Title = "C", Username = "ana", Password = "abc" });

        var result = VaultSecurityAnalyzer.Analyze(await services.Items.LoadAsync(Session));
        // The two logins sharing a password are each reported with a reuse count of 2.
        Assert.Equal(new[] { first.Id, second.Id }.Order(), result.ReusedFindings.Select(finding => finding.ItemId).Order());
        Assert.All(result.ReusedFindings, finding => Assert.Equal(2, finding.ReuseCount));
        var weakFinding = Assert.Single(result.WeakFindings);
        Assert.Equal(weak.Id, weakFinding.ItemId);
        // "abc" must be flagged as too short and missing an uppercase letter, a digit and a
        // symbol.
        Assert.Equal(PasswordWeakness.TooShort | PasswordWeakness.MissingUppercase |
            PasswordWeakness.MissingDigit | PasswordWeakness.MissingSymbol, weakFinding.Weaknesses);
        Assert.Equal(3, result.PasswordFieldsChecked);
        // Three password fields are checked, and the expected score is 100 − 20 − 27 = 53.
        Assert.Equal(100 - 20 - 27, result.LocalHygieneScore);
    }

    [Fact]
    public async Task Database_IsEncrypted_AndAnotherKeyCannotOpenIt()
    {
        var services = fixture.CopyVault();
        var header = File.ReadAllBytes(Path.Combine(services.Directory, "vault.db"))[..16];
        // A plain SQLite file begins with these 16 header bytes; the encrypted database must not.
        Assert.NotEqual("SQLite format 3\0"u8.ToArray(), header);
        // Opening the profile with a random 32-byte key must fail inside SQLite.
        await Assert.ThrowsAsync<SqliteException>(
            () => services.Store.LoadProfileAsync(Session.AccountId, RandomNumberGenerator.GetBytes(32)));
    }
}
