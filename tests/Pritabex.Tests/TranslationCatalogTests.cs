using System.Text.Json;
using System.Text.RegularExpressions;

namespace Pritabex.Tests;

public class TranslationCatalogTests
{
    // The first argument of a Text/Format call: string literals (a conditional may hold two) and
    // plain expression text up to the first comma or parenthesis.
    private static readonly Regex Call = new(
        @"LanguageManager\.(?<kind>Text|Format)\((?<arg>(?:""(?:[^""\\\n]|\\.)*""|[^"",()])*)");
    private static readonly Regex Literal = new(@"(?<!\$)""((?:[^""\\\n]|\\.)*)""");
    private static readonly Regex Placeholder = new(@"\{\d+(?:[,:][^}]*)?\}");

    [Theory]
    [InlineData("en-US")]
    [InlineData("de-DE")]
    [InlineData("fr-FR")]
    public void EveryLiteralPassedToLanguageManagerHasATranslation(string language)
    {
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "Pritabex.sln")))
        {
            root = Path.GetDirectoryName(root) ?? throw new DirectoryNotFoundException("Pritabex.sln");
        }

        var catalog = JsonSerializer.Deserialize<Dictionary<string, string>>(
            File.ReadAllText(Path.Combine(root, "006_PritabexApp", "Localization", language + ".json")))!;
        var missing = new List<string>();
        var broken = new List<string>();
        foreach (var file in Directory.EnumerateFiles(Path.Combine(root, "006_PritabexApp", "src"), "*.cs", SearchOption.AllDirectories))
        {
            foreach (Match call in Call.Matches(File.ReadAllText(file)))
            {
                foreach (Match literal in Literal.Matches(call.Groups["arg"].Value))
                {
                    var source = Regex.Unescape(literal.Groups[1].Value);
                    if (!catalog.TryGetValue(source, out var translated))
                    {
                        missing.Add($"{Path.GetFileName(file)}: {source}");
                    }
                    else if (call.Groups["kind"].Value == "Format" && !SamePlaceholders(source, translated))
                    {
                        broken.Add($"{source} -> {translated}");
                    }
                }
            }
        }

        Assert.True(missing.Count == 0, "Missing:\n" + string.Join("\n", missing.Distinct()));
        Assert.True(broken.Count == 0, "Placeholders changed:\n" + string.Join("\n", broken));
    }

    private static bool SamePlaceholders(string source, string translated) =>
        Placeholder.Matches(source).Select(match => match.Value).Order()
            .SequenceEqual(Placeholder.Matches(translated).Select(match => match.Value).Order());
}
