/*
 * Maps raw Windows notification codes to workstation state changes: session lock, logoff and
 * disconnects, plus power-broadcast suspend. Codes are truncated to 32 bits unchecked, and
 * unlisted values map to None.
 */
namespace Pritabex.Application.Security;

public static class WindowsWorkstationEventClassifier
{
    public const uint ConsoleDisconnect = 2;
    public const uint RemoteDisconnect = 4;
    public const uint SessionLogoff = 6;
    public const uint SessionLock = 7;
    /// <summary>
    /// Suspend shares the value 4 with RemoteDisconnect but is only tested in the power-broadcast
    /// switch, so the two never clash.
    /// </summary>
    public const uint Suspend = 4;

    public static WorkstationStateChange ClassifySessionChange(nuint notificationCode) =>
        unchecked((uint)notificationCode) switch
        {
            SessionLock => WorkstationStateChange.SessionLocked,
            SessionLogoff => WorkstationStateChange.UserSwitching,
            ConsoleDisconnect or RemoteDisconnect => WorkstationStateChange.SessionDisconnected,
            _ => WorkstationStateChange.None,
        };

    public static WorkstationStateChange ClassifyPowerBroadcast(nuint notificationCode) =>
        unchecked((uint)notificationCode) switch
        {
            Suspend => WorkstationStateChange.Suspending,
            _ => WorkstationStateChange.None,
        };
}
