/*
 * Supplies helper pieces for the vault item editor dialog. A record pairs an optional category id
 * with its name, and another bundles the controls of one custom-field row and reads its value back
 * as text. A factory builds a grid of icon choices whose item template is parsed from a XAML
 * string at runtime.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Pritabex.App.Models;
using Pritabex.App.Services;
using Pritabex.Domain;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Windows.System;

namespace Pritabex.App;

public sealed partial class VaultItemEditorDialog : ContentDialog, IComponentConnector
{
    /// <summary>
    /// The default xmlns lets XamlReader.Load resolve StackPanel, FontIcon and TextBlock; each item
    /// must expose Glyph and Label properties for the bindings.
    /// </summary>
    private const string IconChoiceTemplateXaml =
        "<DataTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\">" +
        "<StackPanel>" +
        "<FontIcon Glyph=\"{Binding Glyph}\" />" +
        "<TextBlock Text=\"{Binding Label}\" />" +
        "</StackPanel>" +
        "</DataTemplate>";

    private sealed record CategoryChoice(Guid? Id, string Name);

    private sealed record CustomFieldEditor(
        Guid Id,
        CustomFieldType FieldType,
        TextBox LabelBox,
        FrameworkElement ValueControl,
        Border Container)
    {
        public string GetValue()
        {
            // A CheckBox yields "True" or "False", with an indeterminate null state read as
            // "False". A picked date becomes text in yyyy-MM-dd form with the time of day dropped,
            // and no date gives an empty string. Any unmatched control type also gives an empty
            // string.
            return ValueControl switch
            {
                Controls.SecretEditorControl secret => secret.Value,
                CheckBox checkBox => (checkBox.IsChecked ?? false).ToString(),
                CalendarDatePicker datePicker => datePicker.Date.HasValue
                    ? DateOnly.FromDateTime(datePicker.Date.Value.DateTime).ToString("yyyy-MM-dd")
                    : string.Empty,
                TextBox textBox => textBox.Text,
                _ => string.Empty
            };
        }
    }

    private GridView CreateIconChoicesView()
    {
        // Each call parses a fresh template, and the grid is bound to the dialog's IconChoices
        // collection.
        return new GridView
        {
            ItemsSource = IconChoices,
            ItemTemplate = (DataTemplate)XamlReader.Load(IconChoiceTemplateXaml)
        };
    }
}
