/*
 * Four strength ratings whose underlying values rise from Weak (0) to Strong (3).
 */
namespace Pritabex.Security;

public enum MasterPasswordStrength
{
    Weak,
    Fair,
    Good,
    Strong
}
