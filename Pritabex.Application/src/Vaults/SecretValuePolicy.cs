/*
 * Treats null and empty secret strings alike: Required throws ArgumentException with the caller's
 * message, while Optional returns null for them.
 */
namespace Pritabex.Application.Vaults;

public static class SecretValuePolicy
{
    public static string Required(string? value, string message)
    {
        if (string.IsNullOrEmpty(value))
        {
            throw new ArgumentException(message);
        }

        return value;
    }

    public static string? Optional(string? value) => string.IsNullOrEmpty(value) ? null : value;
}
