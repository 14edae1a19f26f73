using System.Text.Json;
using System.Text.Json.Serialization;

namespace Pritabex.BrowserBridge;

[JsonSerializable(typeof(BrowserBridgeRequest))]
[JsonSerializable(typeof(BrowserBridgeResponse))]
[JsonSerializable(typeof(BrowserBridgeStatus))]
[JsonSerializable(typeof(BrowserLoginCandidate[]))]
[JsonSerializable(typeof(BrowserVaultLogin))]
[JsonSerializable(typeof(BrowserLaunchLogin))]
[JsonSerializable(typeof(BrowserPendingLogin))]
[JsonSerializable(typeof(bool))]
[JsonSerializable(typeof(JsonElement))]
internal sealed partial class BrowserBridgeJsonContext : JsonSerializerContext
{
}
