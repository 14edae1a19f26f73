using System.Formats.Cbor;
using Pritabex.Application.Security;
using Pritabex.PasskeyBridge;

namespace Pritabex.Application.Passkeys;

/// <summary>
/// Checks a request from the Windows passkey plug-in before the vault is touched. A binary request
/// carries the platform's CTAP2 CBOR parameters in EncodedRequest; a JSON request carries the
/// fields themselves. Whatever must be refused throws, and the handler answers operation_failed.
/// </summary>
public sealed class WindowsPasskeyPlatformRequestValidator : IPasskeyPlatformRequestValidator
{
    private const int MaximumTextLength = 256;
    private const int MaximumUserHandleBytes = 64;
    private const int MaximumCredentialIdBytes = 1024;
    private const int MaximumCredentialIds = 64;
    private const int MaximumAlgorithms = 16;
    private const int ClientDataHashBytes = 32;

    public ValidatedPasskeyRequest Validate(PasskeyBridgeRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // An unknown type is left for the handler, which answers unsupported_operation.
        if (request.EncodedRequest is { Length: > 0 } encoded)
        {
            request = Decode(request, encoded);
        }

        var creating = request.Type == "make_credential";
        var algorithms = request.Algorithms ?? [];
        // ES256 is the only key type PasskeyCredentialService creates.
        if (creating && (algorithms.Length > MaximumAlgorithms || !algorithms.Contains(PasskeyCredentialService.Es256Algorithm)))
        {
            throw new NotSupportedException("Stranica ne podržava ES256, jedini passkey algoritam koji PRITABEX trenutno prihvata.");
        }

        var credentialIds = request.CredentialIds ?? [];
        if (credentialIds.Length > MaximumCredentialIds ||
            credentialIds.Any(id => id is not { Length: > 0 and <= MaximumCredentialIdBytes }) ||
            request.ClientDataHash is not { Length: ClientDataHashBytes } ||
            request.UserHandle?.Length > MaximumUserHandleBytes)
        {
            throw new InvalidDataException("Passkey zahtjev ima polje nedozvoljene veličine.");
        }

        return new ValidatedPasskeyRequest(
            request.Type,
            // The same canonical form PasskeyCredentialService stores.
            PasskeyCredentialService.NormalizeRelyingPartyId(request.RelyingPartyId ?? string.Empty),
            Text(request.RelyingPartyName),
            request.UserHandle ?? [],
            Text(request.UserName),
            Text(request.UserDisplayName),
            creating ? algorithms : [],
            credentialIds,
            request.ClientDataHash);
    }

    private static string Text(string? value) => value?.Length > MaximumTextLength
        ? throw new InvalidDataException("Passkey zahtjev ima predug tekst.")
        : value ?? string.Empty;

    /// <summary>
    /// Reads the CTAP2 authenticatorMakeCredential / authenticatorGetAssertion parameter map, with
    /// or without its leading command byte (1 or 2; a parameter map itself starts at 0xA0).
    /// Unknown keys (extensions, options, PIN/UV parameters) are skipped.
    /// </summary>
    private static PasskeyBridgeRequest Decode(PasskeyBridgeRequest request, byte[] encoded)
    {
        var creating = request.Type == "make_credential";
        var command = creating ? 1 : 2;
        var body = encoded[0] < 0xA0 ? encoded[0] == command ? encoded[1..] : throw new InvalidDataException("Passkey CTAP naredba ne odgovara operaciji.") : encoded;
        try
        {
            var reader = new CborReader(body, CborConformanceMode.Ctap2Canonical);
            var result = request;
            var count = reader.ReadStartMap() ?? throw new InvalidDataException("Passkey CTAP zahtjev nije ispravan.");
            for (var i = 0; i < count; i++)
            {
                result = (creating, reader.ReadInt32()) switch
                {
                    (true, 1) or (false, 2) => result with { ClientDataHash = reader.ReadByteString() },
                    (true, 2) => ReadMap(reader, result, (r, key, value) => key switch
                    {
                        "id" => r with { RelyingPartyId = value.ReadTextString() },
                        "name" => r with { RelyingPartyName = value.ReadTextString() },
                        _ => Skip(value, r)
                    }),
                    (true, 3) => ReadMap(reader, result, (r, key, value) => key switch
                    {
                        "id" => r with { UserHandle = value.ReadByteString() },
                        "name" => r with { UserName = value.ReadTextString() },
                        "displayName" => r with { UserDisplayName = value.ReadTextString() },
                        _ => Skip(value, r)
                    }),
                    (true, 4) => result with { Algorithms = ReadArray(reader, MaximumAlgorithms, "alg", value => value.ReadInt32()) },
                    (true, 5) or (false, 3) => result with { CredentialIds = ReadArray(reader, MaximumCredentialIds, "id", value => value.ReadByteString()) },
                    (false, 1) => result with { RelyingPartyId = reader.ReadTextString() },
                    _ => Skip(reader, result)
                };
            }

            reader.ReadEndMap();
            return reader.BytesRemaining == 0 ? result : throw new InvalidDataException("Passkey CTAP zahtjev ima višak podataka.");
        }
        catch (CborContentException exception)
        {
            throw new InvalidDataException("Passkey CTAP zahtjev nije ispravan.", exception);
        }
    }

    private static PasskeyBridgeRequest ReadMap(CborReader reader, PasskeyBridgeRequest request, Func<PasskeyBridgeRequest, string, CborReader, PasskeyBridgeRequest> field)
    {
        var count = reader.ReadStartMap();
        for (var i = 0; i < count; i++)
        {
            request = field(request, reader.ReadTextString(), reader);
        }

        reader.ReadEndMap();
        return request;
    }

    /// <summary>
    /// Reads an array of maps (PublicKeyCredentialParameters or descriptors) and keeps one member of each.
    /// </summary>
    private static T[] ReadArray<T>(CborReader reader, int maximum, string member, Func<CborReader, T> read)
    {
        var count = reader.ReadStartArray();
        if (count is null or < 0 || count > maximum)
        {
            throw new InvalidDataException("Passkey zahtjev ima previše stavki.");
        }

        var values = new List<T>();
        for (var i = 0; i < count; i++)
        {
            var entries = reader.ReadStartMap();
            for (var j = 0; j < entries; j++)
            {
                if (reader.ReadTextString() == member) values.Add(read(reader));
                else reader.SkipValue();
            }

            reader.ReadEndMap();
        }

        reader.ReadEndArray();
        return [.. values];
    }

    private static PasskeyBridgeRequest Skip(CborReader reader, PasskeyBridgeRequest request)
    {
        reader.SkipValue();
        return request;
    }
}
