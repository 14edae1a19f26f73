/*
 * Declares a contract that turns generation options into one password string.
 */
namespace Pritabex.Security;

public interface IPasswordGenerator
{
    string Generate(PasswordGenerationOptions options);
}
