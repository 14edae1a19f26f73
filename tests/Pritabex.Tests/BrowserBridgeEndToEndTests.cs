using System.Buffers.Binary;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using Pritabex.Application.Accounts;
using Pritabex.Application.Browser;
using Pritabex.Application.Vaults;
using Pritabex.BrowserBridge;
using Pritabex.Domain;
using Pritabex.Security;
using Pritabex.Storage.Accounts;

namespace Pritabex.Tests;

public sealed class BrowserBridgeEndToEndTests : IDisposable
{
    private const string Origin = $"chrome-extension://{BrowserBridgeConstants.ChromeExtensionId}/";
    private readonly string _directory = Directory.CreateTempSubdirectory("pritabex-bridge-").FullName;
    private readonly CancellationTokenSource _serverStop = new();

    public BrowserBridgeEndToEndTests()
    {
        BrowserBridgeSecurity.PipeName = "pritabex-test-" + Guid.NewGuid().ToString("N")[..12];
        BrowserBridgeSecurity.KeyPath = Path.Combine(_directory, "bridge.key");
    }

    public void Dispose()
    {
        _serverStop.Cancel();
        Directory.Delete(_directory, true);
    }

    [Fact]
    public async Task HostForwardsVaultRequestsAndStatusToTheApp()
    {
        var server = ServeAsync(_serverStop.Token);
        var replies = await RunHostAsync(
            """{"v":1,"id":"a1","type":"hello"}""",
            """{"v":1,"id":"a2","type":"list_logins","page_url":"https://example.com/login"}""");

        Assert.True(replies[0].GetProperty("data").GetProperty("vault_unlocked").GetBoolean());
        Assert.Equal("hello", replies[0].GetProperty("type").GetString());
        Assert.Equal("bob", replies[1].GetProperty("data")[0].GetProperty("username").GetString());
        _serverStop.Cancel();
        await server;
    }

    [Fact]
    public async Task TamperedFrameGetsNoAnswer()
    {
        var server = ServeAsync(_serverStop.Token);
        await using (var pipe = new System.IO.Pipes.NamedPipeClientStream(".", BrowserBridgeSecurity.PipeName, System.IO.Pipes.PipeDirection.InOut, System.IO.Pipes.PipeOptions.CurrentUserOnly))
        {
            await pipe.ConnectAsync(5_000);
            byte[] frame = [.. new byte[32], .. """{"v":1,"id":"x","type":"status"}"""u8];
            var header = new byte[4];
            BinaryPrimitives.WriteInt32BigEndian(header, frame.Length);
            await pipe.WriteAsync((byte[])[.. header, .. frame]);
            Assert.Equal(0, await pipe.ReadAsync(new byte[4]));
        }

        // The server still answers the host afterwards.
        var replies = await RunHostAsync("""{"v":1,"id":"a3","type":"list_logins","page_url":"https://example.com/"}""");
        Assert.True(replies[0].GetProperty("ok").GetBoolean());
        _serverStop.Cancel();
        await server;
    }

    [Fact]
    public async Task HostAnswersAppNotReachableWhenNoServerListens()
    {
        var replies = await RunHostAsync("""{"v":1,"id":"a4","type":"list_logins","page_url":"https://example.com/"}""");

        Assert.Equal("app_unavailable", replies[0].GetProperty("error").GetProperty("code").GetString());
    }

    [Fact]
    public async Task HostProgramAnswersOneFramedMessageOnStdin()
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Pritabex.NativeHost.dll"));
        start.ArgumentList.Add(Origin);
        using var process = Process.Start(start)!;
        await process.StandardInput.BaseStream.WriteAsync(Frame("""{"v":1,"id":"p1","type":"hello"}"""));
        process.StandardInput.Close();

        var reply = await NativeMessagingProtocol.ReadPayloadAsync(process.StandardOutput.BaseStream);
        await process.WaitForExitAsync();

        Assert.Equal("p1", JsonDocument.Parse(reply!).RootElement.GetProperty("id").GetString());
        Assert.Equal(0, process.ExitCode);
    }

    [Fact]
    public async Task AutofillOffersOnlyThePagesLoginAndRecordsItsUse()
    {
        var store = new LocalAccountStore(_directory);
        var session = (await new LocalAccountService(store, new VaultKeyProtector())
            .RegisterAsync(new RegisterLocalAccountRequest("Ana", "ana@example.com", "Plavi-Kamion-42-Ljeto!"))).Session;
        var items = new VaultItemService(store, new VaultKeyProtector());
        var usage = new LoginUsageService(store, new VaultKeyProtector());
        var autofill = new BrowserAutofillService(items, usage);
        var login = await items.SaveAsync(session, new LoginItem { Title = "Example", Username = "bob", Password = "pw1", Websites = [new Uri("https://example.com/login")] });
        await items.SaveAsync(session, new LoginItem { Title = "Other", Username = "eve", Password = "pw2", Websites = [new Uri("https://other.example/")] });
        var deleted = await items.SaveAsync(session, new LoginItem { Title = "Old", Username = "old", Password = "pw3", Websites = [new Uri("https://example.com/")] });
        await items.DeleteAsync(session, deleted);

        Assert.Equal(login.Id, Assert.Single(await autofill.ListCandidatesAsync(session, "https://example.com/account")).ItemId);
        Assert.Equal("pw1", (await autofill.GetLoginAsync(session, login.Id, "https://example.com/"))?.Password);
        Assert.Null(await autofill.GetLoginAsync(session, login.Id, "https://other.example/"));
        await autofill.RecordLoginUsageAsync(session, login.Id);
        await autofill.RecordLoginUsageAsync(session, login.Id);
        Assert.Equal(2, Assert.Single(await usage.LoadAsync(session)).UseCount);
        await Assert.ThrowsAsync<KeyNotFoundException>(() => autofill.RecordLoginUsageAsync(session, deleted.Id));
    }

    [Fact]
    public void LaunchIntentIsHandedOutOnceAndOnlyForItsSite()
    {
        var intents = new BrowserLaunchIntentService();
        var login = new LoginItem { Title = "Example", Username = "bob", Password = "pw" };
        intents.Register(login, new Uri("https://example.com/login"), shouldSubmit: true);

        Assert.Null(intents.Consume("other.example", null).Login);
        Assert.Null(intents.Consume("example.com", "eve").Login);
        Assert.Equal(login.Id.ToString("N"), intents.Consume("EXAMPLE.com", "bob").Login?.Id);
        Assert.Null(intents.Consume("example.com", "bob").Login);
    }

    private static async Task<JsonElement[]> RunHostAsync(params string[] messages)
    {
        var output = new MemoryStream();
        await BrowserBridgeHost.RunAsync(Origin, new MemoryStream(messages.SelectMany(Frame).ToArray()), output);
        output.Position = 0;
        var replies = new List<JsonElement>();
        while (await NativeMessagingProtocol.ReadPayloadAsync(output) is { } reply)
        {
            replies.Add(JsonDocument.Parse(reply).RootElement);
        }

        return [.. replies];
    }

    private static byte[] Frame(string json)
    {
        var body = Encoding.UTF8.GetBytes(json);
        return [.. BitConverter.GetBytes(body.Length), .. body];
    }

    /// <summary>
    /// The app's side in small: one signed request per connection, an unsigned one is dropped.
    /// </summary>
    private static async Task ServeAsync(CancellationToken cancellationToken)
    {
        try
        {
            while (true)
            {
                await using var pipe = await BrowserBridgeSecurity.CreateServerAsync(cancellationToken);
                await BrowserBridgeSecurity.WaitForTrustedClientAsync(pipe, cancellationToken);
                var length = BinaryPrimitives.ReadInt32BigEndian(await pipe.ReadExactAsync(4, cancellationToken));
                var frame = BrowserBridgeSecurity.UnwrapFrame(await pipe.ReadExactAsync(length, cancellationToken));
                try
                {
                    BrowserBridgeSecurity.VerifyRequestSignature(frame);
                }
                catch (System.Security.Cryptography.CryptographicException)
                {
                    continue;
                }

                var response = new BrowserBridgeResponse
                {
                    Id = frame.Request.Id,
                    Ok = true,
                    Type = frame.Request.Type,
                    Data = frame.Request.Type == "status"
                        ? new BrowserBridgeStatus(true, true, "Ana")
                        : new[] { new Pritabex.BrowserBridge.BrowserLoginCandidate(Guid.NewGuid().ToString("N"), "Example", "bob") }
                };
                var reply = BrowserBridgeSecurity.WrapFrame(BrowserBridgeFrame.ForResponse(response), frame.Request);
                var header = new byte[4];
                BinaryPrimitives.WriteInt32BigEndian(header, reply.Length);
                await pipe.WriteAsync((byte[])[.. header, .. reply], cancellationToken);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }
}
