/*
 * Keeps one UI language for the process. Initialize reads the saved choice from the current user's
 * registry, normalizes it, sets the app and thread cultures, and loads a string catalog from JSON
 * files next to the executable. Text and Format look source strings up in that catalog and return
 * the source itself when no entry exists. Apply walks a XAML element tree and rewrites its text
 * properties in place through Text. Until Initialize runs, the catalog is empty and every string
 * passes through unchanged.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.Win32;
using Microsoft.Windows.Globalization;

namespace Pritabex.App.Localization;

public static class LanguageManager
{
    private const string RegistryPath = @"Software\PRITABEX";
    private const string RegistryValueName = "Language";

    /// <summary>
    /// Fixed list for language pickers; its codes are exactly the four values Normalize can return.
    /// </summary>
    private static readonly IReadOnlyList<SupportedLanguage> languages =
    [
        new("en-US", "English"),
        new("hr-HR", "Hrvatski"),
        new("de-DE", "Deutsch"),
        new("fr-FR", "Français"),
    ];

    /// <summary>
    /// LoadCatalog replaces this whole reference rather than mutating it; keys are compared
    /// case-sensitively.
    /// </summary>
    private static IReadOnlyDictionary<string, string> translations = new Dictionary<string, string>(StringComparer.Ordinal);

    /// <summary>
    /// Stays en-US until Initialize runs; SaveLanguage does not change it.
    /// </summary>
    public static string CurrentLanguage { get; private set; } = "en-US";

    public static IReadOnlyList<SupportedLanguage> SupportedLanguages => languages;

    public static void Initialize()
    {
        CurrentLanguage = Normalize(ReadSavedLanguage());
        ApplicationLanguages.PrimaryLanguageOverride = CurrentLanguage;
        // Setting both the defaults for new threads and the current thread's cultures makes Format
        // and other culture-aware calls use the chosen language on any thread.
        var culture = CultureInfo.GetCultureInfo(CurrentLanguage);
        CultureInfo.DefaultThreadCurrentCulture = culture;
        CultureInfo.DefaultThreadCurrentUICulture = culture;
        CultureInfo.CurrentCulture = culture;
        CultureInfo.CurrentUICulture = culture;
        LoadCatalog(CurrentLanguage);
    }

    public static string Normalize(string? language)
    {
        // Trims and lower-cases before matching, so " DE " becomes "de" and maps to de-DE; the bs
        // codes also map to hr-HR, and null or any other value maps to en-US.
        return language?.Trim().ToLowerInvariant() switch
        {
            "hr" or "bs" or "hr-hr" or "bs-ba" => "hr-HR",
            "de" or "de-de" => "de-DE",
            "fr" or "fr-fr" => "fr-FR",
            _ => "en-US",
        };
    }

    /// <summary>
    /// Only writes the normalized code to the registry; the loaded catalog and the cultures change
    /// only on the next Initialize.
    /// </summary>
    public static void SaveLanguage(string language)
    {
        var normalized = Normalize(language);
        using var key = Registry.CurrentUser.CreateSubKey(RegistryPath, writable: true)
            ?? throw new InvalidOperationException("PRITABEX could not save the language preference.");
        key.SetValue(RegistryValueName, normalized, RegistryValueKind.String);
    }

    public static string Text(string source)
    {
        // Null and empty strings are returned as is and are never looked up.
        if (string.IsNullOrEmpty(source))
        {
            return source;
        }

        return translations.TryGetValue(source, out var translated) ? translated : source;
    }

    public static string Format(string source, params object[] arguments)
    {
        // The unformatted template is the lookup key, so catalog keys keep their placeholders:
        // Format("{0} items", 3) looks up "{0} items", then inserts 3 using the current culture.
        return string.Format(CultureInfo.CurrentCulture, Text(source), arguments);
    }

    public static void Apply(DependencyObject root)
    {
        ArgumentNullException.ThrowIfNull(root);
        // The visited set compares by reference, so an element reached both as content or an item
        // and as a visual child is translated once.
        ApplyCore(root, new HashSet<DependencyObject>(ReferenceEqualityComparer.Instance));
    }

    private static string? ReadSavedLanguage()
    {
        try
        {
            // Any registry exception, or a value that is not a string, yields null, which
            // Normalize turns into en-US.
            using var key = Registry.CurrentUser.OpenSubKey(RegistryPath, writable: false);
            return key?.GetValue(RegistryValueName) as string;
        }
        catch
        {
            return null;
        }
    }

    private static void LoadCatalog(string language)
    {
        // For hr-HR the catalog stays empty, so Text returns every source unchanged; other
        // languages start from the en-US file.
        var merged = string.Equals(language, "hr-HR", StringComparison.OrdinalIgnoreCase)
            ? new Dictionary<string, string>(StringComparer.Ordinal)
            : LoadCatalogFile("en-US");
        // For de-DE and fr-FR, the language file is laid over the en-US entries, so keys missing
        // from it fall back to the en-US text.
        if (!string.Equals(language, "en-US", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(language, "hr-HR", StringComparison.OrdinalIgnoreCase))
        {
            foreach (var item in LoadCatalogFile(language))
            {
                merged[item.Key] = item.Value;
            }
        }

        translations = merged;
    }

    private static Dictionary<string, string> LoadCatalogFile(string language)
    {
        // For example, de-DE resolves to Localization/de-DE.json under the application base
        // directory.
        var path = Path.Combine(AppContext.BaseDirectory, "Localization", language + ".json");
        if (!File.Exists(path))
        {
            return new Dictionary<string, string>(StringComparer.Ordinal);
        }

        var raw = File.ReadAllText(path);
        // Malformed JSON throws here and out through Initialize; a JSON null deserializes to null
        // and becomes an empty catalog.
        var values = JsonSerializer.Deserialize<Dictionary<string, string>>(raw);
        return values is null
            ? new Dictionary<string, string>(StringComparer.Ordinal)
            : new Dictionary<string, string>(values, StringComparer.Ordinal);
    }

    private static void ApplyCore(DependencyObject element, ISet<DependencyObject> visited)
    {
        if (!visited.Add(element))
        {
            return;
        }

        // At most one case runs per element; the ContentControl, FrameworkElement, items and
        // visual-child steps below apply regardless.
        switch (element)
        {
            case TextBlock text:
                text.Text = Text(text.Text);
                break;
            case TextBox textBox:
                textBox.Header = TranslateObject(textBox.Header);
                textBox.PlaceholderText = Text(textBox.PlaceholderText);
                break;
            case PasswordBox password:
                password.Header = TranslateObject(password.Header);
                password.PlaceholderText = Text(password.PlaceholderText);
                break;
            case ComboBox comboBox:
                comboBox.Header = TranslateObject(comboBox.Header);
                comboBox.PlaceholderText = Text(comboBox.PlaceholderText);
                break;
            case NumberBox numberBox:
                numberBox.Header = TranslateObject(numberBox.Header);
                numberBox.PlaceholderText = Text(numberBox.PlaceholderText);
                break;
            case InfoBar infoBar:
                infoBar.Title = Text(infoBar.Title);
                infoBar.Message = Text(infoBar.Message);
                break;
            case ContentDialog dialog:
                dialog.Title = TranslateObject(dialog.Title);
                dialog.PrimaryButtonText = Text(dialog.PrimaryButtonText);
                dialog.SecondaryButtonText = Text(dialog.SecondaryButtonText);
                dialog.CloseButtonText = Text(dialog.CloseButtonText);
                break;
        }

        // Covers ContentDialog and other content hosts: string content is translated, element
        // content is walked, and any other content is left alone.
        if (element is ContentControl contentControl)
        {
            if (contentControl.Content is string contentText)
            {
                contentControl.Content = Text(contentText);
            }
            else if (contentControl.Content is DependencyObject child)
            {
                ApplyCore(child, visited);
            }
        }

        if (element is FrameworkElement frameworkElement)
        {
            var name = AutomationProperties.GetName(frameworkElement);
            if (!string.IsNullOrEmpty(name))
            {
                AutomationProperties.SetName(frameworkElement, Text(name));
            }

            // Only tooltips set as plain strings are translated here.
            if (ToolTipService.GetToolTip(frameworkElement) is string toolTip)
            {
                ToolTipService.SetToolTip(frameworkElement, Text(toolTip));
            }
        }

        if (element is ItemsControl itemsControl)
        {
            // Only items that are elements are walked; string or data items are not translated.
            foreach (var item in itemsControl.Items)
            {
                if (item is DependencyObject descendant)
                {
                    ApplyCore(descendant, visited);
                }
            }
        }

        var childCount = VisualTreeHelper.GetChildrenCount(element);
        for (var index = 0; index < childCount; index++)
        {
            ApplyCore(VisualTreeHelper.GetChild(element, index), visited);
        }
    }

    private static object? TranslateObject(object? value)
    {
        // Headers and titles can hold any object; only strings are translated, and other values
        // come back unchanged.
        return value is string text ? Text(text) : value;
    }
}

public static class LocalizedDialogExtensions
{
    public static Windows.Foundation.IAsyncOperation<ContentDialogResult> ShowLocalizedAsync(this ContentDialog dialog)
    {
        ArgumentNullException.ThrowIfNull(dialog);
        // Translates the dialog's title, button texts and content tree just before showing it.
        LanguageManager.Apply(dialog);
        return dialog.ShowAsync();
    }
}
