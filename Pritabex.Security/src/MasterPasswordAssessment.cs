/*
 * Carries a master-password verdict: validity, strength band, numeric score and message.
 */
namespace Pritabex.Security;

public sealed record MasterPasswordAssessment(
    bool IsValid,
    MasterPasswordStrength Strength,
    int Score,
    string Message);
