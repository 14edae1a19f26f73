using System.Security.Cryptography;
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
        var service = UpdateAndDiagnosticsTests.UpdateService(rsa, "2.1.0", "00", "AA==", []);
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
}
