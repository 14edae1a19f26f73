/*
 * Turns UTF-8 JSON payloads into bridge requests or responses through the source-generated
 * context, and throws InvalidDataException when the JSON is the literal null instead of returning
 * null.
 */
namespace Pritabex.BrowserBridge;

using System.Text.Json;
using System.Text.Json.Serialization;

public static class BrowserBridgeSerializer
{
    public static BrowserBridgeRequest DeserializeRequest(ReadOnlySpan<byte> payload)
    {
        return JsonSerializer.Deserialize(payload, BrowserBridgeJson.Context.BrowserBridgeRequest)
               ?? throw new InvalidDataException("Browser bridge zahtjev je prazan.");
    }

    public static BrowserBridgeResponse DeserializeResponse(ReadOnlySpan<byte> payload)
    {
        return JsonSerializer.Deserialize(payload, BrowserBridgeJson.Context.BrowserBridgeResponse)
               ?? throw new InvalidDataException("Browser bridge odgovor je prazan.");
    }
}
