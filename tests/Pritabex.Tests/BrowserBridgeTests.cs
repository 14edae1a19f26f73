using System.Buffers.Binary;
using System.Text;
using Pritabex.BrowserBridge;

namespace Pritabex.Tests;

public class BrowserBridgeTests
{
    private const string ChromeOrigin = "chrome-extension://" + BrowserBridgeConstants.ChromeExtensionId + "/";

    private static ValueTask<BrowserBridgeResponse> Handle(string origin, string json) =>
        BrowserBridgeRequestHandler.HandleAsync(origin, Encoding.UTF8.GetBytes(json));

    [Fact]
    public async Task HelloIsAnsweredWithStatus()
    {
        var response = await Handle(ChromeOrigin, """{"v":1,"id":"r1","type":"hello"}""");

        Assert.True(response.Ok);
        Assert.Equal("r1", response.Id);
        Assert.IsType<BrowserBridgeStatus>(response.Data);
    }

    [Fact]
    public async Task DisallowedOriginIsRefused()
    {
        var response = await Handle("chrome-extension://drugo/", """{"v":1,"id":"r1","type":"hello"}""");

        Assert.False(response.Ok);
        Assert.Null(response.Id);
        Assert.Equal("origin_not_allowed", response.Error?.Code);
    }

    [Fact]
    public async Task BadJsonIsRefused()
    {
        var response = await Handle(BrowserBridgeConstants.FirefoxExtensionId, "{\"v\":1,");

        Assert.Equal("invalid_json", response.Error?.Code);
    }

    [Fact]
    public async Task FramingReadsWhatItWrites()
    {
        var hello = await Handle(ChromeOrigin, """{"v":1,"id":"r2","type":"status"}""");
        using var stream = new MemoryStream();

        await NativeMessagingProtocol.WriteAsync(stream, hello);
        stream.Position = 0;
        var payload = await NativeMessagingProtocol.ReadPayloadAsync(stream);
        var read = BrowserBridgeSerializer.DeserializeResponse(payload);

        Assert.Equal("r2", read.Id);
        Assert.True(read.Ok);
        Assert.Contains("\"app\":\"Pritabex\"", Encoding.UTF8.GetString(payload!));
        Assert.Null(await NativeMessagingProtocol.ReadPayloadAsync(stream));
    }

    [Fact]
    public async Task OversizedFrameLengthIsRefused()
    {
        var header = new byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(header, 1_048_577);

        await Assert.ThrowsAsync<InvalidDataException>(
            async () => await NativeMessagingProtocol.ReadPayloadAsync(new MemoryStream(header)));
    }
}
