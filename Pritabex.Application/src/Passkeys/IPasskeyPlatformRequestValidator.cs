/*
 * Turns a raw passkey bridge request into a validated request, synchronously.
 */
using Pritabex.PasskeyBridge;

namespace Pritabex.Application.Passkeys;

public interface IPasskeyPlatformRequestValidator
{
    ValidatedPasskeyRequest Validate(PasskeyBridgeRequest request);
}
