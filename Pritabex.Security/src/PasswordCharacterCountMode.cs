/*
 * Selects whether a requested character count is a minimum or an exact count.
 */
namespace Pritabex.Security;

public enum PasswordCharacterCountMode
{
    Minimum,
    Exact
}
