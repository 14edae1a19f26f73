/*
 * Drives the passkey plug-in end to end. A pipe server is started for the fixture session over a
 * copied vault, and requests are sent to it as length-prefixed payloads. The make_credential
 * request must store one passkey item. Two get_assertion requests must each verify against the
 * returned public key and raise the stored counter, and a malformed request must be answered with
 * an error code. A second test hand-builds a CTAP2 authenticatorMakeCredential command, sends it
 * through the binary serializer, and checks what the validator decodes and refuses.
 */
using System.Buffers.Binary;
using System.Formats.Cbor;
using System.IO.Pipes;
using System.Security.Cryptography;
using Pritabex.Application.Passkeys;
using Pritabex.Application.Security;
using Pritabex.Domain;
using Pritabex.PasskeyBridge;

namespace Pritabex.Tests;

public sealed class PasskeyProviderTests(StorageFixture fixture) : IClassFixture<StorageFixture>
{
    /// <summary>
    /// A 32-byte SHA-256 hash shared by every request. It is also appended to the authenticator
    /// data when a signature is checked.
    /// </summary>
    private static readonly byte[] ClientDataHash = SHA256.HashData("{\"type\":\"webauthn.get\"}"u8);

    [Fact]
    public async Task PlugInCreatesAPasskeyInTheVaultAndSignsWithIt()
    {
        var services = fixture.CopyVault();
        // The pipe name is random per test, so parallel runs never meet another server's pipe.
        using var server = new PasskeyProviderPipeServer(new PasskeyBridgeRequestHandler(
            services.Items, new PasskeyCredentialService(), new WindowsPasskeyPlatformRequestValidator()))
        { PipeName = "pritabex-passkey-" + Guid.NewGuid().ToString("N") };
        // The server handles requests against the fixture session, while the item service reads
        // the copied directory that session opens.
        server.Start(fixture.Session);
        // CurrentUserOnly restricts the connection to pipes owned by the same user; ConnectAsync
        // then waits up to 5,000 ms.
        await using var pipe = new NamedPipeClientStream(".", server.PipeName, PipeDirection.InOut, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
        await pipe.ConnectAsync(5_000);

        // Algorithms lists -257 (RS256) before -7 (ES256). The EC import below expects ES256 to be
        // chosen anyway.
        var created = await SendAsync(pipe, Request("make_credential") with
        {
            RelyingPartyName = "Primjer", UserHandle = [7, 7, 7], UserName = "ana", Algorithms = [-257, -7]
        });
        // Creating the credential must leave exactly one passkey item, holding the same credential
        // id and SPKI key the response returned.
        var passkey = Assert.Single((await services.Items.LoadAsync(fixture.Session)).OfType<PasskeyItem>());
        Assert.Equal(passkey.CredentialId, created.Result!.CredentialId);
        Assert.Equal(passkey.PublicKeySpki, created.Result.PublicKeySpki);

        using var publicKey = ECDsa.Create();
        publicKey.ImportSubjectPublicKeyInfo(created.Result.PublicKeySpki, out _);
        for (var counter = 1u; counter <= 2; counter++)
        {
            var assertion = (await SendAsync(pipe, Request("get_assertion") with { CredentialIds = [passkey.CredentialId] })).Result!;
            // A WebAuthn assertion signs the authenticator data followed by the client data hash,
            // in DER-encoded ECDSA form.
            Assert.True(publicKey.VerifyData((byte[])[.. assertion.AuthenticatorData!, .. ClientDataHash], assertion.Signature!,
                HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence));
            // Offset 33 skips the 32-byte RP id hash and the flags byte, reaching the big-endian
            // signature counter. It must read 1 after the first assertion and 2 after the second.
            Assert.Equal(counter, BinaryPrimitives.ReadUInt32BigEndian(assertion.AuthenticatorData.AsSpan(33)));
        }

        // The counter is persisted: the reloaded item holds 2 after the two assertions.
        Assert.Equal(2u, Assert.Single((await services.Items.LoadAsync(fixture.Session)).OfType<PasskeyItem>()).SignatureCount);
        // A three-byte client data hash (SHA-256 gives 32) is answered with an error response
        // carrying "operation_failed" rather than a thrown exception.
        var refused = await SendAsync(pipe, Request("get_assertion") with { ClientDataHash = [1, 2, 3] });
        Assert.Equal("operation_failed", refused.Error?.Code);
    }

    [Fact]
    public void ValidatorDecodesThePlatformsCtapRequestAndRefusesOneWithoutEs256()
    {
        // The validator must lowercase "EXAMPLE.com", keep the one-byte user handle [9] and the
        // single algorithm, and pass the hash through. It must throw NotSupportedException when
        // ES256 (-7) is not among the offered algorithms.
        var validator = new WindowsPasskeyPlatformRequestValidator();
        var valid = validator.Validate(Binary(-7));

        Assert.Equal(("example.com", "ana", -7, 9), (valid.RelyingPartyId, valid.UserName, Assert.Single(valid.Algorithms), Assert.Single(valid.UserHandle)));
        Assert.Equal(ClientDataHash, valid.ClientDataHash);
        Assert.Throws<NotSupportedException>(() => validator.Validate(Binary(-257)));
    }

    /// <summary>
    /// The mixed-case "Example.com" relying party id is sent as-is in both pipe requests.
    /// </summary>
    private static PasskeyBridgeRequest Request(string type) => new()
    {
        ProtocolVersion = PasskeyBridgeConstants.ProtocolVersion, Id = Guid.NewGuid().ToString("N"), Type = type,
        RelyingPartyId = "Example.com", ClientDataHash = ClientDataHash
    };

    /// <summary>An authenticatorMakeCredential command as the Windows plug-in hands it over.</summary>
    private static PasskeyBridgeRequest Binary(int algorithm)
    {
        // Ctap2Canonical enforces CTAP2's canonical CBOR rules. The map keys 1 to 4 are
        // clientDataHash, rp, user and pubKeyCredParams.
        var writer = new CborWriter(CborConformanceMode.Ctap2Canonical);
        writer.WriteStartMap(4);
        writer.WriteInt32(1);
        writer.WriteByteString(ClientDataHash);
        writer.WriteInt32(2);
        writer.WriteStartMap(1);
        writer.WriteTextString("id");
        writer.WriteTextString("EXAMPLE.com");
        writer.WriteEndMap();
        writer.WriteInt32(3);
        writer.WriteStartMap(2);
        writer.WriteTextString("id");
        writer.WriteByteString([9]);
        writer.WriteTextString("name");
        writer.WriteTextString("ana");
        writer.WriteEndMap();
        writer.WriteInt32(4);
        writer.WriteStartArray(1);
        writer.WriteStartMap(2);
        writer.WriteTextString("alg");
        writer.WriteInt32(algorithm);
        writer.WriteTextString("type");
        writer.WriteTextString("public-key");
        writer.WriteEndMap();
        writer.WriteEndArray();
        writer.WriteEndMap();
        // The leading byte 1 is the CTAP2 authenticatorMakeCredential command code, placed before
        // the CBOR map. The request is serialized and read back so the validator gets it exactly
        // as the binary bridge delivers it.
        var request = new PasskeyBridgeRequest { Id = "x", Type = "make_credential", TransactionId = Guid.NewGuid(), EncodedRequest = [1, .. writer.Encode()] };
        return PasskeyBinarySerializer.DeserializeRequest(PasskeyBinarySerializer.Serialize(request));
    }

    /// <summary>
    /// Frames one request as a 4-byte little-endian length followed by the serialized payload, then
    /// reads one response with the shared pipe protocol reader.
    /// </summary>
    private static async Task<PasskeyBridgeResponse> SendAsync(Stream pipe, PasskeyBridgeRequest request)
    {
        var payload = PasskeyBridgeSerializer.Serialize(request);
        var header = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(header, payload.Length);
        await pipe.WriteAsync(header);
        await pipe.WriteAsync(payload);
        return PasskeyBridgeSerializer.DeserializeResponse((await PasskeyPipeProtocol.ReadAsync(pipe, CancellationToken.None))!);
    }
}
