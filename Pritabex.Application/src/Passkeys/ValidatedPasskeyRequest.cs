/*
 * Immutable record bundling a passkey request's relying party, user, algorithm, credential and
 * client-data-hash values; it holds data only.
 */
namespace Pritabex.Application.Passkeys;

public sealed record ValidatedPasskeyRequest(
    string Type,
    string RelyingPartyId,
    string RelyingPartyName,
    byte[] UserHandle,
    string UserName,
    string UserDisplayName,
    int[] Algorithms,
    byte[][] CredentialIds,
    byte[] ClientDataHash);
