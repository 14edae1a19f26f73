/*
 * Weak and reused password findings, each holding item ID, title, field label, and weaknesses or
 * reuse count.
 */
using Pritabex.Domain;

namespace Pritabex.Application.Security;

public sealed record WeakPasswordFinding(
    Guid ItemId,
    string ItemTitle,
    string FieldLabel,
    PasswordWeakness Weaknesses);

public sealed record ReusedPasswordFinding(
    Guid ItemId,
    string ItemTitle,
    string FieldLabel,
    int ReuseCount);
