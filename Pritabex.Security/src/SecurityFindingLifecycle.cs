namespace Pritabex.Security;

/// <summary>
/// Where a security finding stands. Active is the first member, so a new finding reads as Active.
/// </summary>
public enum SecurityFindingLifecycle
{
    Active,
    Resolved,
    Ignored,
    Reopened
}
