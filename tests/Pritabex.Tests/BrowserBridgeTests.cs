/*
 * Checks the bridge's input guards without a pipe or app: the origin allow-list, JSON parsing, and
 * the frame length limit.
 */
using System.Buffers.Binary;
using System.Text;
using Pritabex.BrowserBridge;

namespace Pritabex.Tests;

public class BrowserBridgeTests
{
    private static ValueTask<BrowserBridgeResponse> Handle(string origin, string json) =>
        BrowserBridgeRequestHandler.HandleAsync(origin, Encoding.UTF8.GetBytes(json));

    [Fact]
    public async Task DisallowedOriginIsRefused()
    {
        var response = await Handle("chrome-extension://drugo/", """{"v":1,"id":"r1","type":"hello"}""");

        Assert.False(response.Ok);
        // A refused origin gets no id back, so nothing from the request is echoed.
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
    public async Task OversizedFrameLengthIsRefused()
    {
        var header = new byte[4];
        // The stream holds only the header, so InvalidDataException rather than an end-of-stream
        // error shows the length is rejected before any body is read.
        BinaryPrimitives.WriteUInt32LittleEndian(header, 1_048_577);

        await Assert.ThrowsAsync<InvalidDataException>(
            async () => await NativeMessagingProtocol.ReadPayloadAsync(new MemoryStream(header)));
    }
}
