/*
 * Resets the master password with a recovery code. After checking that the two new entries match,
 * it asks the account service to recover, clears the inputs and installs the returned session. It
 * then refreshes the theme, resets the idle timer and opens the main page. Recognised credential
 * and validation failures appear in the info bar, and the button is disabled while the request
 * runs.
 */
using Pritabex.App.Localization;
using Pritabex.App.Services;
using Microsoft.UI.Xaml;
using System;
using System.IO;
using System.Security.Authentication;

namespace Pritabex.App;

public sealed partial class RecoveryPage
{
    public RecoveryPage()
    {
        InitializeComponent();
    }

    private async void RecoverButton_OnClick(object sender, RoutedEventArgs e)
    {
        RecoveryError.IsOpen = false;
        // Uses an exact ordinal comparison; a mismatch stops before any service call.
        if (!string.Equals(NewPasswordBox.Password, ConfirmPasswordBox.Password, StringComparison.Ordinal))
        {
            ShowError("Nove master lozinke se ne podudaraju.");
            return;
        }

        RecoverButton.IsEnabled = false;
        try
        {
            var session = await AppServices.Current.AccountService.RecoverAsync(RecoveryCodeBox.Text, NewPasswordBox.Password);
            // Inputs are cleared only on success; after a failure they stay for correction.
            RecoveryCodeBox.Text = string.Empty;
            NewPasswordBox.Password = string.Empty;
            ConfirmPasswordBox.Password = string.Empty;
            var mainWindow = (MainWindow)App.Window;
            await AppServices.Current.SetSessionAsync(session);
            mainWindow.RefreshTheme();
            // Without this reset, a stale _lastActivity could make the next auto-lock tick lock
            // the freshly unlocked vault.
            mainWindow.ResetActivity();
            mainWindow.NavigateToMain();
        }
        catch (Exception ex) when (ex is InvalidCredentialException or ArgumentException or InvalidOperationException or InvalidDataException)
        {
            ShowError(ex.Message);
        }
        finally
        {
            RecoverButton.IsEnabled = true;
        }
    }

    private void BackButton_OnClick(object sender, RoutedEventArgs e)
    {
        ((MainWindow)App.Window).NavigateToUnlock();
    }

    private void ShowError(string message)
    {
        // Both fixed messages and exception messages are looked up through LanguageManager.Text
        // before display.
        RecoveryError.Message = LanguageManager.Text(message);
        RecoveryError.IsOpen = true;
    }
}
