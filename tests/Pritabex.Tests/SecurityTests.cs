/*
 * Unit checks on the security primitives. They cover the password generator's minimum and exact
 * count modes and its refusal of counts longer than the length, and the strength rating at both
 * ends. They also cover the TOTP generator against the RFC vector, replay refusal through a
 * minimum time step under a pinned clock, and secret extraction from an otpauth URI.
 */
using Pritabex.Security;

namespace Pritabex.Tests;

public class SecurityTests
{
    // RFC 6238 SHA-1 seed "12345678901234567890" in Base32.
    private const string RfcSecret = "GEZDGNBVGY3TQOJQGEZDGNBVGY3TQOJQ";

    /// <summary>
    /// Pins the clock so TotpService verifies against a fixed instant instead of the real time.
    /// </summary>
    private sealed class FixedTime(DateTimeOffset now) : TimeProvider
    {
        public override DateTimeOffset GetUtcNow() => now;
    }

    [Fact]
    public void MinimumModeHonoursCountsAndExclusions()
    {
        var options = new PasswordGenerationOptions
        {
            Length = 40, UppercaseCount = 5, DigitCount = 6, SymbolCount = 4,
            ExcludedCharacters = "abcXYZ"
        };

        var password = new CryptographicPasswordGenerator().Generate(options);

        Assert.Equal(40, password.Length);
        Assert.True(password.Count(char.IsUpper) >= 5);
        Assert.True(password.Count(char.IsDigit) >= 6);
        Assert.True(password.Count(c => !char.IsLetterOrDigit(c)) >= 4);
        // Besides the user's "abcXYZ", the test expects the look-alike characters I, l, 1, O, 0,
        // o, |, backtick and both quotes to be absent too, although they were not listed.
        Assert.DoesNotContain(password, c => "abcXYZIl1O0o|`'\"".Contains(c));
    }

    [Fact]
    public void ExactModeGivesExactCountsAndLowercaseRest()
    {
        var options = new PasswordGenerationOptions
        {
            Length = 16, CharacterCountMode = PasswordCharacterCountMode.Exact,
            UppercaseCount = 2, DigitCount = 3, SymbolCount = 1, IncludeSymbols = false
        };

        var password = new CryptographicPasswordGenerator().Generate(options);

        Assert.Equal(16, password.Length);
        Assert.Equal(2, password.Count(char.IsUpper));
        Assert.Equal(3, password.Count(char.IsDigit));
        // 16 − 2 uppercase − 3 digits = 11 lowercase. SymbolCount = 1 yields no symbol because
        // IncludeSymbols is false.
        Assert.Equal(11, password.Count(char.IsLower));
    }

    [Fact]
    public void CountsLongerThanLengthAreRefused()
    {
        var options = new PasswordGenerationOptions { Length = 4, UppercaseCount = 2, DigitCount = 2, SymbolCount = 1 };

        // 2 + 2 + 1 = 5 required characters do not fit in length 4.
        Assert.Throws<ArgumentException>(() => new CryptographicPasswordGenerator().Generate(options));
    }

    [Fact]
    public void StrengthFollowsLengthAndPool()
    {
        var weak = PasswordStrengthEvaluator.Evaluate(new PasswordGenerationOptions
        {
            Length = 8, IncludeUppercase = false, IncludeDigits = false, IncludeSymbols = false
        });
        // Default options must rate VeryStrong; eight lowercase-only characters must rate
        // VeryWeak.
        var strong = PasswordStrengthEvaluator.Evaluate(new PasswordGenerationOptions());

        Assert.Equal(PasswordStrengthLevel.VeryWeak, weak.Level);
        Assert.Equal(PasswordStrengthLevel.VeryStrong, strong.Level);
    }

    [Fact]
    public void TotpMatchesRfc6238Vector()
    {
        // At Unix time 1111111109 the RFC's SHA-1 case gives this 8-digit code.
        var code = new TotpService().GenerateCode(RfcSecret, DateTimeOffset.FromUnixTimeSeconds(1111111109), 8);

        Assert.Equal("07081804", code);
    }

    [Fact]
    public void TotpVerificationRejectsReplayedStep()
    {
        // At 59 s the 30-second step is 59 / 30 = 1, so the first check succeeds with TimeStep 1.
        // Passing 1 as the exclusive minimum then refuses the same code.
        var service = new TotpService(new FixedTime(DateTimeOffset.FromUnixTimeSeconds(59)));

        var first = service.VerifyCode(RfcSecret, "287082");
        var replay = service.VerifyCode(RfcSecret, "287082", minimumExclusiveTimeStep: first.TimeStep);

        Assert.Equal(new TotpVerificationResult(true, 1), first);
        Assert.False(replay.IsValid);
    }

    [Fact]
    public void OtpauthUriGivesNormalizedSecret()
    {
        // The secret arrives in lowercase with %20-encoded spaces and must come back as the
        // uppercase, unspaced Base32 string.
        var secret = TotpProvisioningParser.ParseSecret(
            "otpauth://totp/Pritabex:ana?secret=gezd%20gnbv%20gy3t%20qojq%20gezdgnbvgy3tqojq&issuer=Pritabex&digits=6");

        Assert.Equal(RfcSecret, secret);
        // The test expects a URI asking for 8 digits to be refused with FormatException.
        Assert.Throws<FormatException>(() => TotpProvisioningParser.ParseSecret(
            "otpauth://totp/a?secret=" + RfcSecret + "&digits=8"));
    }
}
