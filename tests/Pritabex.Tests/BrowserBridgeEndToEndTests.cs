/*
 * Drives the browser bridge end to end: an account registered in a temporary directory, an
 * autofill pipe server started with its unlocked session, and the native host run against
 * in-memory streams of length-prefixed JSON. Each test instance sets a fresh pipe name and key
 * path before building the services, and Dispose stops the server and capture service before
 * deleting the directory. RunHostAsync frames a batch of requests, runs the host once over them,
 * and returns every reply it wrote in order.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using Pritabex.Application.Accounts;
using Pritabex.Application.Browser;
using Pritabex.Application.Vaults;
using Pritabex.App.Services;
using Pritabex.BrowserBridge;
using Pritabex.Domain;
using Pritabex.Security;

namespace Pritabex.Tests;

public sealed class BrowserBridgeEndToEndTests : IDisposable
{
    private const string Origin = $"chrome-extension://{BrowserBridgeConstants.ChromeExtensionId}/";
    private const string Page = "https://example.com/login";
    private readonly string _directory = Directory.CreateTempSubdirectory("pritabex-bridge-").FullName;
    private readonly LocalAccountService _accounts;
    private readonly VaultItemService _items;
    private readonly LoginUsageService _usage;
    private readonly BrowserLoginCaptureService _capture;
    private readonly BrowserAutofillPipeServer _server;

    public BrowserBridgeEndToEndTests()
    {
        // These static settings are set before any server or host is built, so every instance uses
        // its own pipe and key file.
        BrowserBridgeSecurity.PipeName = "pritabex-test-" + Guid.NewGuid().ToString("N")[..12];
        BrowserBridgeSecurity.KeyPath = Path.Combine(_directory, "bridge.key");
        // Built as AppServices builds them.
        var services = new StorageServices(_directory);
        (_accounts, _items) = (services.Accounts, services.Items);
        _usage = new LoginUsageService(services.Store, new VaultKeyProtector());
        _capture = new BrowserLoginCaptureService(_items);
        _server = new BrowserAutofillPipeServer(new BrowserAutofillService(_items, _usage), _capture, new BrowserLaunchIntentService());
    }

    public void Dispose()
    {
        _server.Dispose();
        _capture.Dispose();
        Directory.Delete(_directory, true);
    }

    [Fact]
    public async Task HostFillsThePagesLoginFromTheUnlockedAppAndRecordsItsUse()
    {
        var session = await StartAppAsync();
        var login = await _items.SaveAsync(session, new LoginItem { Title = "Example", Username = "bob", Password = "pw1", Websites = [new Uri(Page)] });
        await _items.SaveAsync(session, new LoginItem { Title = "Other", Username = "eve", Password = "pw2", Websites = [new Uri("https://other.example/")] });
        // A third login for the same page is saved and then deleted, so the single list_logins
        // match shows that deleted items are skipped.
        await _items.DeleteAsync(session, await _items.SaveAsync(session, new LoginItem { Title = "Old", Username = "old", Password = "pw3", Websites = [new Uri(Page)] }));
        var id = login.Id.ToString("N");

        // One host run answers all six requests in order, so replies[i] belongs to the i-th
        // message.
        var replies = await RunHostAsync(
            """{"v":1,"id":"a1","type":"hello"}""",
            """{"v":1,"id":"a2","type":"status"}""",
            $$"""{"v":1,"id":"a3","type":"list_logins","page_url":"{{Page}}"}""",
            $$"""{"v":1,"id":"a4","type":"get_login","page_url":"{{Page}}","item_id":"{{id}}"}""",
            $$"""{"v":1,"id":"a5","type":"get_login","page_url":"https://other.example/","item_id":"{{id}}"}""",
            $$"""{"v":1,"id":"a6","type":"record_login_use","page_url":"{{Page}}","item_id":"{{id}}"}""");

        Assert.Equal("hello", replies[0].GetProperty("type").GetString());
        Assert.All(replies[..2], reply => Assert.True(reply.GetProperty("data").GetProperty("vault_unlocked").GetBoolean()));
        Assert.Equal(id, Assert.Single(replies[2].GetProperty("data").EnumerateArray()).GetProperty("item_id").GetString());
        Assert.Equal("pw1", replies[3].GetProperty("data").GetProperty("password").GetString());
        // The item id alone is not enough: asking for it from a page outside its website gets
        // login_not_found.
        Assert.Equal("login_not_found", replies[4].GetProperty("error").GetProperty("code").GetString());
        Assert.True(replies[5].GetProperty("ok").GetBoolean());
        Assert.Equal(login.Id, Assert.Single(await _usage.LoadAsync(session)).ItemId);

        // Once the app stops serving (locked), the host says the app is not reachable.
        _server.Stop();
        replies = await RunHostAsync($$"""{"v":1,"id":"a7","type":"list_logins","page_url":"{{Page}}"}""");
        Assert.Equal("app_unavailable", replies[0].GetProperty("error").GetProperty("code").GetString());
    }

    [Fact]
    public async Task LoginTypedOnAPageIsOfferedAndSavedOnConfirm()
    {
        var session = await StartAppAsync();

        var replies = await RunHostAsync(
            $$"""{"v":1,"id":"c1","type":"capture_login","page_url":"{{Page}}","username":"mia","password":"Tajna-77"}""",
            $$"""{"v":1,"id":"c2","type":"pending_login","page_url":"{{Page}}"}""");
        // The pending_id from the second reply ties the later confirm, sent in a separate host
        // run, to the captured credentials.
        var pendingId = replies[1].GetProperty("data").GetProperty("pending_id").GetString();
        replies = await RunHostAsync($$"""{"v":1,"id":"c3","type":"confirm_login","page_url":"{{Page}}","pending_id":"{{pendingId}}"}""");

        Assert.True(replies[0].GetProperty("ok").GetBoolean());
        // The vault held no items before, so exactly one saved login shows the confirm stored the
        // capture.
        var saved = Assert.IsType<LoginItem>(Assert.Single(await _items.LoadAsync(session)));
        Assert.Equal(("mia", "Tajna-77"), (saved.Username, saved.Password));
    }

    [Fact]
    public async Task TamperedFrameGetsNoAnswer()
    {
        await StartAppAsync();
        await using (var pipe = new System.IO.Pipes.NamedPipeClientStream(".", BrowserBridgeSecurity.PipeName, System.IO.Pipes.PipeDirection.InOut, System.IO.Pipes.PipeOptions.CurrentUserOnly))
        {
            await pipe.ConnectAsync(5_000);
            // The frame is built by hand, bypassing the host, with 32 zero bytes before the JSON
            // and a big-endian length, and the server must close the pipe without replying.
            byte[] frame = [.. new byte[32], .. """{"v":1,"id":"x","type":"status"}"""u8];
            var header = new byte[4];
            BinaryPrimitives.WriteInt32BigEndian(header, frame.Length);
            await pipe.WriteAsync((byte[])[.. header, .. frame]);
            // A read of zero bytes means the server closed the pipe instead of answering.
            Assert.Equal(0, await pipe.ReadAsync(new byte[4]));
        }

        // The server still answers the host afterwards.
        var replies = await RunHostAsync($$"""{"v":1,"id":"t1","type":"list_logins","page_url":"{{Page}}"}""");
        Assert.True(replies[0].GetProperty("ok").GetBoolean());
    }

    [Fact]
    public async Task HostProgramAnswersOneFramedMessageOnStdin()
    {
        // Runs the built host assembly with dotnet and the extension origin as its argument;
        // closing stdin after one frame lets the host finish, and it must exit with 0.
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Pritabex.NativeHost.dll"));
        start.ArgumentList.Add(Origin);
        using var process = Process.Start(start)!;
        await process.StandardInput.BaseStream.WriteAsync(Frame("""{"v":1,"id":"p1","type":"hello"}"""));
        process.StandardInput.Close();

        var reply = await NativeMessagingProtocol.ReadPayloadAsync(process.StandardOutput.BaseStream);
        await process.WaitForExitAsync();

        var answer = JsonDocument.Parse(reply!).RootElement;
        Assert.Equal("p1", answer.GetProperty("id").GetString());
        // No app serves the pipe, so the host answers alone and the vault counts as locked.
        Assert.False(answer.GetProperty("data").GetProperty("vault_unlocked").GetBoolean());
        Assert.Equal(0, process.ExitCode);
    }

    [Fact]
    public void LaunchIntentIsHandedOutOnceAndOnlyForItsSite()
    {
        var intents = new BrowserLaunchIntentService();
        var login = new LoginItem { Title = "Example", Username = "bob", Password = "pw" };
        intents.Register(login, new Uri("https://example.com/login"), shouldSubmit: true);

        // The other site and the wrong username both get nothing without using up the intent, the
        // host name matches regardless of case, and a second matching consume returns null.
        Assert.Null(intents.Consume("other.example", null).Login);
        Assert.Null(intents.Consume("example.com", "eve").Login);
        Assert.Equal(login.Id.ToString("N"), intents.Consume("EXAMPLE.com", "bob").Login?.Id);
        Assert.Null(intents.Consume("example.com", "bob").Login);
    }

    /// <summary>
    /// Registers a new account and starts the pipe server with its session, which is what the host
    /// needs to report the vault unlocked.
    /// </summary>
    private async Task<LocalAccountSession> StartAppAsync()
    {
        var session = (await _accounts
            .RegisterAsync(new RegisterLocalAccountRequest("Ana", "ana@example.com", "Plavi-Kamion-42-Ljeto!"))).Session;
        _server.Start(session);
        return session;
    }

    private static async Task<JsonElement[]> RunHostAsync(params string[] messages)
    {
        var output = new MemoryStream();
        await BrowserBridgeHost.RunAsync(Origin, new MemoryStream(messages.SelectMany(Frame).ToArray()), output);
        output.Position = 0;
        var replies = new List<JsonElement>();
        // ReadPayloadAsync returns null at the end of the output stream, which ends the loop.
        while (await NativeMessagingProtocol.ReadPayloadAsync(output) is { } reply)
        {
            replies.Add(JsonDocument.Parse(reply).RootElement);
        }

        return [.. replies];
    }

    private static byte[] Frame(string json)
    {
        var body = Encoding.UTF8.GetBytes(json);
        // Native messaging framing: a 4-byte length in the machine's byte order from BitConverter,
        // then the UTF-8 body.
        return [.. BitConverter.GetBytes(body.Length), .. body];
    }
}
