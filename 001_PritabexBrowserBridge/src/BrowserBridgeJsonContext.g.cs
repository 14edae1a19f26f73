namespace Pritabex.BrowserBridge
{
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Pritabex.BrowserBridge.BrowserBridgeRequest))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Pritabex.BrowserBridge.BrowserBridgeResponse))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Pritabex.BrowserBridge.BrowserBridgeStatus))]
    internal sealed partial class BrowserBridgeJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
