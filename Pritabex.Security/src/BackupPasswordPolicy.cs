namespace Pritabex.Security;

/// <summary>Rules for the password that encrypts a portable backup.</summary>
public static class BackupPasswordPolicy
{
    public const int MinimumLength = 15;
    public const int MaximumLength = 256;

    /// <summary>Throws ArgumentException carrying the Croatian message.</summary>
    public static void ThrowIfInvalid(string? password)
    {
        // Null and empty share one message, so the length checks below only ever see a non-empty
        // string.
        if (string.IsNullOrEmpty(password))
        {
            throw new ArgumentException("Unesite backup lozinku.", nameof(password));
        }

        // Length counts UTF-16 code units, so a character outside the Basic Multilingual Plane
        // counts as two toward both limits.
        if (password.Length < MinimumLength)
        {
            throw new ArgumentException($"Backup lozinka mora imati najmanje {MinimumLength} znakova.", nameof(password));
        }

        if (password.Length > MaximumLength)
        {
            throw new ArgumentException($"Dozvoljeno je najviše {MaximumLength} znakova.", nameof(password));
        }
    }
}
