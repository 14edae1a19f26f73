/*
 * Implements time-based one-time codes. A Base32 secret is decoded, and the Unix time is divided
 * into 30-second steps. Each step, written as an 8-byte big-endian counter, is HMAC-SHA1-hashed
 * with the secret, and dynamic truncation of the hash gives a 6- or 8-digit code. VerifyCode tries
 * the current step and up to two steps either side, can skip steps at or below an already accepted
 * one, and returns the step that matched. The injected TimeProvider supplies the current time, and
 * decoded secret bytes are zeroed after each use.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Pritabex.Security;

public sealed class TotpService
{
    public const int DefaultDigits = 6;
    public const int DefaultPeriodSeconds = 30;
    public const int SecretSizeBytes = 20;

    private readonly TimeProvider _timeProvider;

    public TotpService(TimeProvider? timeProvider = null)
    {
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    public string GenerateSecret()
    {
        // 20 random bytes are 160 bits, which is exactly 32 Base32 characters with no partial
        // group.
        return Base32.Encode(RandomNumberGenerator.GetBytes(SecretSizeBytes));
    }

    public string GenerateCode(string secretBase32, int digits = DefaultDigits)
    {
        return GenerateCode(secretBase32, _timeProvider.GetUtcNow(), digits);
    }

    public string GenerateCode(string secretBase32, DateTimeOffset timestamp, int digits = DefaultDigits)
    {
        ValidateDigits(digits);

        var secret = Base32.Decode(secretBase32);

        try
        {
            return GenerateCode(secret, GetTimeStep(timestamp), digits);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(secret);
        }
    }

    public TotpVerificationResult VerifyCode(
        string secretBase32,
        string code,
        long? minimumExclusiveTimeStep = null,
        int allowedDriftSteps = 1,
        int digits = DefaultDigits)
    {
        ValidateDigits(digits);

        // At 30-second steps, a drift of 2 allows codes up to 60 seconds away on either side.
        if (allowedDriftSteps is < 0 or > 2)
        {
            throw new ArgumentOutOfRangeException(nameof(allowedDriftSteps));
        }

        var normalizedCode = code.Trim();

        // Malformed codes return Invalid before the secret is decoded, so a bad secret only throws
        // for well-formed codes.
        if (normalizedCode.Length != digits ||
            normalizedCode.Any(character => character is < '0' or > '9'))
        {
            return TotpVerificationResult.Invalid;
        }

        var secret = Base32.Decode(secretBase32);

        try
        {
            var currentStep = GetTimeStep(_timeProvider.GetUtcNow());

            // Example: current step 100 with drift 1 tries 99, 100 and 101 in that order. With
            // minimumExclusiveTimeStep 100 only 101 remains, so a code matched at step 100 and
            // passed back as the minimum cannot match again.
            for (var offset = -allowedDriftSteps; offset <= allowedDriftSteps; offset++)
            {
                var candidateStep = currentStep + offset;

                if (candidateStep < 0 ||
                    (minimumExclusiveTimeStep is not null &&
                     candidateStep <= minimumExclusiveTimeStep.Value))
                {
                    continue;
                }

                var candidate = GenerateCode(secret, candidateStep, digits);

                // Both byte arrays have the same length here, so FixedTimeEquals compares every
                // byte.
                if (CryptographicOperations.FixedTimeEquals(
                        Encoding.ASCII.GetBytes(candidate),
                        Encoding.ASCII.GetBytes(normalizedCode)))
                {
                    return new TotpVerificationResult(true, candidateStep);
                }
            }

            return TotpVerificationResult.Invalid;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(secret);
        }
    }

    public static string CreateProvisioningUri(
        string accountLabel,
        string issuer,
        string secretBase32)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(accountLabel);
        ArgumentException.ThrowIfNullOrWhiteSpace(issuer);

        // Decoding only validates the secret: the bytes are zeroed at once, and the original
        // string is what goes into the URI.
        CryptographicOperations.ZeroMemory(Base32.Decode(secretBase32));

        var path = Uri.EscapeDataString(issuer + ":" + accountLabel);

        return
            $"otpauth://totp/{path}" +
            $"?secret={Uri.EscapeDataString(secretBase32)}" +
            $"&issuer={Uri.EscapeDataString(issuer)}" +
            $"&algorithm=SHA1&digits={DefaultDigits}&period={DefaultPeriodSeconds}";
    }

    private static long GetTimeStep(DateTimeOffset timestamp)
    {
        // Example: 95 seconds after the epoch gives step 3, since 95 / 30 truncates.
        return timestamp.ToUnixTimeSeconds() / DefaultPeriodSeconds;
    }

    private static string GenerateCode(
        ReadOnlySpan<byte> secret,
        long timeStep,
        int digits)
    {
        Span<byte> counter = stackalloc byte[sizeof(long)];
        BinaryPrimitives.WriteInt64BigEndian(counter, timeStep);

        // 20 bytes is the HMAC-SHA1 output size.
        Span<byte> hmac = stackalloc byte[SecretSizeBytes];
        HMACSHA1.HashData(secret, counter, hmac);

        // Dynamic truncation: the low 4 bits of the last byte choose an offset from 0 to 15. Four
        // bytes from that offset are read big-endian, and the top bit is cleared. Example: a last
        // byte of 0x5A gives offset 10, so bytes 10 to 13 are used.
        var offset = hmac[^1] & 0x0F;
        var binaryCode =
            BinaryPrimitives.ReadUInt32BigEndian(hmac.Slice(offset, 4)) & 0x7FFF_FFFF;

        // Any digit count other than 8 uses one million. The zero-filled format string pads the
        // result, so 42 becomes "000042".
        var modulo = digits == 8 ? 100_000_000U : 1_000_000U;
        var otp = binaryCode % modulo;

        return otp.ToString(
            new string('0', digits),
            CultureInfo.InvariantCulture);
    }

    private static void ValidateDigits(int digits)
    {
        if (digits is not 6 and not 8)
        {
            throw new ArgumentOutOfRangeException(nameof(digits), "TOTP podržava 6 ili 8 cifara.");
        }
    }

    private static class Base32
    {
        private const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

        public static string Encode(ReadOnlySpan<byte> data)
        {
            if (data.IsEmpty)
            {
                return string.Empty;
            }

            // Each byte pushes 8 bits into the buffer, and each full 5-bit group is emitted from
            // the top. A leftover group is padded on the right with zero bits, and no '=' is
            // added. Example: 0xFF emits 11111 ('7'), then the remaining 111 padded to 11100
            // ('4'), giving "74".
            var result = new StringBuilder((data.Length * 8 + 4) / 5);

            var buffer = 0;
            var bitsLeft = 0;

            foreach (var value in data)
            {
                buffer = (buffer << 8) | value;
                bitsLeft += 8;

                while (bitsLeft >= 5)
                {
                    result.Append(Alphabet[(buffer >> (bitsLeft - 5)) & 31]);
                    bitsLeft -= 5;
                }
            }

            if (bitsLeft > 0)
            {
                result.Append(Alphabet[(buffer << (5 - bitsLeft)) & 31]);
            }

            return result.ToString();
        }

        public static byte[] Decode(string value)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(value);

            var normalized = value.Trim()
                .TrimEnd('=')
                .Replace(" ", string.Empty, StringComparison.Ordinal)
                .ToUpperInvariant();

            // Each character carries 5 bits, and bits that do not fill a final byte are dropped.
            // So "74" (10 bits) decodes to the single byte 0xFF, and 32 characters decode to 20
            // bytes.
            var output = new byte[normalized.Length * 5 / 8];

            var buffer = 0;
            var bitsLeft = 0;
            var outputIndex = 0;

            foreach (var character in normalized)
            {
                var index = Alphabet.IndexOf(character);

                if (index < 0)
                {
                    throw new FormatException("TOTP tajna nije u ispravnom Base32 formatu.");
                }

                buffer = (buffer << 5) | index;
                bitsLeft += 5;

                if (bitsLeft >= 8)
                {
                    output[outputIndex++] = (byte)((buffer >> (bitsLeft - 8)) & 255);
                    bitsLeft -= 8;
                }
            }

            return output;
        }
    }
}

public readonly record struct TotpVerificationResult(bool IsValid, long TimeStep)
{
    /// <summary>
    /// Result for a failed verification; -1 never matches a real step because VerifyCode skips
    /// negative steps.
    /// </summary>
    public static TotpVerificationResult Invalid { get; } = new(false, -1);
}
