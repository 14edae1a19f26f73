/*
 * Checks that every text the app sends through its translation layer has an entry in each language
 * catalog and keeps the same placeholders. It finds the solution by walking up from the test
 * binaries, then gathers candidate texts from three sources: C# string literals found by Roslyn
 * syntax analysis, attributes of XAML elements listed in AppliedProperties, and messages
 * MasterPasswordPolicy.Evaluate returns for sample passwords. The syntax analysis has no semantic
 * model: helpers, members and types are matched by their names as text, across all files at once.
 * Texts with no letters, texts starting with '{' and the product name are dropped before the
 * lookup.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Pritabex.Security;

namespace Pritabex.Tests;

public class TranslationCatalogTests
{
    /// <summary>
    /// Matches only "PRITABEX", "PRITABEX Free" and "PRITABEX Pro", which stay untranslated.
    /// </summary>
    private static readonly Regex ProductName = new(@"^PRITABEX(?: Free| Pro)?$");
    /// <summary>
    /// Matches numbered placeholders such as {0}, {1,8} or {0:N0}. A named one like {name} has no
    /// digit and is not counted.
    /// </summary>
    private static readonly Regex Placeholder = new(@"\{\d+(?:[,:][^}]*)?\}");

    // The properties LanguageManager.Apply rewrites; SecretEditorControl shows its Header in a TextBlock.
    private static readonly Dictionary<string, string[]> AppliedProperties = new()
    {
        ["TextBlock"] = ["Text"],
        ["TextBox"] = ["Header", "PlaceholderText"],
        ["PasswordBox"] = ["Header", "PlaceholderText"],
        ["ComboBox"] = ["Header", "PlaceholderText"],
        ["NumberBox"] = ["Header", "PlaceholderText"],
        ["InfoBar"] = ["Title", "Message"],
        ["ContentDialog"] = ["Title", "PrimaryButtonText", "SecondaryButtonText", "CloseButtonText"],
        ["SecretEditorControl"] = ["Header"],
        [""] = ["Content", "AutomationProperties.Name", "ToolTipService.ToolTip"],
    };

    [Theory]
    [InlineData("en-US")]
    [InlineData("de-DE")]
    [InlineData("fr-FR")]
    public void EveryTextTheAppTranslatesHasATranslation(string language)
    {
        var root = AppContext.BaseDirectory;
        // GetDirectoryName returns null at the root of the drive, which ends the search with an
        // exception instead of looping forever.
        while (!File.Exists(Path.Combine(root, "Pritabex.sln")))
        {
            root = Path.GetDirectoryName(root) ?? throw new DirectoryNotFoundException("Pritabex.sln");
        }

        var app = Path.Combine(root, "Pritabex.App");
        // The catalog keys are the texts exactly as written in the sources, and the values are
        // their translations.
        var catalog = JsonSerializer.Deserialize<Dictionary<string, string>>(
            File.ReadAllText(Path.Combine(app, "Localization", language + ".json")))!;
        // ToList is needed because the XAML attributes and policy messages are appended to this
        // same list below.
        var sources = TranslatedLiterals(Directory.EnumerateFiles(Path.Combine(app, "src"), "*.cs", SearchOption.AllDirectories)
            .Select(file => CSharpSyntaxTree.ParseText(File.ReadAllText(file), path: file))).ToList();

        foreach (var file in Directory.EnumerateFiles(Path.Combine(app, "src"), "*.xaml", SearchOption.AllDirectories))
        {
            foreach (var element in XDocument.Load(file).Descendants())
            {
                // The element's own translated properties are joined with the ones checked on
                // every element (key ""). Attribute names like "AutomationProperties.Name" are one
                // XML local name, so they match as written.
                var names = AppliedProperties.GetValueOrDefault(element.Name.LocalName, []).Concat(AppliedProperties[""]);
                // Binding and markup values are collected too. The '{' check below removes them.
                sources.AddRange(element.Attributes().Where(attribute => names.Contains(attribute.Name.LocalName))
                    .Select(attribute => (Path.GetFileName(file), attribute.Value)));
            }
        }

        // RegistrationPage shows the policy's messages as they come, numbers filled in.
        foreach (var password in new[] { "", "kratka", new string('a', 257), new string('a', 15), "aaaaaaaaaaaaaa1", "Aa1!aaaaaaaaaaa", "Aa1!aaaaaaaaaaaaaaaaaa" })
        {
            // The message is used exactly as the policy returns it, with any numbers already
            // filled in, so the catalog needs that exact text.
            sources.Add(("MasterPasswordPolicy", MasterPasswordPolicy.Evaluate(password).Message));
        }

        // Only texts with at least one letter are checked, so punctuation, numbers and empty
        // strings need no catalog entry.
        var checkedSources = sources.Where(source => source.Text.Any(char.IsLetter) && !source.Text.StartsWith('{')
            && !ProductName.IsMatch(source.Text)).ToList();
        // Distinct reports a text once per file even when it appears many times there.
        var missing = checkedSources.Where(source => !catalog.ContainsKey(source.Text))
            .Select(source => $"{Path.GetFileName(source.File)}: {source.Text}").Distinct().ToList();
        // A translation that exists but has different placeholders would break Format at run time,
        // so it is reported separately.
        var broken = checkedSources.Where(source => catalog.TryGetValue(source.Text, out var translated) && !SamePlaceholders(source.Text, translated))
            .Select(source => $"{source.Text} -> {catalog[source.Text]}").Distinct().ToList();
        // Every gap is listed in the failure message, so one run shows all of them.
        Assert.True(missing.Count == 0, "Missing:\n" + string.Join("\n", missing));
        Assert.True(broken.Count == 0, "Placeholders changed:\n" + string.Join("\n", broken));
    }

    /// <summary>
    /// Expressions whose text reaches LanguageManager.Text/Format or a property Apply rewrites:
    /// directly, through a helper's parameter (helpers that hand it on included), through a
    /// thrown message, or through a record or tuple member that is later passed to Text.
    /// </summary>
    private static IEnumerable<(string File, string Text)> TranslatedLiterals(IEnumerable<SyntaxTree> trees)
    {
        // All files are flattened into one node list, so a helper or member name declared in one
        // file matches its uses in every other file.
        var nodes = trees.SelectMany(tree => tree.GetRoot().DescendantNodes()).ToList();
        // These are the names of catch variables. A member of such a variable, like
        // exception.Message, passed to Text is not treated as a translated member name.
        var caught = nodes.OfType<CatchDeclarationSyntax>().Select(exception => exception.Identifier.Text).ToHashSet();
        // This collects the member names whose access is the first argument of Text or Format. For
        // example, LanguageManager.Text(option.Label) adds "Label".
        var translatedMembers = nodes.OfType<InvocationExpressionSyntax>().Where(IsLanguageManagerCall)
            .Select(call => call.ArgumentList.Arguments.FirstOrDefault()?.Expression)
            .OfType<MemberAccessExpressionSyntax>()
            .Where(access => access.Expression.DescendantNodesAndSelf().OfType<IdentifierNameSyntax>().All(name => !caught.Contains(name.Identifier.Text)))
            .Select(access => access.Name.Identifier.Text).ToHashSet();

        // Helper name -> indexes of its parameters whose value is translated, found until nothing changes.
        var helpers = new Dictionary<string, HashSet<int>>();
        // Only declarations that have parameters matter. Declaration returns a null name for every
        // other node.
        var declarations = nodes.Select(Declaration).Where(declaration => declaration.Name is not null).ToList();
        // The helper table is rebuilt until a full pass adds nothing. A helper that only forwards
        // its parameter to another helper is found once that helper is known, which may take one
        // pass more.
        bool changed;
        do
        {
            changed = false;
            foreach (var (name, parameters, body) in declarations)
            {
                for (var index = 0; index < parameters.Parameters.Count; index++)
                {
                    var parameter = parameters.Parameters[index].Identifier.Text;
                    // A positional record has no body, so its parameter counts as translated when
                    // Text is called on a member of the same name. For other declarations, any use
                    // of the parameter's name that reaches a sink or becomes an exception message
                    // counts.
                    var translated = body is null
                        ? translatedMembers.Contains(parameter)
                        : body.DescendantNodes().OfType<IdentifierNameSyntax>().Any(use => use.Identifier.Text == parameter
                            && (Sinks(Outermost(use), helpers, translatedMembers) || IsThrownMessage(use)));
                    // HashSet.Add returns true only for a new index. Since the sets only grow and
                    // are limited by the parameter counts, the loop ends.
                    if (translated && (helpers.TryGetValue(name!, out var known) ? known : helpers[name!] = []).Add(index))
                    {
                        changed = true;
                    }
                }
            }
        }
        while (changed);

        // Only plain string literals are gathered. Interpolated strings are a different syntax
        // kind and are not listed here.
        foreach (var literal in nodes.OfType<LiteralExpressionSyntax>().Where(literal => literal.IsKind(SyntaxKind.StringLiteralExpression)))
        {
            // The literal is lifted to the whole expression it is one branch of, so both "Yes" and
            // "No" in flag ? "Yes" : "No" count when that expression is passed to Text.
            var value = Outermost(literal);
            if (Sinks(value, helpers, translatedMembers) || InTranslatedTuple(value, translatedMembers))
            {
                // ValueText is the literal with its escapes resolved, which is the form the
                // catalog key must take.
                yield return (literal.SyntaxTree.FilePath, literal.Token.ValueText);
            }
        }
    }

    /// <summary>A method, constructor, local function or positional record, with its parameters and body.</summary>
    private static (string? Name, ParameterListSyntax Parameters, SyntaxNode? Body) Declaration(SyntaxNode node) => node switch
    {
        MethodDeclarationSyntax method => (method.Identifier.Text, method.ParameterList, (SyntaxNode?)method.Body ?? method.ExpressionBody),
        ConstructorDeclarationSyntax constructor => (constructor.Identifier.Text, constructor.ParameterList, (SyntaxNode?)constructor.Body ?? constructor.ExpressionBody),
        LocalFunctionStatementSyntax local => (local.Identifier.Text, local.ParameterList, (SyntaxNode?)local.Body ?? local.ExpressionBody),
        RecordDeclarationSyntax { ParameterList: not null } record => (record.Identifier.Text, record.ParameterList, null),
        _ => (null, SyntaxFactory.ParameterList(), null),
    };

    /// <summary>The whole value an expression is one choice of: a branch of ?:, ?? or a switch.</summary>
    private static ExpressionSyntax Outermost(ExpressionSyntax expression)
    {
        // The loop climbs through parentheses, ?: branches, ?? operands and switch expression arms
        // until the parent is something else.
        while (expression.Parent is ConditionalExpressionSyntax or ParenthesizedExpressionSyntax or BinaryExpressionSyntax { RawKind: (int)SyntaxKind.CoalesceExpression }
               || expression.Parent is SwitchExpressionArmSyntax { Parent: SwitchExpressionSyntax })
        {
            // A switch arm is not an expression, so the climb takes the arm's parent, the whole
            // switch expression. For example, kind switch { 0 => "None", _ => "Some" } lifts
            // "None" to the full switch.
            expression = expression.Parent as ExpressionSyntax ?? (ExpressionSyntax)expression.Parent.Parent!;
        }

        return expression;
    }

    /// <summary>Whether the value of expression is translated where it is used.</summary>
    private static bool Sinks(ExpressionSyntax expression, Dictionary<string, HashSet<int>> helpers, HashSet<string> translatedMembers)
    {
        var parent = expression.Parent;

        // A property set where the control is made, e.g. new TextBlock { Text = ... }.
        if (parent is AssignmentExpressionSyntax { Left: IdentifierNameSyntax property, Parent.Parent: var initialized } assignment && assignment.Right == expression)
        {
            var type = initialized switch
            {
                ObjectCreationExpressionSyntax made => CalledName(made.Type),
                ImplicitObjectCreationExpressionSyntax made => TargetTypeName(made),
                _ => null,
            };
            // The property counts when its name is a translated member, is applied for that
            // control type, or is one of the properties applied on every element.
            return type is not null && (translatedMembers.Contains(property.Identifier.Text)
                || AppliedProperties.GetValueOrDefault(type, []).Concat(AppliedProperties[""]).Contains(property.Identifier.Text));
        }

        // Apart from initializer assignments, a value only reaches a sink as a call or constructor
        // argument.
        if (parent is not ArgumentSyntax argument || argument.Parent is not ArgumentListSyntax list)
        {
            return false;
        }

        // The position is counted among all arguments in the list, and it is compared with the
        // helper's parameter index.
        var index = list.Arguments.IndexOf(argument);
        // Only the first argument of Text or Format is a translated text. Helpers are looked up by
        // their bare name, whatever the receiver, so overloads with the same name share one set of
        // indexes.
        return list.Parent switch
        {
            InvocationExpressionSyntax call when IsLanguageManagerCall(call) => index == 0,
            InvocationExpressionSyntax call => helpers.GetValueOrDefault(CalledName(call.Expression) ?? "")?.Contains(index) == true,
            ObjectCreationExpressionSyntax creation => helpers.GetValueOrDefault(CalledName(creation.Type) ?? "")?.Contains(index) == true,
            ImplicitObjectCreationExpressionSyntax creation => helpers.GetValueOrDefault(TargetTypeName(creation) ?? "")?.Contains(index) == true,
            _ => false,
        };
    }

    /// <summary>A helper's parameter thrown as the message, which the caller shows translated.</summary>
    private static bool IsThrownMessage(ExpressionSyntax expression) =>
        expression.Parent is ArgumentSyntax { Parent: ArgumentListSyntax { Parent: ObjectCreationExpressionSyntax creation } list } argument
        && list.Arguments.IndexOf(argument) == 0 && creation.Type.ToString().EndsWith("Exception");

    /// <summary>A tuple element at the position of a translated member, e.g. ("tag", "Label").</summary>
    private static bool InTranslatedTuple(ExpressionSyntax expression, HashSet<string> translatedMembers)
    {
        if (expression.Parent is not ArgumentSyntax argument || argument.Parent is not TupleExpressionSyntax tuple)
        {
            return false;
        }

        // The element names come from the nearest enclosing array creation that has a tuple
        // element type. For new (string Tag, string Label)[] { ("x", "Save") }, "Save" sits at
        // index 1, so it is checked against "Label".
        var type = tuple.Ancestors().OfType<ArrayCreationExpressionSyntax>().FirstOrDefault()?.Type.ElementType as TupleTypeSyntax;
        var index = tuple.Arguments.IndexOf(argument);
        return type is not null && index < type.Elements.Count && translatedMembers.Contains(type.Elements[index].Identifier.Text);
    }

    /// <summary>
    /// Matches only calls written as LanguageManager.Text(...) or LanguageManager.Format(...)
    /// through that identifier.
    /// </summary>
    private static bool IsLanguageManagerCall(InvocationExpressionSyntax call) =>
        call.Expression is MemberAccessExpressionSyntax { Expression: IdentifierNameSyntax { Identifier.Text: "LanguageManager" }, Name.Identifier.Text: "Text" or "Format" };

    /// <summary>
    /// Keeps only the last name segment: System.Exception gives "Exception", and List&lt;T&gt;
    /// gives "List".
    /// </summary>
    private static string? CalledName(SyntaxNode callee) => callee switch
    {
        IdentifierNameSyntax name => name.Identifier.Text,
        GenericNameSyntax name => name.Identifier.Text,
        MemberAccessExpressionSyntax access => access.Name.Identifier.Text,
        QualifiedNameSyntax name => name.Right.Identifier.Text,
        _ => null,
    };

    /// <summary>The type a target-typed new makes: the declared type of what receives it.</summary>
    private static string? TargetTypeName(SyntaxNode node)
    {
        // The first enclosing variable declaration, method, local function or property wins, and
        // its declared type or return type is used. For TextBlock label = new() { ... }, this
        // gives "TextBlock".
        foreach (var ancestor in node.Ancestors())
        {
            switch (ancestor)
            {
                case VariableDeclarationSyntax variable:
                    return CalledName(variable.Type);
                case MethodDeclarationSyntax method:
                    return CalledName(method.ReturnType);
                case LocalFunctionStatementSyntax local:
                    return CalledName(local.ReturnType);
                case PropertyDeclarationSyntax property:
                    return CalledName(property.Type);
            }
        }

        return null;
    }

    /// <summary>
    /// Placeholders are compared as sorted lists of their full text, so "{0} of {1}" and "{1} von
    /// {0}" agree, while "{0}" and "{0:N0}" do not.
    /// </summary>
    private static bool SamePlaceholders(string source, string translated) =>
        Placeholder.Matches(source).Select(match => match.Value).Order()
            .SequenceEqual(Placeholder.Matches(translated).Select(match => match.Value).Order());
}
