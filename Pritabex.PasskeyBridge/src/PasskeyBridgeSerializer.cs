/*
 * Converts bridge requests and responses to and from UTF-8 JSON using the type info of one
 * PasskeyBridgeJsonContext built from strict options.
 */
using System.Text.Json;

namespace Pritabex.PasskeyBridge;

public static class PasskeyBridgeSerializer
{
    /// <summary>
    /// Names must match case exactly; trailing commas, comments and nesting deeper than 12 levels
    /// make deserialization throw JsonException.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = false,
        MaxDepth = 12,
        AllowTrailingCommas = false,
        ReadCommentHandling = JsonCommentHandling.Disallow
    };

    private static readonly PasskeyBridgeJsonContext Context = new(Options);

    public static byte[] Serialize(PasskeyBridgeResponse response)
        => JsonSerializer.SerializeToUtf8Bytes(response, Context.PasskeyBridgeResponse);

    public static byte[] Serialize(PasskeyBridgeRequest request)
        => JsonSerializer.SerializeToUtf8Bytes(request, Context.PasskeyBridgeRequest);

    /// <summary>
    /// A payload of JSON null yields null here and is rejected as an empty request.
    /// </summary>
    public static PasskeyBridgeRequest DeserializeRequest(ReadOnlySpan<byte> payload)
        => JsonSerializer.Deserialize(payload, Context.PasskeyBridgeRequest)
            ?? throw new InvalidDataException("Passkey provider zahtjev je prazan.");

    public static PasskeyBridgeResponse DeserializeResponse(ReadOnlySpan<byte> payload)
        => JsonSerializer.Deserialize(payload, Context.PasskeyBridgeResponse)
            ?? throw new InvalidDataException("Passkey provider odgovor je prazan.");
}
