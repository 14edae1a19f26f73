/*
 * Runs the vault page's commands: creating, editing and deleting items, buckets and categories
 * through dialogs, importing WinSCP sessions, handling keyboard shortcuts, loading site icons in
 * the background, checking compromised passwords again, and building the first-run checklist rows.
 * Most actions start by requiring a session from AppServices.Current that is not disposed, then
 * call a service and reload the vault or categories. Their outcome goes to the status banner in
 * localized text. ViewModel.IsBusy is set around saves and imports, and a cancellation source per
 * background job lets a newer icon load replace an older one.
 */
using Pritabex.App.Localization;
using Pritabex.App.Services;
using Pritabex.App.Controls;
using Pritabex.Security;
using Pritabex.Application.Accounts;
using Pritabex.Application.Onboarding;
using Pritabex.App.ViewModels;
using Pritabex.Domain;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;

namespace Pritabex.App;

public sealed partial class MainPage
{
    /// <summary>
    /// When true, OfferFirstRunChecklistAsync returns at once without loading or showing the
    /// checklist.
    /// </summary>
    private bool _firstRunChecklistIsOpen;

    /// <summary>
    /// The constructor stores this in GooglePlayDownloadButton.Tag for DownloadLinkButton_Click to
    /// read.
    /// </summary>
    private const string GooglePlayDownloadUrl =
        "https://play.google.com/store/apps/details?id=com.example.passwordvault";

    /// <summary>
    /// The constructor stores this in AppHubDownloadButton.Tag, so both store buttons share one
    /// click handler and differ only by Tag.
    /// </summary>
    private const string AppHubDownloadUrl =
        "https://downloads.example/android/universal";

    private bool _isSynchronizingGeneratorLength;
    private bool _isUpdatingGeneratorCounts;
    private PasswordCharacterCountMode _generatorCharacterCountMode = PasswordCharacterCountMode.Minimum;

    private CancellationTokenSource? _securityScanCancellation;
    /// <summary>
    /// Owned by StartSiteIconLoading: each call cancels and disposes the previous source before
    /// making a new one, so only the latest load's token is still live.
    /// </summary>
    private CancellationTokenSource? _siteIconCancellation;

    private const int OemCommaVirtualKeyCode = 188;
    /// <summary>
    /// Created in the constructor so it exists before the layout and bindings are set up.
    /// </summary>
    private readonly DispatcherTimer _browserVaultRefreshTimer;
    private bool _browserVaultRefreshInProgress;
    private bool _browserVaultRefreshRequested;
    private CancellationTokenSource? _updateCheckCancellation;
    private string? _requestedSection;
    private int _responsiveColumnCount;
    // Findings whose rotation was started but not re-checked yet: their dialog offers a new check.
    private readonly HashSet<string> _rotatedCompromisedPasswordKeys = [];

    public MainPage()
    {
        // Once started, the timer raises a tick every 500 ms, and each tick runs
        // BrowserVaultRefreshTimer_OnTick.
        _browserVaultRefreshTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        _browserVaultRefreshTimer.Tick += BrowserVaultRefreshTimer_OnTick;
        InitializeLayout();
        InitializeBindings();
        // The fuller variants of two jobs: the breach scan with its consent dialog, and the store
        // buttons that launch the URL in their Tag.
        CompromisedPasswordScanButton.Click -= CompromisedPasswordScanButton_OnClick;
        CompromisedPasswordScanButton.Click += CompromisedPasswordScanButton_Click;
        GooglePlayDownloadButton.Click -= AndroidDownloadButton_OnClick;
        GooglePlayDownloadButton.Click += DownloadLinkButton_Click;
        GooglePlayDownloadButton.Tag = GooglePlayDownloadUrl;
        AppHubDownloadButton.Click -= AndroidDownloadButton_OnClick;
        AppHubDownloadButton.Click += DownloadLinkButton_Click;
        AppHubDownloadButton.Tag = AppHubDownloadUrl;
        // Messages from the view model carry no title, so the banner gets an empty one and only
        // the message is passed through LanguageManager.Text.
        ViewModel.StatusReported += (message, severity) =>
            StatusBanner.Show(string.Empty, LanguageManager.Text(message), severity);
        ViewModel.StatusCleared += StatusBanner.Hide;
        // Loaded and Unloaded are attached last, after the timer, the button handlers and the
        // banner wiring they may depend on.
        Loaded += MainPage_OnLoaded;
        Unloaded += MainPage_OnUnloaded;
    }

    public MainPageViewModel ViewModel { get; } = new();

    /// <summary>
    /// Both the title and the message are translated before the banner shows them, so callers never
    /// localize on their own.
    /// </summary>
    private void ShowStatus(string title, string message, InfoBarSeverity severity)
    {
        // Callers pass source-language text, exception messages included.
        StatusBanner.Show(LanguageManager.Text(title), LanguageManager.Text(message), severity);
    }

    /// <summary>
    /// An async void event handler that only awaits the shared create path, which the New-item
    /// shortcut also uses.
    /// </summary>
    private async void NewItemButton_OnClick(object sender, RoutedEventArgs e) => await CreateInSelectedSectionAsync();

    /// <summary>
    /// The button's label follows the section (MainPageViewModel.UpdateSectionActions), and so does its
    /// action: empty the trash, a new bucket, a new category, or a new item from a template.
    /// </summary>
    private async Task CreateInSelectedSectionAsync()
    {
        // The three special sections return after their own action; any other section value falls
        // through to the template picker below.
        switch (ViewModel.SelectedSection)
        {
            case "trash":
                await EmptyDeletedItemsAsync();
                return;
            case "buckets":
                await ShowBucketEditorAsync(null);
                return;
            case "categories":
                await ShowCategoryEditorAsync(null);
                return;
        }

        // The picker starts from the view model's default item type and preselects the selected
        // bucket, or none when SelectedBucket is null.
        var picker = new VaultItemTemplatePickerDialog(
            ViewModel.DefaultNewItemType,
            ViewModel.Buckets,
            ViewModel.SelectedBucket?.Id)
        {
            XamlRoot = XamlRoot
        };
        await picker.ShowLocalizedAsync();
        // The picker closes itself with a template chosen; Cancel leaves SelectedTemplate null.
        if (picker.SelectedTemplate is { } template)
        {
            // A null item tells OpenEditorAsync this is a new item, so the editor is seeded from
            // the template and the picked bucket.
            await OpenEditorAsync(template.ItemType, null, template, picker.SelectedBucketId);
        }
    }

    private async void VaultGrid_OnItemClick(object sender, ItemClickEventArgs e)
    {
        // Only VaultPreviewItem clicks are handled; any other clicked object is ignored.
        if (e.ClickedItem is VaultPreviewItem preview)
        {
            await OpenVaultPreviewAsync(preview, sender, e);
        }
    }

    private async void FrequentLoginButton_OnClick(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: FrequentLoginPreview frequent })
        {
            await OpenVaultPreviewAsync(frequent.Preview, sender, e);
        }
    }

    /// <summary>
    /// The checks run in this order: a deleted item goes to the restore-or-delete prompt even when
    /// it is also locked, and only an item that is neither deleted nor locked opens its details.
    /// </summary>
    private async Task OpenVaultPreviewAsync(VaultPreviewItem preview, object sender, RoutedEventArgs e)
    {
        if (preview.Item.IsDeleted)
        {
            await RestoreOrDeleteItemAsync(preview.Item);
        }
        else if (preview.IsLocked)
        {
            // A locked item is past the free edition's limit: the license page says how to unlock it.
            LicenseButton_OnClick(sender, e);
        }
        else
        {
            await ShowItemDetailsAsync(preview.Item);
        }
    }

    /// <summary>
    /// Renewing goes straight to the license portal handler with the same sender and arguments.
    /// </summary>
    private void RenewLicenseButton_OnClick(object sender, RoutedEventArgs e) => OpenLicensePortal_Click(sender, e);

    // The row buttons of the bucket, category and item templates carry their record in Tag.
    private async void BucketEditButton_OnClick(object sender, RoutedEventArgs e)
    {
        // The pattern match skips senders that are not elements or whose Tag is not a
        // VaultCategory, so a row without a record does nothing.
        if (sender is FrameworkElement { Tag: VaultCategory bucket })
        {
            await ShowBucketEditorAsync(bucket);
        }
    }

    private async void CategoryEditButton_OnClick(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { Tag: VaultCategory category })
        {
            await ShowCategoryEditorAsync(category);
        }
    }

    private async void EditItemButton_OnClick(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { Tag: VaultItem item })
        {
            await OpenEditorAsync(item.Type, item);
        }
    }

    /// <summary>
    /// Saves whether the bucket shows in the sidebar; the sidebar is rebuilt from the reload.
    /// </summary>
    private async void BucketSidebarToggle_OnToggled(object sender, RoutedEventArgs e)
    {
        // The switch also toggles when its row is first shown; only a change the user made is saved.
        if (sender is not ToggleSwitch { Tag: VaultCategory bucket } toggle ||
            bucket.IsVisibleInSidebar == toggle.IsOn ||
            AppServices.Current.Session is not { IsDisposed: false } session)
        {
            return;
        }

        try
        {
            // The with-expression saves a copy carrying the new flag. The bucket held in the row
            // keeps its old value until LoadCategoriesAsync replaces the list.
            await AppServices.Current.VaultCategoryService.SaveAsync(session, bucket with { IsVisibleInSidebar = toggle.IsOn });
            await LoadCategoriesAsync(session);
        }
        catch (Exception exception)
        {
            // A failed save or reload leaves the switch showing the new position while the stored
            // bucket keeps the old one.
            ShowStatus("Buket nije moguće spremiti", exception.Message, InfoBarSeverity.Error);
        }
    }

    private async void ImportWinScpButton_OnClick(object sender, RoutedEventArgs e)
    {
        // Returns with no message when another operation has set IsBusy, or when there is no
        // session or it is disposed.
        if (ViewModel.IsBusy || AppServices.Current.Session is not { IsDisposed: false } session)
        {
            return;
        }

        try
        {
            // A null path ends the import with nothing read or changed.
            var path = await WinScpImportUiService.PickIniAsync();
            if (path is null)
            {
                return;
            }

            // The file is read into a preview first, and nothing is written unless the user
            // confirms that preview.
            var preview = await AppServices.Current.WinScpImportService.PreviewAsync(path, session);
            if (!await WinScpImportUiService.ConfirmImportAsync(XamlRoot, preview))
            {
                return;
            }

            Pritabex.Application.Imports.WinScpImportResult result;
            // IsBusy covers only the import and the reload; the finally clears it even when either
            // throws, and the exception then reaches the outer catch.
            ViewModel.IsBusy = true;
            try
            {
                result = await AppServices.Current.WinScpImportService.ImportAsync(preview, session);
                await LoadVaultAsync(false);
            }
            finally
            {
                ViewModel.IsBusy = false;
            }

            // The completion dialog opens only after IsBusy is cleared, so the page is usable
            // again behind it.
            await WinScpImportUiService.ShowCompletedAsync(XamlRoot, result);
        }
        catch (Exception exception)
        {
            ShowStatus("WinSCP uvoz nije uspio", exception.Message, InfoBarSeverity.Error);
        }
    }

    private void SearchKeyboardAccelerator_OnInvoked(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args)
    {
        // Marking the shortcut handled keeps the key press from reaching other handlers or the
        // focused control.
        args.Handled = true;
        VaultSearchBox.Focus(FocusState.Keyboard);
    }

    private async void NewItemKeyboardAccelerator_OnInvoked(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args)
    {
        args.Handled = true;
        // The shortcut does what the New button does, and only where that button can be pressed.
        if (ViewModel.NewItemIsEnabled && ViewModel.NewItemVisibility == Visibility.Visible)
        {
            await CreateInSelectedSectionAsync();
        }
    }

    private void LockKeyboardAccelerator_OnInvoked(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args)
    {
        args.Handled = true;
        // Reuses the lock button's handler, passing a fresh RoutedEventArgs because the
        // accelerator has none of its own.
        LockButton_OnClick(sender, new RoutedEventArgs());
    }

    /// <summary>
    /// A new item comes with its template and the bucket it was picked under. The editor closes
    /// with SaveRequested or DeleteRequested; a delete goes through the trash confirmation.
    /// </summary>
    private async Task OpenEditorAsync(
        VaultItemType type,
        VaultItem? item,
        Models.VaultItemTemplateDefinition? template = null,
        Guid? bucketId = null)
    {
        // Without a session that is still open, the editor is never shown.
        if (AppServices.Current.Session is not { IsDisposed: false } session)
        {
            return;
        }

        var dialog = new VaultItemEditorDialog(type, ViewModel.Buckets, ViewModel.Categories, item, template, bucketId)
        {
            XamlRoot = XamlRoot
        };
        await dialog.ShowLocalizedAsync();
        // A delete request counts only for an existing item; for a new item it falls through to
        // the save check and, with no save, ends there.
        if (dialog.DeleteRequested && item is not null)
        {
            await DeleteItemAsync(item, session);
            return;
        }

        // Cancel, or a dialog that produced no item, leaves the vault as it was.
        if (!dialog.SaveRequested || dialog.ResultItem is null)
        {
            return;
        }

        ViewModel.IsBusy = true;
        try
        {
            // The vault is reloaded only after the save succeeds, so a failed save shows an error
            // and keeps the list as it was.
            await AppServices.Current.VaultItemService.SaveAsync(session, dialog.ResultItem);
            await LoadVaultAsync(false);
            // The title depends on whether an item was passed in: null means a creation, otherwise
            // an edit.
            ShowStatus(
                item is null ? "Stavka je kreirana" : "Stavka je izmijenjena",
                "Sadržaj je spremljen šifrirano.",
                InfoBarSeverity.Success);
        }
        catch (Exception exception)
        {
            ShowStatus("Stavku nije moguće spremiti", exception.Message, InfoBarSeverity.Error);
        }
        finally
        {
            ViewModel.IsBusy = false;
        }
    }

    /// <summary>
    /// Opens the login's first web address. With autofill, the intent is registered first, so the
    /// extension fills that login once the page asks for it.
    /// </summary>
    private async Task OpenLoginWebsiteAsync(LoginItem login, bool autofillPendingAfterNavigation = false)
    {
        // Takes the first absolute http or https address and skips relative ones and other
        // schemes. With an ftp address listed before an https one, the https one opens.
        var website = login.Websites.FirstOrDefault(uri =>
            uri.IsAbsoluteUri && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp));
        if (website is null)
        {
            ShowStatus("Web lokacija nije dostupna", "Stavka nema valjanu web adresu.", InfoBarSeverity.Warning);
            return;
        }

        if (autofillPendingAfterNavigation)
        {
            // The intent is registered before the browser launches, so it already exists when the
            // page loads.
            AppServices.Current.BrowserLaunchIntentService.Register(login, website, false);
        }

        if (!await Windows.System.Launcher.LaunchUriAsync(website))
        {
            // If the launch fails the intent is cleared, so no registration stays behind for a
            // page that never opened.
            AppServices.Current.BrowserLaunchIntentService.Clear();
            ShowStatus("Poveznica nije otvorena", "Web lokaciju nije moguće otvoriti.", InfoBarSeverity.Error);
        }
    }

    /// <summary>
    /// Loads the site icons of the logins in the background; a newer load cancels an older one.
    /// Logins on the same host and port share one icon.
    /// </summary>
    private void StartSiteIconLoading(LocalAccountSession session)
    {
        // Cancelling before disposing lets the older load stop on either
        // OperationCanceledException or ObjectDisposedException, both of which it treats as not
        // wanted.
        _siteIconCancellation?.Cancel();
        _siteIconCancellation?.Dispose();
        _siteIconCancellation = new CancellationTokenSource();
        // Logins are grouped by lowercased IDN host plus port. Two https logins on the same host,
        // one written in capitals, both get port 443 and share one key; an http login on that host
        // gets port 80 and a separate icon.
        var targets = ViewModel.ActiveItems
            .OfType<LoginItem>()
            .Select(login => (login.Id, Website: login.Websites.FirstOrDefault(uri =>
                uri.IsAbsoluteUri && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp))))
            .Where(entry => entry.Website is not null)
            .GroupBy(entry => $"{entry.Website!.IdnHost.ToLowerInvariant()}:{entry.Website.Port}")
            .Select(group => new SiteIconTarget(group.First().Website!, group.Select(entry => entry.Id).ToList()))
            .ToList();
        // The task is not awaited; its results reach the page only through ViewModel.SetSiteIcons.
        _ = LoadSiteIconsAsync(session, targets, _siteIconCancellation.Token);
    }

    private async Task LoadSiteIconsAsync(
        LocalAccountSession session,
        IReadOnlyList<SiteIconTarget> targets,
        CancellationToken cancellationToken)
    {
        // Icons are fetched in order, one target at a time, into this list; bitmaps are made only
        // after fetching stops.
        var results = new List<SiteIconLoadResult>();
        try
        {
            foreach (var target in targets)
            {
                // A target whose icon comes back null is skipped and its logins keep no icon.
                if (await AppServices.Current.SiteIconService.GetIconAsync(session, target.Website, cancellationToken) is { } image)
                {
                    results.Add(new SiteIconLoadResult(target, image));
                }
            }
        }
        catch (Exception exception) when (exception is OperationCanceledException or ObjectDisposedException)
        {
            // Unload, lock or a newer load: this one's icons are not wanted any more.
            return;
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException
            or System.Security.Cryptography.CryptographicException)
        {
            // Icons are decoration: the ones loaded so far are still shown.
        }

        // Keyed by item id, so every login in a shared host group points at the same bitmap.
        var icons = new Dictionary<Guid, ImageSource>();
        foreach (var result in results)
        {
            BitmapImage bitmap;
            try
            {
                // An image that cannot be decoded skips only its own target; the other icons are
                // still set.
                bitmap = await CreateIconImageAsync(result.Image.Bytes);
            }
            catch (Exception exception) when (exception is ArgumentException
                or System.Runtime.InteropServices.COMException)
            {
                continue;
            }

            foreach (var id in result.Target.ItemIds)
            {
                icons[id] = bitmap;
            }
        }

        // Cancellation is checked again here because a newer load may have started while the
        // bitmaps were being created.
        if (!cancellationToken.IsCancellationRequested)
        {
            ViewModel.SetSiteIcons(icons);
        }
    }

    /// <summary>
    /// Adds auto-height rows until the index exists: on an empty grid, row 2 adds three rows. The
    /// label stays in column 0 and the selectable, wrapping value goes in column 1.
    /// </summary>
    private static void AddLocationRow(Grid grid, int row, string label, string value)
    {
        while (grid.RowDefinitions.Count <= row)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        }

        var labelText = new TextBlock
        {
            Text = label,
            Foreground = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["TextFillColorSecondaryBrush"]
        };
        var valueText = new TextBlock { Text = value, IsTextSelectionEnabled = true, TextWrapping = TextWrapping.Wrap };
        Grid.SetRow(labelText, row);
        Grid.SetRow(valueText, row);
        Grid.SetColumn(valueText, 1);
        grid.Children.Add(labelText);
        grid.Children.Add(valueText);
    }

    /// <summary>
    /// Checks the one item again. A finished check ends the retry offer; a still-found password
    /// keeps the finding, and a cleared one is marked resolved for this session.
    /// </summary>
    private async Task RetryCompromisedPasswordCheckAsync(CompromisedPasswordPreview finding, VaultItem item)
    {
        try
        {
            // Scans only this item, not the whole vault.
            var result = await AppServices.Current.CompromisedPasswordService.ScanAsync([item]);
            // The retry offer ends as soon as the scan returns, whether the password is still
            // found or not; a scan that throws keeps the offer.
            _rotatedCompromisedPasswordKeys.Remove(finding.CredentialKey);
            // A finding matches when its localized field label equals the label shown in the
            // finding being retried.
            if (result.Findings.Any(found =>
                    SecurityFindingLocalization.FieldLabel(found.FieldLabel) == finding.FieldLabel))
            {
                ShowStatus("Lozinka je i dalje kompromitovana", "Promijenite je u uređivaču stavke.", InfoBarSeverity.Warning);
                return;
            }

            // Resolved is set only when no finding for that field comes back.
            await ViewModel.SetCompromisedPasswordLifecycleAsync(finding, SecurityFindingLifecycle.Resolved, item.Id);
            ShowStatus("Provjera je završena", "Lozinka više nije pronađena u kompromitovanim podacima.", InfoBarSeverity.Success);
        }
        catch (Exception exception)
        {
            ShowStatus("Provjera nije uspjela", exception.Message, InfoBarSeverity.Error);
        }
    }

    /// <summary>
    /// Rotation happens in the editor; until the credential is checked again, its dialog offers
    /// that check.
    /// </summary>
    private async Task RotateSelectedCompromisedPasswordAsync(VaultItem item)
    {
        // Every finding for this item is marked before the editor opens, and the marks stay even
        // if the editor is cancelled.
        foreach (var finding in ViewModel.CompromisedPasswordFindings.Where(finding => finding.ItemId == item.Id))
        {
            _rotatedCompromisedPasswordKeys.Add(finding.CredentialKey);
        }

        await OpenEditorAsync(item.Type, item);
    }

    private async Task OfferFirstRunChecklistAsync(LocalAccountSession session)
    {
        if (_firstRunChecklistIsOpen)
        {
            return;
        }

        // Stored progress is merged with what can be detected now, and the checklist opens only if
        // it was never shown.
        var state = await LoadDetectedFirstRunStateAsync(session);
        if (!state.HasBeenShown)
        {
            await ShowFirstRunChecklistAsync(session, state);
        }
    }

    private async Task<FirstRunChecklistState> LoadDetectedFirstRunStateAsync(
        LocalAccountSession session)
    {
        // The default token means this load cannot be cancelled.
        var state = await AppServices.Current.FirstRunChecklistStore.LoadAsync(session.AccountId, default);
        try
        {
            // Detection only raises a step to Completed and never lowers it. Failures of the
            // listed kinds are ignored and keep the stored status, while other exceptions reach
            // the caller.
            var windowsHello = await AppServices.Current.AccountService.GetWindowsHelloStatusAsync(default);
            if (windowsHello.IsEnabled)
            {
                state = state with { WindowsHello = FirstRunChecklistStepStatus.Completed };
            }
        }
        catch (Exception exception) when (
            exception is IOException or InvalidDataException or System.Security.Cryptography.CryptographicException)
        {
        }

        // Any paired device counts as completing the pairing step.
        if (ViewModel.PairedDeviceCount > 0)
        {
            state = state with { AndroidPairing = FirstRunChecklistStepStatus.Completed };
        }

        return state;
    }

    private static CheckBox CreateChecklistCheckBox(
        string label,
        FirstRunChecklistStepStatus status)
    {
        // The localized label is kept only as the automation name, and CreateChecklistRow reads it
        // back as the visible heading, so the box has no text of its own.
        var localizedLabel = LanguageManager.Text(label);
        var checkBox = new CheckBox
        {
            IsChecked = status == FirstRunChecklistStepStatus.Completed,
            VerticalAlignment = VerticalAlignment.Top
        };
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(checkBox, localizedLabel);
        return checkBox;
    }

    private static Border CreateChecklistRow(
        CheckBox checkBox,
        string description,
        string actionLabel,
        Action action)
    {
        // This only works for a box made by CreateChecklistCheckBox, whose automation name holds
        // the localized label.
        var label = Microsoft.UI.Xaml.Automation.AutomationProperties.GetName(checkBox);
        var actionButton = new Button
        {
            Content = LanguageManager.Text(actionLabel),
            MinWidth = 154,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Bottom
        };
        // The action runs synchronously in the click; an async action has to start its own task.
        actionButton.Click += (_, _) => action();
        var text = new StackPanel { Spacing = 3 };
        text.Children.Add(new TextBlock
        {
            Text = label,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            TextWrapping = TextWrapping.WrapWholeWords
        });
        text.Children.Add(new TextBlock
        {
            Text = LanguageManager.Text(description),
            Foreground = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["TextFillColorSecondaryBrush"],
            TextWrapping = TextWrapping.WrapWholeWords
        });

        // Two columns and two rows: the check box sits in column 0 and the texts in column 1 on
        // row 0, and the button sits under the texts in column 1, row 1.
        var layout = new Grid { ColumnSpacing = 12, RowSpacing = 10 };
        layout.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        layout.ColumnDefinitions.Add(new ColumnDefinition { Width = Star });
        layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Grid.SetColumn(checkBox, 0);
        Grid.SetColumn(text, 1);
        Grid.SetColumn(actionButton, 1);
        Grid.SetRow(actionButton, 1);
        layout.Children.Add(checkBox);
        layout.Children.Add(text);
        layout.Children.Add(actionButton);
        return new Border
        {
            Padding = new Thickness(14),
            CornerRadius = new CornerRadius(10),
            BorderThickness = new Thickness(1),
            BorderBrush = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["CardStrokeColorDefaultBrush"],
            Background = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["CardBackgroundFillColorDefaultBrush"],
            Child = layout
        };
    }

    private static FirstRunChecklistStepStatus StatusFrom(
        CheckBox checkBox,
        FirstRunChecklistStepStatus currentStatus)
    {
        // An unticked box never downgrades a step: Pending becomes Deferred, and any other stored
        // status (Deferred or Completed) is returned unchanged. A ticked box always yields
        // Completed.
        if (checkBox.IsChecked != true)
        {
            return currentStatus != FirstRunChecklistStepStatus.Pending
                ? currentStatus
                : FirstRunChecklistStepStatus.Deferred;
        }

        return FirstRunChecklistStepStatus.Completed;
    }

    private async Task OpenFirstRunChecklistActionAsync(FirstRunChecklistAction action)
    {
        // There is no default case, so an action value not listed here does nothing.
        switch (action)
        {
            case FirstRunChecklistAction.Backup:
                ((MainWindow)App.Window).NavigateToSettings("backup");
                break;
            case FirstRunChecklistAction.WindowsHello:
                ((MainWindow)App.Window).NavigateToSettings("security");
                break;
            case FirstRunChecklistAction.BrowserExtension:
                // A warning appears when no supported browser is installed, or when the setup
                // dialog returns false.
                var preferredBrowser = BrowserIntegrationService.GetPreferredInstalledBrowser();
                if (preferredBrowser is null ||
                    !await BrowserExtensionSetupDialog.ShowAsync(XamlRoot, preferredBrowser.Value))
                {
                    ShowStatus(
                        "Proširenje nije moguće otvoriti",
                        "Instalirajte podržani preglednik ili ponovo pokrenite najnoviji PRITABEX installer.",
                        InfoBarSeverity.Warning);
                }

                break;
            case FirstRunChecklistAction.AndroidPairing:
                // The devices entry is found by its Tag with an ordinal comparison; if no menu
                // item has that tag, nothing happens.
                var devicesItem = ShellNavigation.MenuItems
                    .OfType<NavigationViewItem>()
                    .FirstOrDefault(static item => string.Equals(item.Tag?.ToString(), "devices", StringComparison.Ordinal));
                if (devicesItem is not null)
                {
                    ShellNavigation.SelectedItem = devicesItem;
                }

                break;
        }
    }
}
