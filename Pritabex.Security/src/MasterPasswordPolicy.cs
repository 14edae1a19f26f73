/*
 * Checks a master password's length and grades its strength. Evaluate marks empty, too-short or
 * too-long input as invalid. For an accepted length it counts the character groups present
 * (lowercase, uppercase, digit, other) and derives a score capped at 100. That score picks the
 * strength band, and the band picks the message. ThrowIfInvalid runs Evaluate and turns an invalid
 * result into an ArgumentException that carries its message.
 */
namespace Pritabex.Security;

public static class MasterPasswordPolicy
{
    public const int MinimumLength = 15;
    public const int MaximumLength = 256;

    public static MasterPasswordAssessment Evaluate(string? password)
    {
        if (string.IsNullOrEmpty(password))
        {
            return new MasterPasswordAssessment(false, MasterPasswordStrength.Weak, 0, "Unesite master lozinku.");
        }

        if (password.Length < MinimumLength)
        {
            // A short password still gets a partial score of twice its length, capped at 24. For
            // example, 10 characters give 20, and 14 give 24 instead of 28.
            return new MasterPasswordAssessment(false, MasterPasswordStrength.Weak, Math.Min(24, password.Length * 2), $"Koristite najmanje {MinimumLength} znakova.");
        }

        if (password.Length > MaximumLength)
        {
            return new MasterPasswordAssessment(false, MasterPasswordStrength.Weak, 0, $"Dozvoljeno je najviše {MaximumLength} znakova.");
        }

        var groups = 0;
        groups += password.Any(char.IsLower) ? 1 : 0;
        groups += password.Any(char.IsUpper) ? 1 : 0;
        groups += password.Any(char.IsDigit) ? 1 : 0;
        // Any character that is not a letter or digit counts here, including spaces.
        groups += password.Any(character => !char.IsLetterOrDigit(character)) ? 1 : 0;
        // For example, 20 characters using all four groups give 34 + 15 + 32 = 81, which is Good.
        // A 15-character password with one group gives 42, so it is Weak but still valid.
        var score = Math.Min(100, 34 + ((password.Length - MinimumLength) * 3) + (groups * 8));
        var strength = score switch
        {
            >= 85 => MasterPasswordStrength.Strong,
            >= 65 => MasterPasswordStrength.Good,
            >= 45 => MasterPasswordStrength.Fair,
            _ => MasterPasswordStrength.Weak
        };
        var message = strength switch
        {
            MasterPasswordStrength.Strong => "Vrlo jaka master lozinka.",
            MasterPasswordStrength.Good => "Dobra master lozinka.",
            MasterPasswordStrength.Fair => "Prihvatljiva, ali duža lozinka je sigurnija.",
            _ => "Lozinka zadovoljava minimum, ali je preporučena duža fraza."
        };
        return new MasterPasswordAssessment(true, strength, score, message);
    }

    public static void ThrowIfInvalid(string? password)
    {
        var assessment = Evaluate(password);
        if (!assessment.IsValid)
        {
            throw new ArgumentException(assessment.Message, nameof(password));
        }
    }
}
