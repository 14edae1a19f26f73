/*
 * Shows a status banner with an optional title, an optional message, a colored severity icon and a
 * close button. Show stores the severity in _severity, fills the text blocks, collapses any blank
 * ones and builds an accessible name. ApplyVisualState then picks a palette from _severity and the
 * current light or dark theme and paints the brushes. The palette is applied again on Loaded and
 * on every theme change, so the colors follow theme switches. Hide and the close button only
 * collapse the control.
 */
using System;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Pritabex.App.Localization;

namespace Pritabex.App.Controls;

public sealed partial class StatusBanner : UserControl
{
    /// <summary>
    /// Read by ApplyVisualState on Loaded and theme changes; until Show runs it holds the enum's
    /// default.
    /// </summary>
    private InfoBarSeverity _severity;

    public StatusBanner()
    {
        InitializeComponent();
        AutomationProperties.SetName(CloseButton, LanguageManager.Text("Zatvori"));
        // Without these handlers the palette would stay on whichever theme was active when Show
        // last ran.
        Loaded += (_, _) => ApplyVisualState();
        ActualThemeChanged += (_, _) => ApplyVisualState();
    }

    public void Show(string title, string message, InfoBarSeverity severity, bool isClosable = true)
    {
        _severity = severity;
        TitleText.Text = title ?? string.Empty;
        // The text is still set, but a whitespace-only title is collapsed so it leaves no empty
        // row.
        TitleText.Visibility = string.IsNullOrWhiteSpace(title) ? Visibility.Collapsed : Visibility.Visible;
        MessageText.Text = message;
        MessageText.Visibility = string.IsNullOrWhiteSpace(message) ? Visibility.Collapsed : Visibility.Visible;
        CloseButton.Visibility = isClosable ? Visibility.Visible : Visibility.Collapsed;
        // Screen readers hear both parts joined by ". " and skip blank ones; title "Saved" with a
        // null message gives just "Saved".
        AutomationProperties.SetName(this, string.Join(". ", new[] { title, message }.Where(static value => !string.IsNullOrWhiteSpace(value))));
        // Colors are applied before the banner becomes visible, so a stale palette from an earlier
        // severity is never drawn.
        ApplyVisualState();
        Visibility = Visibility.Visible;
    }

    public void Hide()
    {
        Visibility = Visibility.Collapsed;
    }

    private void CloseButton_OnClick(object sender, RoutedEventArgs e)
    {
        Hide();
    }

    private void ApplyVisualState()
    {
        // Any theme other than Light, including Dark, uses the dark arms.
        var isLight = ActualTheme == ElementTheme.Light;
        // Each "when isLight" arm must stay above the unguarded arm for the same severity, because
        // the first matching arm wins; any unlisted severity takes the last two.
        var palette = _severity switch
        {
            InfoBarSeverity.Success when isLight => Palette.From("#EAF7E7", "#95C98C", "#2E7D32", "#FFFFFFFF", "\uE73E"),
            InfoBarSeverity.Success => Palette.From("#3D334017", "#667A9B35", "#6CCB5F", "#FF10220D", "\uE73E"),
            InfoBarSeverity.Warning when isLight => Palette.From("#FFF4D9", "#E5BD62", "#9A6700", "#FFFFFFFF", "\uE7BA"),
            InfoBarSeverity.Warning => Palette.From("#3D4A3714", "#668B6A2B", "#F0C45A", "#FF2A2106", "\uE7BA"),
            InfoBarSeverity.Error when isLight => Palette.From("#FDECEC", "#E2A2A5", "#B4232D", "#FFFFFFFF", "\uE711"),
            InfoBarSeverity.Error => Palette.From("#3D4A2022", "#668F4146", "#EE777E", "#FF2B0D10", "\uE711"),
            _ when isLight => Palette.From("#EAF3FC", "#9ABFE5", "#1769AA", "#FFFFFFFF", "\uE946"),
            _ => Palette.From("#3D172C47", "#665184B5", "#70AEEF", "#FF0B2034", "\uE946"),
        };
        BannerBorder.Background = new SolidColorBrush(palette.Background);
        BannerBorder.BorderBrush = new SolidColorBrush(palette.Border);
        IconBackground.Background = new SolidColorBrush(palette.IconBackground);
        SeverityIcon.Foreground = new SolidColorBrush(palette.IconForeground);
        SeverityIcon.Glyph = palette.Glyph;
    }

    private sealed record Palette(
        Windows.UI.Color Background,
        Windows.UI.Color Border,
        Windows.UI.Color IconBackground,
        Windows.UI.Color IconForeground,
        string Glyph)
    {
        public static Palette From(
            string background,
            string border,
            string iconBackground,
            string iconForeground,
            string glyph)
            => new(Parse(background), Parse(border), Parse(iconBackground), Parse(iconForeground), glyph);

        /// <summary>
        /// "#102030" has length 7 and becomes A=255, R=0x10, G=0x20, B=0x30; nine characters read
        /// the alpha from the first pair, and any other length throws.
        /// </summary>
        private static Windows.UI.Color Parse(string value) => value.Length switch
        {
            7 => Microsoft.UI.ColorHelper.FromArgb(255, Convert.ToByte(value[1..3], 16), Convert.ToByte(value[3..5], 16), Convert.ToByte(value[5..7], 16)),
            9 => Microsoft.UI.ColorHelper.FromArgb(Convert.ToByte(value[1..3], 16), Convert.ToByte(value[3..5], 16), Convert.ToByte(value[5..7], 16), Convert.ToByte(value[7..9], 16)),
            _ => throw new FormatException("Status banner colors must use #RRGGBB or #AARRGGBB format."),
        };
    }
}
