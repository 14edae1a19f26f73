/*
 * Fixed feature switches; passkey support is always reported as disabled.
 */
namespace Pritabex.App;

internal static class ProductFeatures
{
    public static bool PasskeysEnabled => false;
}
