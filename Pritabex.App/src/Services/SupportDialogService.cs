/*
 * Builds a support-request form inside a modal dialog, validates and submits it from the
 * primary-button handler, and, if submission succeeds, shows a second dialog with the returned
 * reference. The handler and the enclosing method share local state: the form controls, a crash
 * report loaded once before the dialog opens, and the receipt variable, which the handler sets
 * only on success and the method reads after the first dialog closes. SupportEnvironment supplies
 * the app version, OS version and architecture strings for each submission.
 */
using Pritabex.Application.Diagnostics;
using Pritabex.App.Localization;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System.Net.Mail;
using System.Reflection;

namespace Pritabex.App.Services;

public static class SupportDialogService
{
    public static async Task ShowAsync(XamlRoot xamlRoot, string? initialEmail = null)
    {
        // One status block carries validation errors, progress text and failure messages; each
        // click clears it before checking again.
        var status = new TextBlock { TextWrapping = TextWrapping.Wrap };
        var category = new ComboBox { Header = LanguageManager.Text("Kategorija"), HorizontalAlignment = HorizontalAlignment.Stretch };
        // Each item's Tag holds the fixed category key sent to the API, while Content shows the
        // localized label.
        foreach (var option in new[]
                 {
                     ("general", "Opće pitanje"), ("account", "Račun i otključavanje"),
                     ("autofill", "Automatski unos"), ("backup", "Backup i prijenos"),
                     ("security", "Sigurnost"), ("update", "Ažuriranje")
                 })
            category.Items.Add(new ComboBoxItem { Tag = option.Item1, Content = LanguageManager.Text(option.Item2) });
        // Preselecting the first item means a category is normally set, so the "general" fallback
        // below covers only a null selection or Tag.
        category.SelectedIndex = 0;

        var email = new TextBox
        {
            Header = LanguageManager.Text("Email za odgovor (opcionalno)"),
            Text = initialEmail ?? string.Empty,
            MaxLength = 254
        };
        var subject = new TextBox { Header = LanguageManager.Text("Naslov"), MaxLength = 180 };
        var message = new TextBox
        {
            Header = LanguageManager.Text("Poruka"),
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 150,
            MaxLength = 10000
        };
        // The crash report is loaded once here; the checkbox is hidden when there is none, and the
        // same object is reused at submit time.
        var pendingCrash = AppServices.Current.CrashReportStore.Load();
        var includeDiagnostics = new CheckBox
        {
            Content = LanguageManager.Text("Uključi tehničke podatke posljednjeg rušenja"),
            Visibility = pendingCrash is null ? Visibility.Collapsed : Visibility.Visible
        };
        var panel = new StackPanel
        {
            Spacing = 12,
            MinWidth = 460,
            Children =
            {
                new TextBlock
                {
                    Text = LanguageManager.Text("Opišite problem bez lozinki, recovery kodova, privatnih ključeva ili sadržaja trezora."),
                    TextWrapping = TextWrapping.Wrap,
                    Opacity = 0.72
                },
                category, email, subject, message, includeDiagnostics, status
            }
        };

        // Stays null when the dialog is cancelled or submission fails, so the confirmation dialog
        // is skipped.
        SupportRequestReceipt? receipt = null;
        var dialog = new ContentDialog
        {
            XamlRoot = xamlRoot,
            Title = LanguageManager.Text("Kontaktirajte PRITABEX podršku"),
            Content = new ScrollViewer { Content = panel, MaxHeight = 560 },
            PrimaryButtonText = LanguageManager.Text("Pošalji zahtjev"),
            CloseButtonText = LanguageManager.Text("Odustani"),
            DefaultButton = ContentDialogButton.Primary
        };
        dialog.PrimaryButtonClick += async (sender, args) =>
        {
            // The deferral holds the dialog open across the await until Complete runs in finally,
            // so setting args.Cancel after the await still keeps it open; early returns also pass
            // through finally.
            var deferral = args.GetDeferral();
            try
            {
                status.Text = string.Empty;
                var trimmedEmail = email.Text.Trim();
                if (string.IsNullOrWhiteSpace(subject.Text) || string.IsNullOrWhiteSpace(message.Text))
                {
                    args.Cancel = true;
                    status.Text = LanguageManager.Text("Unesite naslov i poruku.");
                    return;
                }
                // The email is optional: an empty trimmed value passes, and any other value must
                // parse as a MailAddress.
                if (trimmedEmail.Length > 0 && !MailAddress.TryCreate(trimmedEmail, out _))
                {
                    args.Cancel = true;
                    status.Text = LanguageManager.Text("Unesite ispravnu email adresu ili ostavite polje prazno.");
                    return;
                }
                // Disabled while the request is in flight to block repeat submissions; finally
                // re-enables it on every path.
                sender.IsPrimaryButtonEnabled = false;
                status.Text = LanguageManager.Text("Slanje zahtjeva…");
                var selected = category.SelectedItem as ComboBoxItem;
                var supportCategory = selected?.Tag?.ToString() ?? "general";
                // Diagnostics are attached only when the box is ticked and a crash report exists.
                var diagnostics = includeDiagnostics.IsChecked == true && pendingCrash is not null
                    ? new SupportDiagnostics(
                        pendingCrash.OccurredAt, pendingCrash.Source, pendingCrash.ExceptionType,
                        pendingCrash.HResult, pendingCrash.StackTrace)
                    : null;
                // The "N" format gives 32 hex digits without hyphens, and an empty email is sent
                // as null. Only SupportApiException is caught below.
                receipt = await AppServices.Current.SupportApiClient.SubmitAsync(new SupportRequestSubmission(
                    Guid.NewGuid().ToString("N"), "support", supportCategory,
                    trimmedEmail.Length == 0 ? null : trimmedEmail,
                    subject.Text.Trim(), message.Text.Trim(), SupportEnvironment.AppVersion,
                    "windows", SupportEnvironment.OsVersion, SupportEnvironment.Architecture,
                    DateTimeOffset.UtcNow, diagnostics));
            }
            catch (SupportApiException error)
            {
                // Cancelling keeps the form and its input open so the user can retry, and the
                // error is logged.
                args.Cancel = true;
                status.Text = LanguageManager.Text("Zahtjev nije poslan. Provjerite internet vezu i pokušajte ponovo.");
                App.WriteStartupDiagnostic("SupportDialog.Submit", error);
            }
            finally
            {
                sender.IsPrimaryButtonEnabled = true;
                deferral.Complete();
            }
        };

        await dialog.ShowLocalizedAsync();
        if (receipt is not null)
        {
            await new ContentDialog
            {
                XamlRoot = xamlRoot,
                Title = LanguageManager.Text("Zahtjev je poslan"),
                Content = new TextBlock { Text = LanguageManager.Format("Sačuvajte referencu {0} za daljnju komunikaciju.", receipt.Reference), TextWrapping = TextWrapping.Wrap },
                CloseButtonText = LanguageManager.Text("Zatvori")
            }.ShowLocalizedAsync();
        }
    }
}
internal static class SupportEnvironment
{
    /// <summary>
    /// Cuts the informational version at the first '+', so "2.3.1+abc" becomes "2.3.1"; otherwise
    /// it uses the first three parts of the assembly version, then "1.0.0".
    /// </summary>
    public static string AppVersion => typeof(SupportEnvironment).Assembly
        .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
        ?.InformationalVersion?.Split('+', 2)[0]
        ?? typeof(SupportEnvironment).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";
    public static string OsVersion => Environment.OSVersion.VersionString;
    /// <summary>
    /// Lower-cased enum name, for example X64 becomes "x64".
    /// </summary>
    public static string Architecture => System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant();
}
