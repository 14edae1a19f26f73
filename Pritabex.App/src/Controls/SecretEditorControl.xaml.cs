/*
 * Edits a secret either in a single-line password box or in a multiline editor that shows a bullet
 * placeholder until the user reveals it. In multiline mode the real text is kept in a private
 * field and copied into the visible text box only while the reveal toggle is checked. The _syncing
 * flag makes the change handlers ignore programmatic writes, so ValueChanged is raised for user
 * edits and for an accepted generated password. A flyout builds password previews from checkbox
 * and length options. Copying goes through a clipboard service that clears after a delay taken
 * from the preferences.
 */
using System;
using Pritabex.App.Localization;
using Pritabex.App.Services;
using Pritabex.Security;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;

namespace Pritabex.App.Controls;

public sealed partial class SecretEditorControl : UserControl
{
    /// <summary>
    /// A dependency property, so markup can set or bind the header; the registered default applies
    /// when nothing is set.
    /// </summary>
    public static readonly DependencyProperty HeaderProperty =
        DependencyProperty.Register(
            nameof(Header),
            typeof(string),
            typeof(SecretEditorControl),
            new PropertyMetadata("Tajna vrijednost"));

    /// <summary>
    /// Shown whenever any value exists, at a fixed length, so the mask does not reveal the secret's
    /// length.
    /// </summary>
    private const string MaskedValue = "••••••••••••";

    private readonly IPasswordGenerator _passwordGenerator = new CryptographicPasswordGenerator();
    private bool _allowGenerate;
    private bool _isMultiline;
    private bool _monospace;
    /// <summary>
    /// Holds the value while in multiline mode; MultilineValueBox has a copy only while revealed.
    /// It is emptied when switching to single-line mode.
    /// </summary>
    private string _multilineValue = string.Empty;
    /// <summary>
    /// True during programmatic writes to the boxes, so the PasswordChanged and TextChanged
    /// handlers return early instead of treating those writes as user edits.
    /// </summary>
    private bool _syncing;

    public SecretEditorControl()
    {
        InitializeComponent();
        // Reapplies visibility, font and reveal-button text once the control is loaded.
        Loaded += (_, _) =>
        {
            UpdateMode();
            UpdateRevealState();
        };
    }

    public event EventHandler? ValueChanged;

    public string Header
    {
        get => (string)GetValue(HeaderProperty);
        set => SetValue(HeaderProperty, value);
    }

    public string Value
    {
        // Reads from whichever store matches the current mode.
        get => _isMultiline ? _multilineValue : SingleLineValueBox.Password;
        set
        {
            // A null value is stored as an empty string.
            var newValue = value ?? string.Empty;
            _syncing = true;
            try
            {
                if (_isMultiline)
                {
                    _multilineValue = newValue;
                    // While hidden, the text box is left empty, so the secret exists only in
                    // _multilineValue.
                    MultilineValueBox.Text = RevealButton.IsChecked == true ? newValue : string.Empty;
                }
                else
                {
                    SingleLineValueBox.Password = newValue;
                }
            }
            finally
            {
                _syncing = false;
            }

            // Refreshes the copy button and mask but raises no ValueChanged, because the write
            // above ran under _syncing.
            UpdateValueState();
        }
    }

    public int MaxLength
    {
        // Reads only the single-line box; the setter keeps both boxes equal.
        get => SingleLineValueBox.MaxLength;
        set
        {
            SingleLineValueBox.MaxLength = value;
            MultilineValueBox.MaxLength = value;
        }
    }

    public double MinimumEditorHeight
    {
        get => MultilineEditorRoot.MinHeight;
        set
        {
            MultilineEditorRoot.MinHeight = value;
            MaskedMultilineBox.MinHeight = value;
            MultilineValueBox.MinHeight = value;
        }
    }

    public bool AllowGenerate
    {
        get => _allowGenerate;
        set
        {
            _allowGenerate = value;
            UpdateMode();
        }
    }

    public bool IsMultiline
    {
        get => _isMultiline;
        set
        {
            // Returns early so that setting the same mode does not reset the reveal toggle.
            if (_isMultiline == value)
            {
                return;
            }

            // Must be read before _isMultiline changes, because the Value getter depends on the
            // mode.
            var currentValue = Value;
            _syncing = true;
            try
            {
                _isMultiline = value;
                // Moves the value into the new mode's store and empties the other store, then
                // resets the toggle to hidden.
                _multilineValue = value ? currentValue : string.Empty;
                SingleLineValueBox.Password = value ? string.Empty : currentValue;
                MultilineValueBox.Text = string.Empty;
                RevealButton.IsChecked = false;
            }
            finally
            {
                _syncing = false;
            }

            UpdateMode();
            UpdateRevealState();
            UpdateValueState();
        }
    }

    public bool Monospace
    {
        get => _monospace;
        set
        {
            _monospace = value;
            UpdateFont();
        }
    }

    private void RevealButton_OnClick(object sender, RoutedEventArgs e)
    {
        UpdateRevealState();
    }

    private void UpdateRevealState()
    {
        var reveal = RevealButton.IsChecked == true;
        RevealButton.Content = LanguageManager.Text(reveal ? "Sakrij" : "Prikaži");

        if (_isMultiline)
        {
            _syncing = true;
            try
            {
                // The text box receives the value only while revealed and is emptied when hidden,
                // under _syncing so the clear does not wipe _multilineValue.
                MultilineValueBox.Text = reveal ? _multilineValue : string.Empty;
            }
            finally
            {
                _syncing = false;
            }

            MaskedMultilineBox.Visibility = reveal ? Visibility.Collapsed : Visibility.Visible;
            MultilineValueBox.Visibility = reveal ? Visibility.Visible : Visibility.Collapsed;
            if (reveal)
            {
                MultilineValueBox.Focus(FocusState.Programmatic);
            }
        }
        else
        {
            // Single-line mode relies on the password box's own reveal mode rather than swapping
            // controls.
            SingleLineValueBox.PasswordRevealMode = reveal ? PasswordRevealMode.Visible : PasswordRevealMode.Hidden;
        }

        UpdateValueState();
    }

    private void SingleLineValueBox_OnPasswordChanged(object sender, RoutedEventArgs e)
    {
        if (_syncing)
        {
            return;
        }

        UpdateValueState();
        ValueChanged?.Invoke(this, EventArgs.Empty);
    }

    private void MultilineValueBox_OnTextChanged(object sender, TextChangedEventArgs e)
    {
        // Text is accepted only in multiline mode while revealed, because only then is the text
        // box a copy of _multilineValue.
        if (_syncing || !_isMultiline || RevealButton.IsChecked != true)
        {
            return;
        }

        _multilineValue = MultilineValueBox.Text;
        UpdateValueState();
        ValueChanged?.Invoke(this, EventArgs.Empty);
    }

    private void UpdateValueState()
    {
        var hasValue = !string.IsNullOrEmpty(Value);
        CopyButton.IsEnabled = hasValue;
        MaskedMultilineBox.Text = hasValue ? MaskedValue : string.Empty;
    }

    private void UpdateMode()
    {
        // Guards against the named parts not yet being assigned.
        if (SingleLineValueBox is null)
        {
            return;
        }

        SingleLineValueBox.Visibility = _isMultiline ? Visibility.Collapsed : Visibility.Visible;
        MultilineEditorRoot.Visibility = _isMultiline ? Visibility.Visible : Visibility.Collapsed;
        // Generation is offered only in single-line mode, and only when AllowGenerate is set.
        GenerateButton.Visibility = _allowGenerate && !_isMultiline ? Visibility.Visible : Visibility.Collapsed;
        UpdateFont();
    }

    private void UpdateFont()
    {
        if (SingleLineValueBox is null)
        {
            return;
        }

        var fontFamily = _monospace
            ? new FontFamily("Cascadia Mono")
            : FontFamily.XamlAutoFontFamily;
        SingleLineValueBox.FontFamily = fontFamily;
        MaskedMultilineBox.FontFamily = fontFamily;
        MultilineValueBox.FontFamily = fontFamily;
    }

    private void CopyButton_OnClick(object sender, RoutedEventArgs e)
    {
        CopyValue();
    }

    private void CopyKeyboardAccelerator_OnInvoked(
        Microsoft.UI.Xaml.Input.KeyboardAccelerator sender,
        Microsoft.UI.Xaml.Input.KeyboardAcceleratorInvokedEventArgs args)
    {
        // Marks the shortcut handled only when something was copied; with an empty value it stays
        // unhandled.
        args.Handled = CopyValue();
    }

    private bool CopyValue()
    {
        if (string.IsNullOrEmpty(Value))
        {
            return false;
        }

        // Passes the preference's clear delay in seconds to the clipboard service.
        SensitiveClipboardService.Copy(Value, AppServices.Current.Preferences.ClipboardClearSeconds);
        return true;
    }

    private void GeneratorFlyout_OnOpening(object sender, object e)
    {
        // With an existing value, the info bar warns that the generated password will replace it,
        // and the button text changes to match.
        ReplacementInfoBar.IsOpen = !string.IsNullOrEmpty(Value);
        UseGeneratedButton.Content = LanguageManager.Text(
            ReplacementInfoBar.IsOpen ? "Zamijeni lozinku" : "Upotrijebi lozinku");
        GeneratePreview();
    }

    private void GeneratorOption_OnChanged(object sender, RoutedEventArgs e)
    {
        GeneratePreview();
    }

    private void LengthBox_OnValueChanged(NumberBox sender, NumberBoxValueChangedEventArgs args)
    {
        GeneratePreview();
    }

    private void RegenerateButton_OnClick(object sender, RoutedEventArgs e)
    {
        GeneratePreview();
    }

    private void UseGeneratedButton_OnClick(object sender, RoutedEventArgs e)
    {
        // An empty preview, as left by a failed generation, triggers a new attempt instead of
        // storing an empty value.
        if (string.IsNullOrEmpty(GeneratedPasswordBox.Text))
        {
            GeneratePreview();
            return;
        }

        // The Value setter raises no ValueChanged, so the event is raised explicitly at the end,
        // after the reveal is turned on so the new password is visible.
        Value = GeneratedPasswordBox.Text;
        RevealButton.IsChecked = true;
        UpdateRevealState();
        GeneratorFlyout.Hide();
        SingleLineValueBox.Focus(FocusState.Programmatic);
        ValueChanged?.Invoke(this, EventArgs.Empty);
    }

    private void GeneratePreview()
    {
        // Named controls in the flyout may not be ready before load, so previews are skipped until
        // then.
        if (!IsLoaded)
        {
            return;
        }

        try
        {
            // An empty NumberBox reports NaN, which falls back to 24; other values are truncated,
            // so 17.9 becomes 17.
            var length = double.IsNaN(LengthBox.Value) ? 24 : (int)LengthBox.Value;
            var password = _passwordGenerator.Generate(new PasswordGenerationOptions
            {
                Length = length,
                IncludeLowercase = LowercaseBox.IsChecked == true,
                IncludeUppercase = UppercaseBox.IsChecked == true,
                IncludeDigits = DigitsBox.IsChecked == true,
                IncludeSymbols = SymbolsBox.IsChecked == true,
                ExcludeAmbiguousCharacters = ExcludeAmbiguousBox.IsChecked == true
            });
            GeneratedPasswordBox.Text = password;
            GeneratorErrorInfoBar.IsOpen = false;
            UseGeneratedButton.IsEnabled = true;
        }
        catch (ArgumentException exception)
        {
            GeneratedPasswordBox.Text = string.Empty;
            GeneratorErrorInfoBar.Message = exception.Message;
            GeneratorErrorInfoBar.IsOpen = true;
            UseGeneratedButton.IsEnabled = false;
        }
    }
}
