/*
 * Bit flags for the rules a password fails, combined with bitwise OR.
 */
namespace Pritabex.Application.Security;

/// <summary>
/// A short password with no digit is TooShort | MissingDigit, 1 + 8 = 9, while None (0) means every
/// rule passed.
/// </summary>
[Flags]
public enum PasswordWeakness
{
    None = 0,
    TooShort = 1 << 0,
    MissingUppercase = 1 << 1,
    MissingLowercase = 1 << 2,
    MissingDigit = 1 << 3,
    MissingSymbol = 1 << 4
}
