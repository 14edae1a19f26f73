namespace Pritabex.Security;

public static class TotpProvisioningParser
{
    public static string ParseSecret(string value)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(value);

        var trimmed = value.Trim();

        if (!trimmed.StartsWith("otpauth://", StringComparison.OrdinalIgnoreCase))
        {
            return NormalizeAndValidateSecret(trimmed);
        }

        if (!Uri.TryCreate(trimmed, UriKind.Absolute, out var uri) ||
            !string.Equals(uri.Scheme, "otpauth", StringComparison.OrdinalIgnoreCase))
        {
            throw new FormatException("TOTP URI nije ispravan.");
        }

        if (!string.Equals(uri.Host, "totp", StringComparison.OrdinalIgnoreCase))
        {
            throw new FormatException("Podržan je samo otpauth TOTP format.");
        }

        // Names compare case-insensitively, and a repeated name collects all of its values, which
        // lets GetRequiredSingle and ValidateStandardOption detect duplicates.
        var parameters = ParseQuery(uri.Query);

        var encodedSecret = GetRequiredSingle(
            parameters,
            "secret",
            "TOTP URI ne sadrži tajnu.");

        // A missing option is taken as the default; a present one must appear once and match
        // case-insensitively, so digits=8 throws FormatException.
        ValidateStandardOption(parameters, "algorithm", "SHA1");
        ValidateStandardOption(parameters, "digits", TotpService.DefaultDigits.ToString(System.Globalization.CultureInfo.InvariantCulture));
        ValidateStandardOption(parameters, "period", TotpService.DefaultPeriodSeconds.ToString(System.Globalization.CultureInfo.InvariantCulture));

        return NormalizeAndValidateSecret(encodedSecret);
    }

    private static Dictionary<string, List<string>> ParseQuery(string query)
    {
        var values = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

        var pairs = query.TrimStart('?')
            .Split('&', StringSplitOptions.RemoveEmptyEntries);

        foreach (var pair in pairs)
        {
            var separatorIndex = pair.IndexOf('=');
            var rawName = separatorIndex >= 0 ? pair[..separatorIndex] : pair;
            var rawValue = separatorIndex >= 0 ? pair[(separatorIndex + 1)..] : string.Empty;

            var name = DecodeQueryComponent(rawName);
            var value = DecodeQueryComponent(rawValue);

            if (!values.TryGetValue(name, out var list))
            {
                list = [];
                values[name] = list;
            }

            list.Add(value);
        }

        return values;
    }

    private static string DecodeQueryComponent(string value)
    {
        // '+' becomes a space before percent-decoding; any such spaces are later removed by
        // NormalizeAndValidateSecret.
        return Uri.UnescapeDataString(value.Replace('+', ' '));
    }

    private static string GetRequiredSingle(
        IReadOnlyDictionary<string, List<string>> parameters,
        string name,
        string missingMessage)
    {
        // A missing parameter or a blank first value raises missingMessage; two or more values
        // raise the duplicate error.
        if (!parameters.TryGetValue(name, out var values) ||
            values.Count == 0 ||
            string.IsNullOrWhiteSpace(values[0]))
        {
            throw new FormatException(missingMessage);
        }

        if (values.Count != 1)
        {
            throw new FormatException("TOTP URI sadrži više vrijednosti za " + name + ".");
        }

        return values[0];
    }

    private static void ValidateStandardOption(
        IReadOnlyDictionary<string, List<string>> parameters,
        string name,
        string expected)
    {
        if (!parameters.TryGetValue(name, out var values))
        {
            return;
        }

        if (values.Count != 1 ||
            !string.Equals(values[0], expected, StringComparison.OrdinalIgnoreCase))
        {
            throw new FormatException($"PRITABEX trenutno podržava samo TOTP {name}={expected}.");
        }
    }

    private static string NormalizeAndValidateSecret(string secret)
    {
        var normalized = new string(secret.Where(character => !char.IsWhiteSpace(character))
            .ToArray())
            .TrimEnd('=')
            .ToUpperInvariant();

        var service = new TotpService();
        // The code is discarded; the call only forces a Base32 decode. An invalid character throws
        // FormatException, and input left empty by normalization, such as "====", throws
        // ArgumentException.
        _ = service.GenerateCode(normalized, DateTimeOffset.UnixEpoch);

        return normalized;
    }
}
