/*
 * Immutable results carrying an updated passkey item and signature, plus authenticator data for
 * assertions.
 */
using Pritabex.Domain;

namespace Pritabex.Application.Security;

public sealed record PasskeySignatureResult(PasskeyItem UpdatedItem, byte[] Signature);

public sealed record PasskeyAssertionResult(PasskeyItem UpdatedItem, byte[] AuthenticatorData, byte[] Signature);
