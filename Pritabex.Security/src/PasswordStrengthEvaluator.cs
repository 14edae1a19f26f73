/*
 * Estimates strength from generation options alone, as length times log2 of the pool size, then
 * maps the bits to a level.
 */
namespace Pritabex.Security;

public static class PasswordStrengthEvaluator
{
    public static PasswordStrengthResult Evaluate(PasswordGenerationOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);

        var poolSize = 0;
        poolSize += options.IncludeLowercase ? 26 : 0;
        poolSize += options.IncludeUppercase ? 26 : 0;
        poolSize += options.IncludeDigits ? 10 : 0;
        // Only the four Include flags set the pool; exclusions and additional symbols do not
        // change it.
        poolSize += options.IncludeSymbols ? 32 : 0;

        // Returning early here keeps Log2 from ever receiving zero.
        if (options.Length <= 0 || poolSize == 0)
        {
            return new PasswordStrengthResult(PasswordStrengthLevel.VeryWeak, 0);
        }

        // With the defaults, 24 × log2(94) ≈ 157 bits, which is VeryStrong.
        var entropyBits = options.Length * Math.Log2(poolSize);
        var level = entropyBits switch
        {
            < 45 => PasswordStrengthLevel.VeryWeak,
            < 65 => PasswordStrengthLevel.Weak,
            < 85 => PasswordStrengthLevel.Fair,
            < 110 => PasswordStrengthLevel.Strong,
            _ => PasswordStrengthLevel.VeryStrong
        };

        return new PasswordStrengthResult(level, entropyBits);
    }
}
