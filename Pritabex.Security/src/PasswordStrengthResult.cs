/*
 * Pairs an entropy-based strength level with the estimated bits behind it.
 */
namespace Pritabex.Security;

public sealed record PasswordStrengthResult(
    PasswordStrengthLevel Level,
    double EstimatedEntropyBits);
