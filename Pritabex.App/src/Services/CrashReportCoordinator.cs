/*
 * Offers a crash report saved by a previous run to the user at most once per coordinator instance.
 * It then submits, deletes or keeps the report depending on the stored preference or the dialog
 * answer. OfferPendingAsync loads the report from CrashReportStore, and TrySubmitAsync sends it
 * through SupportApiClient as built by CreateSubmission, deleting it only after a successful send.
 * The _offered flag, checked again under a one-slot semaphore, lets only the first caller act;
 * later and concurrent calls return without doing anything.
 */
using Pritabex.App.Localization;
using Pritabex.Application.Accounts;
using Pritabex.Application.Diagnostics;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Pritabex.App.Services;

public sealed class CrashReportCoordinator
{
    private readonly CrashReportStore _store;
    private readonly SupportApiClient _client;
    /// <summary>
    /// Admits one caller at a time into the offer sequence.
    /// </summary>
    private readonly SemaphoreSlim _gate;
    /// <summary>
    /// Set before the report is loaded, so the offer runs once per instance even when nothing is
    /// stored, the user picks the Close button, or sending fails.
    /// </summary>
    private bool _offered;

    public CrashReportCoordinator(CrashReportStore store, SupportApiClient client)
    {
        _store = store;
        _client = client;
        _gate = new SemaphoreSlim(1, 1);
    }

    public async Task OfferPendingAsync(
        XamlRoot xamlRoot,
        CrashReportPreference preference,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(xamlRoot);
        // Unsynchronised fast path. The flag is read again under the gate, because two callers can
        // both pass this check before either one sets it.
        if (_offered)
        {
            return;
        }

        await _gate.WaitAsync(cancellationToken);
        try
        {
            if (_offered)
            {
                return;
            }

            _offered = true;
            var report = _store.Load();
            if (report is null)
            {
                return;
            }

            // With NeverSend, the report is discarded without asking.
            if (preference == CrashReportPreference.NeverSend)
            {
                _store.Delete(report.Id);
                return;
            }

            // Sends without any dialog. If the send fails, the report stays in the store.
            if (preference == CrashReportPreference.AlwaysSendAnonymous)
            {
                await TrySubmitAsync(report, xamlRoot, showResult: false, cancellationToken);
                return;
            }

            var content = new StackPanel { Spacing = 10 };
            content.Children.Add(new TextBlock
            {
                Text = LanguageManager.Text(
                    "PRITABEX se prethodni put neočekivano zatvorio. Možete poslati anoniman tehnički izvještaj kako biste nam pomogli pronaći uzrok."),
                TextWrapping = TextWrapping.Wrap,
            });
            content.Children.Add(new TextBlock
            {
                Text = LanguageManager.Text(
                    "Izvještaj sadrži verziju aplikacije i Windowsa, vrstu greške i očišćeni stack trace. Ne sadrži master lozinku, stavke trezora, URL-ove ni sadržaj clipboarda."),
                TextWrapping = TextWrapping.Wrap,
                Opacity = 0.72,
            });

            var dialog = new ContentDialog
            {
                XamlRoot = xamlRoot,
                Title = LanguageManager.Text("Pošaljite izvještaj o grešci?"),
                Content = content,
                PrimaryButtonText = LanguageManager.Text("Pošalji anonimno"),
                SecondaryButtonText = LanguageManager.Text("Nemoj poslati"),
                CloseButtonText = LanguageManager.Text("Podsjeti kasnije"),
                DefaultButton = ContentDialogButton.Primary,
            };
            // Primary sends the report and shows the outcome, and Secondary deletes it. Close or
            // any other result leaves the report in the store.
            var result = await dialog.ShowLocalizedAsync();
            if (result == ContentDialogResult.Primary)
            {
                await TrySubmitAsync(report, xamlRoot, showResult: true, cancellationToken);
            }
            else if (result == ContentDialogResult.Secondary)
            {
                _store.Delete(report.Id);
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task TrySubmitAsync(
        PendingCrashReport report,
        XamlRoot xamlRoot,
        bool showResult,
        CancellationToken cancellationToken)
    {
        try
        {
            // The report is deleted only after SubmitAsync returns, so a SupportApiException
            // leaves it stored. Exceptions of other types are not caught here and reach the caller
            // of OfferPendingAsync.
            var receipt = await _client.SubmitAsync(CreateSubmission(report), cancellationToken);
            _store.Delete(report.Id);
            if (showResult)
            {
                await ShowMessageAsync(
                    xamlRoot,
                    LanguageManager.Text("Izvještaj je poslan"),
                    LanguageManager.Format("Hvala. Referenca izvještaja je {0}.", receipt.Reference));
            }
        }
        catch (SupportApiException exception)
        {
            App.WriteStartupDiagnostic("CrashReportCoordinator.Submit", exception);
            if (showResult)
            {
                await ShowMessageAsync(
                    xamlRoot,
                    LanguageManager.Text("Izvještaj nije poslan"),
                    LanguageManager.Text("Provjerite internet vezu i pokušajte ponovo kasnije. Izvještaj je ostao samo na ovom uređaju."));
            }
        }
    }

    /// <summary>
    /// Combines the stored crash fields with the current app version, OS version, architecture and
    /// a UTC timestamp. The report Id is reused as the submission's first argument.
    /// </summary>
    private static SupportRequestSubmission CreateSubmission(PendingCrashReport report)
    {
        return new SupportRequestSubmission(
            report.Id,
            "crash",
            "crash",
            null,
            "PRITABEX crash report",
            null,
            SupportEnvironment.AppVersion,
            "windows",
            SupportEnvironment.OsVersion,
            SupportEnvironment.Architecture,
            DateTimeOffset.UtcNow,
            new SupportDiagnostics(
                report.OccurredAt,
                report.Source,
                report.ExceptionType,
                report.HResult,
                report.StackTrace),
            null);
    }

    private static async Task ShowMessageAsync(XamlRoot xamlRoot, string title, string message)
    {
        var dialog = new ContentDialog
        {
            XamlRoot = xamlRoot,
            Title = title,
            Content = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap },
            CloseButtonText = LanguageManager.Text("Zatvori"),
        };
        await dialog.ShowLocalizedAsync();
    }
}
