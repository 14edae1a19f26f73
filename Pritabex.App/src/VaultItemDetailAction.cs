/*
 * Three detail actions; None, being zero, is the default value.
 */
namespace Pritabex.App
{
    public enum VaultItemDetailAction
    {
        None,
        OpenWebsite,
        Autofill,
    }
}
