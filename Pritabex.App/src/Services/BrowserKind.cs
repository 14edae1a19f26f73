/*
 * Five browser kinds, numbered from Chrome as 0 to Opera as 4.
 */
namespace Pritabex.App.Services
{
    public enum BrowserKind
    {
        Chrome,
        Edge,
        Brave,
        Firefox,
        Opera,
    }
}
