using System.Text.Json;

namespace Pritabex.BrowserBridge;

internal static class BrowserBridgeJson
{
    /// <summary>
    /// Strict parsing, as the passkey bridge does: exact property names, no comments or trailing
    /// commas, shallow nesting.
    /// </summary>
    public static BrowserBridgeJsonContext Context { get; } = new(new JsonSerializerOptions
    {
        PropertyNameCaseInsensitive = false,
        MaxDepth = 12,
        AllowTrailingCommas = false,
        ReadCommentHandling = JsonCommentHandling.Disallow
    });
}
