/*
 * Unlocks the vault through AppServices.Current.AccountService, either with the master password
 * (optionally followed by a second-factor code) or with Windows Hello. On success the session goes
 * to SetSessionAsync, and MainWindow then refreshes the theme, resets activity and navigates to
 * the main view, in that order. The _awaitingSecondFactor flag moves the form between password
 * mode and code mode. _failedAttempts and _blockedUntil throttle password and code attempts, and
 * they live only in this page instance. Both Enter-key handlers route into the same click handler.
 */
using Pritabex.App.Localization;
using Pritabex.Application.Accounts;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using System.Security.Authentication;
using Pritabex.App.Services;
using Microsoft.UI.Xaml.Media;

namespace Pritabex.App;

/// <summary>Ekran za otključavanje trezora lozinkom koju korisnik unosi svaki put pri otvaranju.</summary>
public sealed partial class UnlockPage : Page
{
    // Anti-brute-force u UI sloju.
    private int _failedAttempts;
    /// <summary>
    /// MinValue means no block is active, so the check in the unlock handler passes until a fifth
    /// failure sets a real deadline.
    /// </summary>
    private DateTimeOffset _blockedUntil = DateTimeOffset.MinValue;

    /// <summary>
    /// While true, the disabled password box still holds the password, so the next unlock sends
    /// that password together with the code.
    /// </summary>
    private bool _awaitingSecondFactor;

    public UnlockPage()
    {
        InitializeComponent();
        Loaded += UnlockPage_OnLoaded;
    }

    /// <summary>
    /// The Hello button is shown only when the feature is both enabled and available. If reading
    /// the status fails with an I/O, data or crypto error, the button is hidden and the page does
    /// not fail.
    /// </summary>
    private async void UnlockPage_OnLoaded(object sender, RoutedEventArgs e)
    {
        MasterPasswordBox.Focus(FocusState.Programmatic);
        try
        {
            var windowsHello = await AppServices.Current.AccountService.GetWindowsHelloStatusAsync();
            WindowsHelloButton.Visibility = windowsHello.IsEnabled && windowsHello.IsAvailable
                ? Visibility.Visible
                : Visibility.Collapsed;
        }
        catch (Exception ex) when (ex is IOException or
            InvalidDataException or
            System.Security.Cryptography.CryptographicException)
        {
            WindowsHelloButton.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// At 980 px or wider, the brand panel gets a 1.08:0.92 star split with the form, and only the
    /// form's outer edge is rounded. Below that, the brand column collapses to width 0 and the form
    /// takes the whole row.
    /// </summary>
    private void Page_OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        var wide = e.NewSize.Width >= 980;
        BrandPanel.Visibility = wide ? Visibility.Visible : Visibility.Collapsed;
        BrandColumn.Width = wide ? new GridLength(1.08, GridUnitType.Star) : new GridLength(0);
        FormColumn.Width = wide ? new GridLength(0.92, GridUnitType.Star) : new GridLength(1, GridUnitType.Star);
        LoginPanel.CornerRadius = wide ? new CornerRadius(0, 27, 27, 0) : new CornerRadius(27);
        AuthShell.MaxWidth = wide ? 1180 : 620;
        AuthShell.Margin = wide ? new Thickness(48) : new Thickness(24);
    }

    private async void UnlockButton_OnClick(object sender, RoutedEventArgs e)
    {
        if (DateTimeOffset.UtcNow < _blockedUntil)
        {
            // The remaining time is rounded up and kept at 1 or more, so 12.3 s left shows as 13
            // and the message never says 0.
            var seconds = Math.Max(1, (int)Math.Ceiling((_blockedUntil - DateTimeOffset.UtcNow).TotalSeconds));
            ShowError(LanguageManager.Format("Sačekajte {0} sekundi prije novog pokušaja.", seconds));
            return;
        }

        UnlockError.Hide();
        // Disabling the button also stops the Enter-key handlers from starting a second attempt
        // while this one is awaited.
        UnlockButton.IsEnabled = false;

        try
        {
            var session = await AppServices.Current.AccountService.UnlockAsync(
                MasterPasswordBox.Password,
                _awaitingSecondFactor ? TwoFactorCodeBox.Text : null);
            // Inputs are cleared only after a successful unlock, and the failure counter is reset.
            MasterPasswordBox.Password = string.Empty;
            TwoFactorCodeBox.Text = string.Empty;
            _failedAttempts = 0;
            await AppServices.Current.SetSessionAsync(session);
            ((MainWindow)App.Window).RefreshTheme();
            ((MainWindow)App.Window).ResetActivity();
            ((MainWindow)App.Window).NavigateToMain();
        }
        catch (TwoFactorRequiredException)
        {
            // The password is kept here on purpose, because the service wants it again together
            // with the code.
            _awaitingSecondFactor = true;
            MasterPasswordBox.IsEnabled = false;
            TwoFactorPanel.Visibility = Visibility.Visible;
            UnlockButton.Content = LanguageManager.Text("Potvrdi i otključaj");
            UnlockError.Hide();
            TwoFactorCodeBox.Focus(FocusState.Programmatic);
        }
        catch (InvalidCredentialException ex)
        {
            if (_awaitingSecondFactor)
            {
                TwoFactorCodeBox.Text = string.Empty;
                TwoFactorCodeBox.Focus(FocusState.Programmatic);
            }
            else
            {
                MasterPasswordBox.Password = string.Empty;
            }
            // Wrong codes count as well as wrong passwords. The counter is not reset after a
            // block, so once it reaches 5, every further failure starts a new 30 s pause.
            _failedAttempts++;

            // 5 pogrešnih pokušaja => pauza od 30s.
            if (_failedAttempts >= 5)
                _blockedUntil = DateTimeOffset.UtcNow.AddSeconds(30);

            ShowError(ex.Message);
        }
        catch (Exception ex) when (ex is InvalidOperationException or
            IOException or InvalidDataException)
        {
            // These errors show a message but do not count toward the throttle.
            ShowError(ex.Message);
        }
        finally
        {
            UnlockButton.IsEnabled = true;
        }
    }

    private void MasterPasswordBox_OnKeyDown(object sender, KeyRoutedEventArgs e)
    {
        // A disabled button means an unlock or Hello attempt is still running.
        if (e.Key == Windows.System.VirtualKey.Enter && UnlockButton.IsEnabled)
            UnlockButton_OnClick(UnlockButton, new RoutedEventArgs());
    }

    /// <summary>
    /// The Hello path neither checks nor updates the throttle or the second-factor state. It
    /// disables both buttons until it finishes.
    /// </summary>
    private async void WindowsHelloButton_OnClick(object sender, RoutedEventArgs e)
    {
        UnlockError.Hide();
        UnlockButton.IsEnabled = false;
        WindowsHelloButton.IsEnabled = false;

        try
        {
            var session = await AppServices.Current.AccountService.UnlockWithWindowsHelloAsync();
            MasterPasswordBox.Password = string.Empty;
            TwoFactorCodeBox.Text = string.Empty;
            await AppServices.Current.SetSessionAsync(session);
            ((MainWindow)App.Window).RefreshTheme();
            ((MainWindow)App.Window).ResetActivity();
            ((MainWindow)App.Window).NavigateToMain();
        }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidCredentialException or IOException or InvalidDataException or
            System.Security.Cryptography.CryptographicException)
        {
            ShowError(ex.Message);
        }
        finally
        {
            UnlockButton.IsEnabled = true;
            WindowsHelloButton.IsEnabled = true;
        }
    }

    private void TwoFactorCodeBox_OnKeyDown(object sender, KeyRoutedEventArgs e)
    {
        // A disabled button means an unlock or Hello attempt is still running.
        if (e.Key == Windows.System.VirtualKey.Enter && UnlockButton.IsEnabled)
            UnlockButton_OnClick(UnlockButton, new RoutedEventArgs());
    }

    /// <summary>
    /// Returns to password mode. It clears both inputs, so the password has to be typed again.
    /// </summary>
    private void BackToPasswordButton_OnClick(object sender, RoutedEventArgs e)
    {
        _awaitingSecondFactor = false;
        MasterPasswordBox.IsEnabled = true;
        MasterPasswordBox.Password = string.Empty;
        TwoFactorCodeBox.Text = string.Empty;
        TwoFactorPanel.Visibility = Visibility.Collapsed;
        UnlockButton.Content = LanguageManager.Text("Otključaj trezor");
        UnlockError.Hide();
        MasterPasswordBox.Focus(FocusState.Programmatic);
    }

    private void RecoverButton_OnClick(object sender, RoutedEventArgs e)
    {
        ((MainWindow)App.Window).NavigateToRecovery();
    }

    private async void SupportButton_OnClick(object sender, RoutedEventArgs e)
    {
        await SupportDialogService.ShowAsync(XamlRoot);
    }

    /// <summary>
    /// The message is passed through LanguageManager.Text. If the result is blank, a generic hint
    /// to check the data is shown under the fixed title instead.
    /// </summary>
    private void ShowError(string message)
    {
        var detail = LanguageManager.Text(message);
        UnlockError.Show(LanguageManager.Text("Otključavanje trezora nije uspjelo."),
            string.IsNullOrWhiteSpace(detail) ? LanguageManager.Text("Provjerite podatke i pokušajte ponovo.") : detail,
            InfoBarSeverity.Error);
    }
}
