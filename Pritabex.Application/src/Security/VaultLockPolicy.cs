namespace Pritabex.Application.Security;

/// <summary>
/// Decides which workstation state changes must lock the vault without delay.
/// </summary>
public static class VaultLockPolicy
{
    // Screen locking, session lock, and sleep change who can presently reach the workstation.
    public static bool RequiresImmediateLock(WorkstationStateChange stateChange)
    {
        // Every other state change returns false and leaves the lock decision elsewhere.
        return stateChange is
            WorkstationStateChange.UserSwitching or
            WorkstationStateChange.SessionLocked or
            WorkstationStateChange.Suspending;
    }
}
