namespace Pritabex.Security;

/// <summary>
/// Five strength levels whose underlying values rise from VeryWeak (0) to VeryStrong (4).
/// </summary>
public enum PasswordStrengthLevel
{
    VeryWeak,
    Weak,
    Fair,
    Strong,
    VeryStrong
}
