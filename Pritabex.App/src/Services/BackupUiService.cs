/*
 * Drives the local backup and restore dialogs: native save/open pickers tied to the app window
 * return a file path or null, and ContentDialogs collect either a new backup password typed twice
 * or the backup and master password pair. Validation runs inside each dialog's Closing handler,
 * which cancels the close and opens an error InfoBar on bad input, so the dialog stays up until
 * the input passes or the user backs out. Values captured by the handlers are returned only after
 * the awaited dialog finishes. On every path that lets a password dialog close, its PasswordBoxes
 * are emptied.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Pritabex.App.Localization;
using Pritabex.Security;
using Windows.Foundation;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace Pritabex.App.Services;

/// <summary>
/// Local backup UI flow. Native file pickers are used to choose the backup
/// file. PasswordBox values stay inside these short-lived controls/closures
/// and are cleared as soon as PRITABEX receives them.
/// </summary>
internal static class BackupUiService
{
    /// <summary>
    /// Returns the chosen path, or null when the user dismisses the picker. The suggested name
    /// carries local time only to the minute, so two backups made within the same minute get the
    /// same suggested name.
    /// </summary>
    public static async Task<string?> PickBackupDestinationAsync()
    {
        var picker = new FileSavePicker
        {
            SuggestedStartLocation = PickerLocationId.DocumentsLibrary,
            SuggestedFileName = $"PRITABEX-backup-{DateTime.Now:yyyyMMdd-HHmm}",
            DefaultFileExtension = ".pritabex-backup"
        };
        picker.FileTypeChoices.Add("PRITABEX šifrirani backup", [".pritabex-backup"]);
        // Desktop WinUI pickers need an owner window handle before they can be shown.
        InitializeWithWindow.Initialize(picker, App.WindowHandle);
        var file = await picker.PickSaveFileAsync();
        return file?.Path;
    }

    /// <summary>
    /// Only files with the backup extension are offered; a dismissed picker yields null.
    /// </summary>
    public static async Task<string?> PickBackupSourceAsync()
    {
        var picker = new FileOpenPicker
        {
            SuggestedStartLocation = PickerLocationId.DocumentsLibrary,
            ViewMode = PickerViewMode.List
        };
        picker.FileTypeFilter.Add(".pritabex-backup");
        InitializeWithWindow.Initialize(picker, App.WindowHandle);
        var file = await picker.PickSingleFileAsync();
        return file?.Path;
    }

    public static async Task<string?> RequestNewBackupPasswordAsync(XamlRoot xamlRoot)
    {
        var passwordBox = new PasswordBox
        {
            Header = "Backup lozinka",
            PlaceholderText = "Najmanje 15 znakova",
            MaxLength = BackupPasswordPolicy.MaximumLength,
            PasswordRevealMode = PasswordRevealMode.Peek
        };
        var confirmBox = new PasswordBox
        {
            Header = "Potvrdite backup lozinku",
            MaxLength = BackupPasswordPolicy.MaximumLength,
            PasswordRevealMode = PasswordRevealMode.Peek
        };
        var errorBar = new InfoBar
        {
            IsOpen = false,
            Severity = InfoBarSeverity.Error
        };
        var panel = new StackPanel { Spacing = 12, Width = 430 };
        panel.Children.Add(new InfoBar
        {
            IsOpen = true,
            IsClosable = false,
            Severity = InfoBarSeverity.Warning,
            Title = "Dvije lozinke su obavezne za restore",
            Message = "Backup lozinka štiti datoteku, ali ne zamjenjuje originalnu master lozinku sefa. Sačuvajte obje."
        });
        panel.Children.Add(passwordBox);
        panel.Children.Add(confirmBox);
        panel.Children.Add(errorBar);

        var dialog = new ContentDialog
        {
            XamlRoot = xamlRoot,
            Title = "Zaštitite PRITABEX backup",
            Content = panel,
            PrimaryButtonText = "Kreiraj backup",
            CloseButtonText = "Odustani",
            DefaultButton = ContentDialogButton.Primary
        };
        // Stays null unless the Closing handler accepts a primary close, so cancelling or
        // dismissing the dialog returns null to the caller.
        string? password = null;
        dialog.Closing += (_, args) =>
        {
            // Any result other than Primary, such as the Close button or a dismissal, clears both
            // boxes and lets the dialog close.
            if (args.Result != ContentDialogResult.Primary)
            {
                passwordBox.Password = string.Empty;
                confirmBox.Password = string.Empty;
                return;
            }

            try
            {
                // The policy check and the mismatch check both raise ArgumentException, so the
                // single catch below turns either one into an inline error. Any other exception
                // type would not be caught here.
                BackupPasswordPolicy.ThrowIfInvalid(passwordBox.Password);
                if (!string.Equals(passwordBox.Password, confirmBox.Password, StringComparison.Ordinal))
                {
                    throw new ArgumentException("Backup lozinke se ne podudaraju.");
                }

                // The value is copied out before the boxes are cleared. Because the comparison
                // above is ordinal, a difference only in letter case counts as a mismatch.
                password = passwordBox.Password;
                passwordBox.Password = string.Empty;
                confirmBox.Password = string.Empty;
            }
            catch (ArgumentException ex)
            {
                // Cancelling keeps the dialog open. The boxes are not cleared on this path, so the
                // user can correct the input instead of retyping both fields.
                args.Cancel = true;
                errorBar.Message = ex.Message;
                errorBar.IsOpen = true;
                passwordBox.Focus(FocusState.Programmatic);
            }
        };

        // The Closing handler has already run by the time this await completes, so the returned
        // value reflects the accepted close.
        await dialog.ShowLocalizedAsync();
        return password;
    }

    public static async Task<BackupRestoreCredentials?> RequestRestoreCredentialsAsync(XamlRoot xamlRoot)
    {
        var backupPasswordBox = new PasswordBox
        {
            Header = "Backup lozinka",
            MaxLength = BackupPasswordPolicy.MaximumLength,
            PasswordRevealMode = PasswordRevealMode.Peek
        };
        var masterPasswordBox = new PasswordBox
        {
            Header = "Originalna master lozinka sefa",
            MaxLength = MasterPasswordPolicy.MaximumLength,
            PasswordRevealMode = PasswordRevealMode.Peek
        };
        var errorBar = new InfoBar
        {
            IsOpen = false,
            Severity = InfoBarSeverity.Error
        };

        var panel = new StackPanel { Spacing = 12, Width = 430 };
        panel.Children.Add(new TextBlock
        {
            Text = "PRITABEX će prvo autentificirati backup, a zatim provjeriti master lozinku i integritet baze prije vraćanja podataka.",
            TextWrapping = TextWrapping.Wrap
        });
        panel.Children.Add(backupPasswordBox);
        panel.Children.Add(masterPasswordBox);
        panel.Children.Add(errorBar);

        var dialog = new ContentDialog
        {
            XamlRoot = xamlRoot,
            Title = "Otključajte backup",
            Content = panel,
            PrimaryButtonText = "Provjeri backup",
            CloseButtonText = "Odustani",
            DefaultButton = ContentDialogButton.Primary
        };

        BackupRestoreCredentials? credentials = null;
        dialog.Closing += (_, args) =>
        {
            if (args.Result != ContentDialogResult.Primary)
            {
                backupPasswordBox.Password = string.Empty;
                masterPasswordBox.Password = string.Empty;
                return;
            }

            // Only emptiness is checked here, with no length or policy rule. A wrong or short
            // password still produces credentials, and the caller has to reject it.
            if (string.IsNullOrEmpty(backupPasswordBox.Password) || string.IsNullOrEmpty(masterPasswordBox.Password))
            {
                args.Cancel = true;
                errorBar.Message = "Unesite backup lozinku i originalnu master lozinku.";
                errorBar.IsOpen = true;
                return;
            }

            // The record takes the backup password first, then the master password, matching the
            // order of the boxes.
            credentials = new BackupRestoreCredentials(backupPasswordBox.Password, masterPasswordBox.Password);
            backupPasswordBox.Password = string.Empty;
            masterPasswordBox.Password = string.Empty;
        };

        await dialog.ShowLocalizedAsync();
        return credentials;
    }

    public static async Task<bool> ConfirmReplacementAsync(XamlRoot xamlRoot)
    {
        var dialog = new ContentDialog
        {
            XamlRoot = xamlRoot,
            Title = "Zamijeniti trenutni sef?",
            Content = "Postojeći lokalni sef bit će zamijenjen provjerenim sadržajem backupa. Nakon restorea aplikacija će se zaključati.",
            PrimaryButtonText = "Zamijeni i vrati backup",
            CloseButtonText = "Odustani",
            DefaultButton = ContentDialogButton.Close
        };
        // Every result other than Primary, including a dismissal, counts as a refusal.
        return await dialog.ShowLocalizedAsync() == ContentDialogResult.Primary;
    }

    public static async Task ShowRestoreCompletedAsync(XamlRoot xamlRoot, DateTimeOffset backupCreatedAt)
    {
        var dialog = new ContentDialog
        {
            XamlRoot = xamlRoot,
            Title = "Backup je uspješno vraćen",
            Content = $"Sef iz backupa kreiranog {backupCreatedAt.ToLocalTime():dd.MM.yyyy. HH:mm} je provjeren i vraćen. Prijavite se ponovo.",
            CloseButtonText = "Nastavi",
            DefaultButton = ContentDialogButton.Close
        };
        await dialog.ShowLocalizedAsync();
    }
}
