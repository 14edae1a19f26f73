/*
 * Tests the update, crash report and support submission code against in-memory HTTP handlers and a
 * temporary directory made for each test. UpdateService builds an ApplicationUpdateService whose
 * fake server answers any .exe path with the given installer bytes. Every other path gets a
 * manifest naming the version, hash, signature and download address, and the public half of a
 * fresh RSA key is passed in to verify the signature. The update tests check that a download is
 * kept only when both the SHA-256 hash and the signature match, and how skipped versions are
 * offered. The other tests check what a crash report stores and what the support client posts.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Pritabex.App.Services;
using Pritabex.Application.Diagnostics;
using Pritabex.Application.Updates;

namespace Pritabex.Tests;

public sealed class UpdateAndDiagnosticsTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own directory, which
    /// Dispose deletes recursively.
    /// </summary>
    private readonly string _directory = Directory.CreateTempSubdirectory("pritabex-diag-").FullName;

    public void Dispose() => Directory.Delete(_directory, true);

    [Fact]
    public async Task NewerUpdateIsDownloadedOnlyWhenHashAndSignatureMatch()
    {
        // The private half signs the installer below, and only the public half in PEM form reaches
        // the service.
        using var rsa = RSA.Create(2048);
        var installer = Encoding.UTF8.GetBytes("installer-1.5.0");
        var signature = Convert.ToBase64String(rsa.SignData(installer, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        var service = UpdateService(rsa, "1.5.0", Convert.ToHexString(SHA256.HashData(installer)), signature, installer);

        // The manifest says 1.5.0 and the running version is 1.4.2, so an update is expected.
        var update = await service.CheckForUpdateAsync("1.4.2");

        Assert.NotNull(update);
        Assert.Equal(installer, File.ReadAllBytes(await service.DownloadAsync(update, _directory)));
        // The manifest hash and signature are the same, but the server sends different bytes, so
        // the hash check must reject the download.
        var tampered = UpdateService(rsa, "1.5.0", update.Sha256, signature, Encoding.UTF8.GetBytes("installer-1.5.X"));
        await Assert.ThrowsAsync<ApplicationUpdateException>(() => tampered.DownloadAsync(update, _directory));
        using var otherKey = RSA.Create(2048);
        // The with expression copies the update with a valid signature over the real bytes, but
        // made by another key. The hash still matches, so only the signature check can fail it.
        var forged = update with { Signature = Convert.ToBase64String(otherKey.SignData(installer, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) };
        await Assert.ThrowsAsync<ApplicationUpdateException>(() => service.DownloadAsync(forged, _directory));
        // Only the one accepted download is left, named after the last segment of its download
        // address. The two rejected downloads left no file.
        Assert.Equal(["PRITABEX-1.5.0.exe"], Directory.GetFiles(_directory).Select(Path.GetFileName));
    }

    [Fact]
    public async Task SkippedUpdateIsOfferedAgainOnlyWhenTheUserAsks()
    {
        using var rsa = RSA.Create(2048);
        // The hash and signature are never checked here because this test does not download
        // anything.
        var service = UpdateService(rsa, "2.1.0", "00", "AA==", []);
        var preferences = new UpdatePromptPreferenceStore(Path.Combine(_directory, "update-prompt.json"));
        var coordinator = new UpdateCoordinator(service, preferences, _directory);

        // When the running version already equals the manifest version, nothing is offered, even
        // when the user asks.
        Assert.Null(await coordinator.FindUpdateToOfferAsync("2.1.0", userInitiated: true));
        var offered = await coordinator.FindUpdateToOfferAsync("2.0.0", userInitiated: false);
        Assert.Equal("2.1.0", offered?.Version);
        // Skipping hides the version from automatic checks only. A check the user starts still
        // finds it.
        preferences.SkipVersion(offered!.Version);
        Assert.Null(await coordinator.FindUpdateToOfferAsync("2.0.0", userInitiated: false));
        Assert.NotNull(await coordinator.FindUpdateToOfferAsync("2.0.0", userInitiated: true));
    }

    [Fact]
    public void CrashReportIsStoredWithoutMessageAndDeleted()
    {
        var store = new CrashReportStore(Path.Combine(_directory, "pending-crash-report.json"));
        try
        {
            // The message holds a password-like word. The stored file must not contain it, while
            // the type and stack trace are kept.
            throw new InvalidOperationException("master lozinka hunter2");
        }
        catch (InvalidOperationException exception)
        {
            store.Record("App.OnLaunched", exception);
        }

        var report = store.Load();
        Assert.NotNull(report);
        Assert.Equal("System.InvalidOperationException", report.ExceptionType);
        // The trace includes this method's name because the exception is thrown inside it.
        Assert.Contains(nameof(CrashReportIsStoredWithoutMessageAndDeleted), report.StackTrace);
        Assert.DoesNotContain("hunter2", File.ReadAllText(Path.Combine(_directory, "pending-crash-report.json")));
        // Delete removes the report only when the Id matches, so a different Id leaves it in
        // place.
        store.Delete("another-id");
        Assert.NotNull(store.Load());
        store.Delete(report.Id);
        Assert.Null(store.Load());
    }

    [Fact]
    public async Task SupportSubmissionPostsJsonAndReturnsReference()
    {
        string? posted = null;
        // The handler captures the posted body and answers 201 with a reference for the client to
        // return.
        var client = new SupportApiClient(new HttpClient(new ServerHandler(async request =>
        {
            posted = await request.Content!.ReadAsStringAsync();
            return Json(HttpStatusCode.Created, """{"reference":"SUP-2026-0042"}""");
        })), new Uri("https://vendor.example/api/v1/apps/pritabex/support"));
        var submission = new SupportRequestSubmission(
            "abc", "crash", "crash", null, "PRITABEX crash report", null, "1.4.2", "windows", "Windows 11", "x64",
            DateTimeOffset.UtcNow, new SupportDiagnostics(DateTimeOffset.UtcNow, "App", "System.Exception", -2146233088, "at X.Y"), null);

        var receipt = await client.SubmitAsync(submission);

        Assert.Equal("SUP-2026-0042", receipt.Reference);
        using var json = JsonDocument.Parse(posted!);
        Assert.Equal("crash", json.RootElement.GetProperty("kind").GetString());
        // The diagnostics are posted under snake_case names, as the exception_type lookup shows.
        Assert.Equal("System.Exception", json.RootElement.GetProperty("diagnostics").GetProperty("exception_type").GetString());
        // A 429 reply must surface as SupportApiException instead of a receipt.
        var refusing = new SupportApiClient(new HttpClient(new ServerHandler(_ => Task.FromResult(Json(HttpStatusCode.TooManyRequests, "{}")))),
            new Uri("https://vendor.example/api/v1/apps/pritabex/support"));
        await Assert.ThrowsAsync<SupportApiException>(() => refusing.SubmitAsync(submission));
    }

    private static ApplicationUpdateService UpdateService(RSA key, string version, string sha256, string signature, byte[] installer)
    {
        // Requests are routed by path alone: a path ending in ".exe" gets the installer bytes, and
        // anything else gets the manifest.
        var handler = new ServerHandler(request => Task.FromResult(request.RequestUri!.AbsolutePath.EndsWith(".exe")
            ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(installer) }
            : Json(HttpStatusCode.OK, JsonSerializer.Serialize(new Dictionary<string, object?>
            {
                ["version"] = version, ["build"] = 150, ["is_required"] = false, ["file_size"] = installer.Length,
                ["sha256"] = sha256, ["signature"] = signature, ["release_notes"] = "",
                ["download_uri"] = $"https://vendor.example/downloads/PRITABEX-{version}.exe"
            }))));
        return new ApplicationUpdateService(new HttpClient(handler),
            new Uri("https://vendor.example/api/v1/apps/pritabex/update"), key.ExportSubjectPublicKeyInfoPem());
    }

    private static HttpResponseMessage Json(HttpStatusCode status, string body) =>
        new(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") };

    /// <summary>
    /// Sends each request to the given delegate, so tests decide every reply without a network.
    /// </summary>
    private sealed class ServerHandler(Func<HttpRequestMessage, Task<HttpResponseMessage>> answer) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            answer(request);
    }
}
