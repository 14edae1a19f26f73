using System.Security.Cryptography;
using System.Text.Json;

namespace Pritabex.BrowserBridge;

/// <summary>
/// The native-messaging host the browser starts (Pritabex.NativeHost): it answers the extension on
/// stdin/stdout and hands vault requests to the running app over its pipe.
/// </summary>
public static class BrowserBridgeHost
{
    /// <summary>
    /// Chromium passes the caller's origin first (and --parent-window=N on Windows); Firefox passes
    /// the manifest path, then the add-on id. Either way the origin is the last plain argument.
    /// </summary>
    public static Task Main(string[] args) =>
        RunAsync(
            args.LastOrDefault(argument => !argument.StartsWith("--", StringComparison.Ordinal)) ?? string.Empty,
            Console.OpenStandardInput(),
            Console.OpenStandardOutput());

    /// <summary>
    /// Answers every message until the input ends. A broken frame gets a protocol error and ends
    /// the loop, since the next frame's start can no longer be found.
    /// </summary>
    public static async Task RunAsync(string origin, Stream input, Stream output, CancellationToken cancellationToken = default)
    {
        while (true)
        {
            byte[]? payload;
            try
            {
                payload = await NativeMessagingProtocol.ReadPayloadAsync(input, cancellationToken);
            }
            catch (InvalidDataException exception)
            {
                await NativeMessagingProtocol.WriteAsync(output, BrowserBridgeRequestHandler.ProtocolError(exception.Message), cancellationToken);
                return;
            }

            if (payload is null)
            {
                return;
            }

            var response = await BrowserBridgeRequestHandler.HandleAsync(origin, payload, ForwardAsync, cancellationToken);
            // The host alone knows only that it runs; a running app's status adds the vault state.
            if (response is { Ok: true, Type: "hello" or "status" })
            {
                var appStatus = await ForwardAsync(new BrowserBridgeRequest { ProtocolVersion = 1, Id = response.Id, Type = "status" }, cancellationToken);
                response = appStatus.Ok ? appStatus with { Type = response.Type } : response;
            }

            await NativeMessagingProtocol.WriteAsync(output, response, cancellationToken);
        }
    }

    private static async ValueTask<BrowserBridgeResponse> ForwardAsync(BrowserBridgeRequest request, CancellationToken cancellationToken)
    {
        try
        {
            return await BrowserBridgeSecurity.SendAsync(request, cancellationToken);
        }
        catch (Exception exception) when (exception is IOException or TimeoutException or UnauthorizedAccessException or CryptographicException or JsonException)
        {
            return BrowserBridgeRequestHandler.VaultError(request.Id, "app_unavailable", "Aplikacija PRITABEX nije pokrenuta ili nije dostupna.");
        }
    }
}
