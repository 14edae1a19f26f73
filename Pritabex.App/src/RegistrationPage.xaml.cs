/*
 * Runs a registration page that either creates a local account or restores one from a backup file.
 * Creating an account checks that the two password entries match, registers through the account
 * service and stores the returned session. It then swaps the form for a panel that shows a
 * recovery code, which can be copied to the clipboard. Continue marks the recovery-code checklist
 * step done, clears the held code and opens the main view. Restore picks a file, asks for
 * credentials, restores and goes to unlock, and every caught error goes to one info bar through
 * ShowError.
 */
namespace Pritabex.App;

using Pritabex.Application.Accounts;
using Pritabex.App.Services;
using Pritabex.App.Localization;
using Pritabex.Application.Onboarding;
using Pritabex.Security;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System.Security.Authentication;
using System;
using System.IO;
using System.Security.Cryptography;

public sealed partial class RegistrationPage : Page
{
    /// <summary>
    /// Set after a successful registration so the copy button can use it, and cleared again by
    /// ContinueButton_OnClick.
    /// </summary>
    private string? _recoveryCode;

    public RegistrationPage()
    {
        InitializeComponent();
    }

    private void MasterPasswordBox_OnPasswordChanged(object sender, RoutedEventArgs e)
    {
        // Re-scored on every change, so the bar and the localized message always follow the
        // current password.
        var assessment = MasterPasswordPolicy.Evaluate(MasterPasswordBox.Password);
        PasswordStrengthBar.Value = assessment.Score;
        PasswordStrengthText.Text = LanguageManager.Text(assessment.Message);
    }

    private async void CreateAccountButton_OnClick(object sender, RoutedEventArgs e)
    {
        RegistrationError.IsOpen = false;
        // The comparison is ordinal, so entries that differ only in letter case count as a
        // mismatch and nothing is sent to the service.
        if (!string.Equals(MasterPasswordBox.Password, ConfirmPasswordBox.Password, StringComparison.Ordinal))
        {
            ShowError("Master lozinke se ne podudaraju.");
            return;
        }

        // Disabled while registration awaits so a second click can't start another request; the
        // finally block re-enables it after both success and a caught failure.
        CreateAccountButton.IsEnabled = false;
        try
        {
            var result = await AppServices.Current.AccountService.RegisterAsync(new RegisterLocalAccountRequest(
                DisplayNameBox.Text,
                EmailBox.Text,
                MasterPasswordBox.Password));
            await AppServices.Current.SetSessionAsync(result.Session);
            ((MainWindow)App.Window).RefreshTheme();
            _recoveryCode = result.RecoveryCode;
            RecoveryCodeBox.Text = result.RecoveryCode;
            // The password boxes are emptied once the account exists, which leaves only the
            // recovery code on screen.
            MasterPasswordBox.Password = string.Empty;
            ConfirmPasswordBox.Password = string.Empty;
            RegistrationForm.Visibility = Visibility.Collapsed;
            RecoveryCodePanel.Visibility = Visibility.Visible;
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or IOException)
        {
            // Only argument, invalid-operation and IO exceptions are shown here; any other
            // exception escapes this async void handler.
            ShowError(exception.Message);
        }
        finally
        {
            CreateAccountButton.IsEnabled = true;
        }
    }

    private void CopyRecoveryCodeButton_OnClick(object sender, RoutedEventArgs e)
    {
        // Ignores clicks made before registration sets the code or after Continue clears it.
        if (string.IsNullOrEmpty(_recoveryCode))
        {
            return;
        }

        SensitiveClipboardService.Copy(_recoveryCode, AppServices.Current.Preferences.ClipboardClearSeconds);
    }

    private void RecoverySavedCheckBox_OnChanged(object sender, RoutedEventArgs e)
    {
        ContinueButton.IsEnabled = RecoverySavedCheckBox.IsChecked == true;
    }

    private async void RestoreBackupButton_OnClick(object sender, RoutedEventArgs e)
    {
        RegistrationError.IsOpen = false;
        var sourceFile = await BackupUiService.PickBackupSourceAsync();
        // Cancelling the picker or the credentials dialog returns quietly, with no error shown and
        // no button state changed.
        if (string.IsNullOrWhiteSpace(sourceFile))
        {
            return;
        }

        var credentials = await BackupUiService.RequestRestoreCredentialsAsync(XamlRoot);
        if (credentials is null)
        {
            return;
        }

        // Both buttons are locked so a registration and a restore can't run at the same time.
        CreateAccountButton.IsEnabled = false;
        RestoreBackupButton.IsEnabled = false;
        try
        {
            var restored = await AppServices.Current.BackupService.RestoreAsync(
                sourceFile,
                credentials.BackupPassword,
                credentials.MasterPassword);
            await BackupUiService.ShowRestoreCompletedAsync(XamlRoot, restored.BackupCreatedAt);
            ((MainWindow)App.Window).NavigateToUnlock();
        }
        catch (Exception exception) when (exception is InvalidCredentialException or ArgumentException or InvalidOperationException or InvalidDataException or IOException or CryptographicException)
        {
            ShowError(exception.Message);
        }
        finally
        {
            CreateAccountButton.IsEnabled = true;
            RestoreBackupButton.IsEnabled = true;
        }
    }

    private async void ContinueButton_OnClick(object sender, RoutedEventArgs e)
    {
        var session = AppServices.Current.Session;
        // The checklist is updated only for a live session, but navigation happens either way.
        if (session is not null && !session.IsDisposed)
        {
            await FirstRunChecklistProgressService.TryUpdateAsync(
                session.AccountId,
                state => state with { RecoveryCode = FirstRunChecklistStepStatus.Completed });
        }
        _recoveryCode = null;
        RecoveryCodeBox.Text = string.Empty;
        ((MainWindow)App.Window).ResetActivity();
        ((MainWindow)App.Window).NavigateToMain();
    }

    private void ShowError(string message)
    {
        var localized = LanguageManager.Text(message);
        // A blank localized text, such as from an exception with an empty message, falls back to a
        // generic failure title, and the detail line is always left empty.
        RegistrationError.Title = string.IsNullOrWhiteSpace(localized)
            ? LanguageManager.Text("Kreiranje računa nije uspjelo.")
            : localized;
        RegistrationError.Message = string.Empty;
        RegistrationError.IsOpen = true;
    }
}
