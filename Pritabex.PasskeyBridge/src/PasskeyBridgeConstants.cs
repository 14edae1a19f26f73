/*
 * Shared settings for the bridge: protocol version, 256 KiB message cap, pipe name and two magic
 * values.
 */
namespace Pritabex.PasskeyBridge;

public static class PasskeyBridgeConstants
{
    public const int ProtocolVersion = 2;
    public const int MaximumMessageBytes = 256 * 1024;
    public const string PipeName = "PRITABEX.PasskeyProvider.v1";
    public const uint BinaryRequestMagic = 0x52504B4Cu;
    public const uint BinaryResponseMagic = 0x53504B4Cu;
}
