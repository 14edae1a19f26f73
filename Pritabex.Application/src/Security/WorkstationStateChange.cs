/*
 * Kinds of session change, such as locking or suspending; None, the zero value, is the default.
 */
namespace Pritabex.Application.Security;

public enum WorkstationStateChange
{
    None,
    SessionLocked,
    UserSwitching,
    SessionDisconnected,
    Suspending
}
