namespace Pritabex.Application.Onboarding;

/// <summary>
/// Per-account progress for the single post-onboarding checklist.
/// </summary>
public sealed record FirstRunChecklistState
{
    /// <summary>
    /// Current persisted onboarding-checklist format. Any value other than
    /// this one is treated as reset rather than partially migrated.
    /// </summary>
    public const int CurrentFormatVersion = 1;

    /// <summary>
    /// Version of the state payload. The default is the current
    /// format so a newly-created first-run state does not need repeated
    /// initialization at every call site.
    /// </summary>
    public int FormatVersion { get; init; } = CurrentFormatVersion;

    /// <summary>
    /// True after the one-time checklist has been offered for this account.
    /// </summary>
    public bool HasBeenShown { get; init; }

    /// <summary>
    /// Recovery-code confirmation/acknowledgement progress.
    /// </summary>
    public FirstRunChecklistStepStatus RecoveryCode { get; init; }

    /// <summary>
    /// Encrypted-backup step progress.
    /// </summary>
    public FirstRunChecklistStepStatus EncryptedBackup { get; init; }

    /// <summary>
    /// Windows Hello configuration progress.
    /// </summary>
    public FirstRunChecklistStepStatus WindowsHello { get; init; }

    /// <summary>
    /// Browser-extension pairing progress.
    /// </summary>
    public FirstRunChecklistStepStatus BrowserExtension { get; init; }

    /// <summary>
    /// Android-pairing progress.
    /// </summary>
    public FirstRunChecklistStepStatus AndroidPairing { get; init; }

    /// <summary>
    /// Every one of the five steps must be Completed. Deferred does not count, and HasBeenShown
    /// plays no part.
    /// </summary>
    public bool IsComplete =>
        RecoveryCode == FirstRunChecklistStepStatus.Completed &&
        EncryptedBackup == FirstRunChecklistStepStatus.Completed &&
        WindowsHello == FirstRunChecklistStepStatus.Completed &&
        BrowserExtension == FirstRunChecklistStepStatus.Completed &&
        AndroidPairing == FirstRunChecklistStepStatus.Completed;

    /// <summary>
    /// Marks the first visit and converts every step that has not been started
    /// to Deferred while preserving all other statuses.
    /// </summary>
    public FirstRunChecklistState DeferIncompleteSteps() =>
        this with
        {
            HasBeenShown = true,
            RecoveryCode = Defer(RecoveryCode),
            EncryptedBackup = Defer(EncryptedBackup),
            WindowsHello = Defer(WindowsHello),
            BrowserExtension = Defer(BrowserExtension),
            AndroidPairing = Defer(AndroidPairing),
        };

    /// <summary>
    /// Only Pending becomes Deferred. Completed and Deferred stay as they are, so deferring
    /// twice gives the same state as deferring once.
    /// </summary>
    private static FirstRunChecklistStepStatus Defer(FirstRunChecklistStepStatus status)
        => status is FirstRunChecklistStepStatus.Pending
            ? FirstRunChecklistStepStatus.Deferred
            : status;
}
