using System.Net;
using System.Security.Cryptography;
using System.Text;
using Pritabex.App.Services;
using Pritabex.Application.Updates;

namespace Pritabex.Tests;

public sealed class AppShellTests : IDisposable
{
    private readonly string _directory = Directory.CreateTempSubdirectory("pritabex-shell-").FullName;

    public void Dispose() => Directory.Delete(_directory, true);

    [Fact]
    public async Task SkippedUpdateIsOfferedAgainOnlyWhenTheUserAsks()
    {
        using var rsa = RSA.Create(2048);
        const string release = """{"version":"2.1.0","build":210,"is_required":false,"file_size":1,"sha256":"00","signature":"AA==","release_notes":"","download_uri":"http://127.0.0.1/PRITABEX-2.1.0.exe"}""";
        var service = new ApplicationUpdateService(new HttpClient(new ReleaseHandler(release)),
            new Uri("http://127.0.0.1/update"), rsa.ExportSubjectPublicKeyInfoPem());
        var preferences = new UpdatePromptPreferenceStore(Path.Combine(_directory, "update-prompt.json"));
        var coordinator = new UpdateCoordinator(service, preferences, _directory);

        Assert.Null(await coordinator.FindUpdateToOfferAsync("2.1.0", userInitiated: true));
        var offered = await coordinator.FindUpdateToOfferAsync("2.0.0", userInitiated: false);
        Assert.Equal("2.1.0", offered?.Version);
        preferences.SkipVersion(offered!.Version);
        Assert.Null(await coordinator.FindUpdateToOfferAsync("2.0.0", userInitiated: false));
        Assert.NotNull(await coordinator.FindUpdateToOfferAsync("2.0.0", userInitiated: true));
    }

    [Theory]
    [InlineData(0x02B1u, 7u, true)]   // WM_WTSSESSION_CHANGE, session lock
    [InlineData(0x02B1u, 6u, true)]   // logoff
    [InlineData(0x02B1u, 2u, false)]  // console disconnect
    [InlineData(0x0218u, 4u, true)]   // WM_POWERBROADCAST, suspend
    [InlineData(0x0218u, 7u, false)]  // resume
    [InlineData(0x0100u, 7u, false)]  // any other message
    public void SessionLockFollowsTheWorkstationPolicy(uint message, uint code, bool locks)
    {
        Assert.Equal(locks, WindowsSessionLockService.RequiresLock(message, code));
    }

    private sealed class ReleaseHandler(string release) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(release, Encoding.UTF8, "application/json") });
    }
}
