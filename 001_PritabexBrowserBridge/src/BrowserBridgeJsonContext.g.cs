namespace Pritabex.BrowserBridge
{
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Pritabex.BrowserBridge.BrowserBridgeRequest))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Pritabex.BrowserBridge.BrowserBridgeResponse))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Pritabex.BrowserBridge.BrowserBridgeStatus))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Pritabex.BrowserBridge.BrowserLoginCandidate[]))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Pritabex.BrowserBridge.BrowserVaultLogin))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Pritabex.BrowserBridge.BrowserLaunchLogin))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Pritabex.BrowserBridge.BrowserPendingLogin))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(bool))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::System.Text.Json.JsonElement))]
    internal sealed partial class BrowserBridgeJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
