/*
 * Card or compact list layout; Cards, being zero, is the default.
 */
namespace Pritabex.App.ViewModels
{
    public enum VaultViewMode
    {
        Cards,
        CompactList,
    }
}
