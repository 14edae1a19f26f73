using System.Security.Cryptography;

namespace Pritabex.Security;

/// <summary>Draws every character with the operating system's cryptographic random source.</summary>
public sealed class CryptographicPasswordGenerator : IPasswordGenerator
{
    public const int MaximumLength = 256;
    private const string Lowercase = "abcdefghijklmnopqrstuvwxyz";
    private const string Uppercase = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
    private const string Digits = "0123456789";
    private const string Symbols = "!@#$%^&*()-_=+[]{};:,.?/~";
    private const string Ambiguous = "Il1O0o|`'\"";

    public string Generate(PasswordGenerationOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        if (options.Length is < 1 or > MaximumLength)
        {
            throw new ArgumentException($"Dužina lozinke mora biti između 1 i {MaximumLength}.", nameof(options));
        }

        var lower = Pool(options.IncludeLowercase, Lowercase, options);
        var upper = Pool(options.IncludeUppercase, Uppercase, options);
        var digits = Pool(options.IncludeDigits, Digits, options);
        // The extra symbols join the symbol pool, so they are only used when symbols are selected.
        var symbols = Pool(options.IncludeSymbols, Symbols + options.AdditionalAllowedSymbols, options);
        var all = lower + upper + digits + symbols;
        if (all.Length == 0)
        {
            throw new ArgumentException("Odaberite barem jednu vrstu znakova.", nameof(options));
        }

        // A count for a kind that is unselected or fully excluded becomes zero rather than
        // failing, and a negative count becomes zero.
        var upperCount = upper.Length == 0 ? 0 : Math.Max(0, options.UppercaseCount);
        var digitCount = digits.Length == 0 ? 0 : Math.Max(0, options.DigitCount);
        var symbolCount = symbols.Length == 0 ? 0 : Math.Max(0, options.SymbolCount);
        var required = upperCount + digitCount + symbolCount;
        // For example, length 12 with 4 uppercase, 4 digits and 5 symbols needs 13 and throws.
        if (required > options.Length)
        {
            throw new ArgumentException("Zbir traženih znakova veći je od dužine lozinke.", nameof(options));
        }

        // Exact: the counted kinds appear exactly that often and lowercase fills the rest.
        // Minimum: the counts are a floor and the rest comes from every selected kind.
        var filler = options.CharacterCountMode == PasswordCharacterCountMode.Exact ? lower : all;
        // Only Exact mode can reach this, because in Minimum mode the filler is the whole pool,
        // which was shown above to be non-empty.
        if (required < options.Length && filler.Length == 0)
        {
            throw new ArgumentException("Za tačan broj znakova ostatak lozinke zahtijeva mala slova.", nameof(options));
        }

        var characters = new char[options.Length];
        var index = 0;
        Fill(characters, ref index, upper, upperCount);
        Fill(characters, ref index, digits, digitCount);
        Fill(characters, ref index, symbols, symbolCount);
        Fill(characters, ref index, filler, options.Length - required);
        // Fill places the characters grouped by kind, so without the shuffle every password would
        // open with its uppercase letters.
        RandomNumberGenerator.Shuffle(characters.AsSpan());
        return new string(characters);
    }

    private static string Pool(bool include, string characters, PasswordGenerationOptions options)
    {
        if (!include)
        {
            return string.Empty;
        }

        // Distinct keeps each character once, so a symbol repeated in the extra symbols gets no
        // extra weight.
        return new string(characters
            .Distinct()
            .Where(character => !(options.ExcludeAmbiguousCharacters && Ambiguous.Contains(character)))
            .Where(character => !options.ExcludedCharacters.Contains(character))
            .ToArray());
    }

    private static void Fill(char[] characters, ref int index, string pool, int count)
    {
        for (var i = 0; i < count; i++)
        {
            // GetInt32 draws uniformly below pool.Length. The pool is never empty when count is
            // above zero, because Generate zeroes the counts of empty pools and rejects an empty
            // filler.
            characters[index++] = pool[RandomNumberGenerator.GetInt32(pool.Length)];
        }
    }
}
