using System.Text.Json.Serialization;

namespace Pritabex.PasskeyBridge;

[JsonSerializable(typeof(PasskeyBridgeRequest))]
[JsonSerializable(typeof(PasskeyBridgeResponse))]
internal sealed partial class PasskeyBridgeJsonContext : JsonSerializerContext
{
}
