namespace Pritabex.Security;

/// <summary>The recovery envelope to store and the recovery code to show the user once.</summary>
public sealed record RecoveryProtectionResult(ProtectedPayload Envelope, string RecoveryCode);
