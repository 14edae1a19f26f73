/*
 * Serializes a get_assertion request into the bridge's binary form, reads it back, and checks
 * which fields survive the round trip.
 */
using Pritabex.PasskeyBridge;

namespace Pritabex.Tests;

public class PasskeyBridgeTests
{
    [Fact]
    public void BinaryRequestRoundTrips()
    {
        var request = new PasskeyBridgeRequest
        {
            ProtocolVersion = PasskeyBridgeConstants.ProtocolVersion,
            Id = "ignored",
            Type = "get_assertion",
            TransactionId = Guid.NewGuid(),
            EncodedRequest = [1, 2, 3, 4],
            RequestSignature = [5, 6],
            UserVerificationSignature = null
        };

        var payload = PasskeyBinarySerializer.Serialize(request);
        var read = PasskeyBinarySerializer.DeserializeRequest(payload);

        // The serializer must recognise its own output as a binary request.
        Assert.True(PasskeyBinarySerializer.IsBinaryRequest(payload));
        Assert.Equal(request.ProtocolVersion, read.ProtocolVersion);
        Assert.Equal(request.Type, read.Type);
        Assert.Equal(request.TransactionId, read.TransactionId);
        // The caller's Id "ignored" is not carried; the read request's Id is rebuilt from the
        // transaction id in 32-digit "N" form.
        Assert.Equal(request.TransactionId.ToString("N"), read.Id);
        Assert.Equal(request.EncodedRequest, read.EncodedRequest);
        Assert.Equal(request.RequestSignature, read.RequestSignature);
        // A null user-verification signature comes back as an empty array rather than null.
        Assert.Empty(read.UserVerificationSignature!);
    }
}
