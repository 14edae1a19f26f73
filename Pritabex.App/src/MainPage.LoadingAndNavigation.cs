/*
 * Drives the main workspace page once a vault session exists. It adapts the layout to the page
 * width, loads the vault and license data, and routes section choices to the view model. On load
 * it checks the session and subscribes to the browser autofill server's events. It then loads the
 * vault, opens any section passed during navigation, and runs the follow-up prompts. Vault-change
 * events are debounced through `_browserVaultRefreshTimer` and two flags, so bursts of changes
 * cause one quiet reload. Sections are chosen either through a navigation menu item whose Tag
 * matches, or directly through `ViewModel.SelectSection`, with the quick toggle buttons kept in
 * step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Pritabex.App.Localization;
using Pritabex.App.Services;
using Pritabex.App.ViewModels;
using Pritabex.Application.Licensing;
using Pritabex.Domain;
using Pritabex.Security;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using QRCoder;

namespace Pritabex.App;

public sealed partial class MainPage
{
    /// <summary>
    /// Width breakpoints are compact below 700, tablet below 1050, toolbar labels hidden below 900,
    /// and the new-item label hidden below 560. For example, at width 800 the layout is tablet but
    /// not compact, so padding is 20,18,20,24, the import and generator labels collapse, and the
    /// cards use 2 columns.
    /// </summary>
    private void WorkspaceGrid_OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        var width = e.NewSize.Width;
        var compact = width < 700;
        var tablet = width < 1050;
        WorkspaceGrid.Padding = compact
            ? new Thickness(12)
            : tablet
                ? new Thickness(20, 18, 20, 24)
                : new Thickness(32, 24, 32, 32);
        ImportWinScpButtonLabel.Visibility = width < 900
            ? Visibility.Collapsed
            : Visibility.Visible;
        PasswordGeneratorButtonLabel.Visibility = width < 900
            ? Visibility.Collapsed
            : Visibility.Visible;
        NewItemButtonLabel.Visibility = width < 560
            ? Visibility.Collapsed
            : Visibility.Visible;
        VaultSearchBox.Margin = compact ? new Thickness(48, 0, 0, 0) : new Thickness(0);
        // In compact mode the actions panel drops to row 1 under the search box, so the quick
        // section selector moves down to row 2.
        Grid.SetColumn(WorkspaceActionsPanel, compact ? 0 : 1);
        Grid.SetRow(WorkspaceActionsPanel, compact ? 1 : 0);
        WorkspaceActionsPanel.HorizontalAlignment = compact
            ? HorizontalAlignment.Left
            : HorizontalAlignment.Right;
        Grid.SetRow(QuickSectionSelector,
            compact ? 2 : 1);
        Grid.SetColumn(
            DashboardSecuritySummary,
            tablet ? 0 : 1);
        Grid.SetRow(DashboardSecuritySummary,
            tablet ? 1 : 0);
        // At tablet width the hero's second column is collapsed to zero, and the security summary
        // is moved under the first column.
        DashboardHeroLayout.ColumnDefinitions[0].Width =
            Star;
        DashboardHeroLayout.ColumnDefinitions[1].Width =
            tablet ? new GridLength(0) : new GridLength(310);
        // The card column thresholds are separate from the compact breakpoint: 1050 and up gives
        // 4, 620 to 1049 gives 2, and below 620 gives 1. At width 650 the layout is compact yet
        // still gets 2 card columns.
        var columnCount = width >= 1050 ? 4 : width >= 620 ? 2 : 1;
        // Cards are re-placed only when the column count changes, so size events within the same
        // band skip rearranging all three grids.
        if (_responsiveColumnCount != columnCount)
        {
            _responsiveColumnCount = columnCount;
            ArrangeCards(
                DashboardMetricsGrid,
                columnCount,
                TotalItemsMetricCard,
                FavoriteItemsMetricCard,
                CategoriesMetricCard,
                PairedDevicesMetricCard);
            ArrangeCards(
                SecurityMetricsGrid,
                columnCount,
                SecurityScoreCard,
                WeakPasswordsCard,
                ReusedPasswordsCard,
                CompromisedPasswordsCard);
            ArrangeCards(
                VaultFilterOptionsGrid,
                columnCount,
                VaultViewModeBox,
                VaultSortBox,
                VaultTypeFilterBox,
                VaultSecurityFilterBox);
        }

        // Below 1050 the dashboard becomes one column, and the shortcuts panel moves under the
        // main column without a width cap. At wider sizes the first column is fixed at 640, and
        // the shortcuts column takes the rest, at least 330 and at most 440.
        DashboardColumnsGrid.ColumnDefinitions[0].Width = tablet
            ? Star
            : new GridLength(640);
        DashboardColumnsGrid.ColumnDefinitions[1].Width = tablet
            ? new GridLength(0)
            : Star;
        DashboardColumnsGrid.ColumnDefinitions[1].MinWidth = tablet ? 0 : 330;
        Grid.SetColumn(DashboardShortcutsPanel,
            tablet ? 0 : 1);
        Grid.SetRow(DashboardShortcutsPanel,
            tablet ? 1 : 0);
        DashboardShortcutsPanel.MaxWidth = tablet
            ? double.PositiveInfinity
            : 440;
    }

    /// <summary>
    /// Columns at or beyond `columnCount` get zero width, and cards are placed row by row. With 4
    /// cards and 2 columns, card 0 goes to (column 0, row 0), card 1 to (1,0), card 2 to (0,1) and
    /// card 3 to (1,1). `columnCount` must not be zero because it is used as a divisor; the only
    /// caller passes 1, 2 or 4.
    /// </summary>
    private static void ArrangeCards(
        Grid grid,
        int columnCount,
        params FrameworkElement[] cards)
    {
        for (var index = 0; index < grid.ColumnDefinitions.Count; index++)
        {
            grid.ColumnDefinitions[index].Width = index < columnCount
                ? Star
                : new GridLength(0);
        }

        for (var index = 0; index < cards.Length; index++)
        {
            Grid.SetColumn(cards[index], index % columnCount);
            Grid.SetRow(cards[index], index / columnCount);
        }
    }

    /// <summary>
    /// Unsubscribing here keeps the autofill server from reaching a page that is off screen.
    /// Stopping the timer and clearing the request flag drops any pending debounced reload. The
    /// site-icon and update-check sources are cancelled, disposed and set to null, so later
    /// null-conditional calls skip them.
    /// </summary>
    private void MainPage_OnUnloaded(object sender, RoutedEventArgs e)
    {
        AppServices.Current.BrowserAutofillServer.LoginUsageRecorded -=
            BrowserAutofillServer_OnLoginUsageRecorded;
        AppServices.Current.BrowserAutofillServer.VaultChanged -=
            BrowserAutofillServer_OnVaultChanged;
        _browserVaultRefreshTimer.Stop();
        _browserVaultRefreshRequested = false;
        _securityScanCancellation?.Cancel();
        _siteIconCancellation?.Cancel();
        _siteIconCancellation?.Dispose();
        _siteIconCancellation = null;
        _updateCheckCancellation?.Cancel();
        _updateCheckCancellation?.Dispose();
        _updateCheckCancellation = null;
    }

    private async void MainPage_OnLoaded(object sender, RoutedEventArgs e)
    {
        var session = AppServices.Current.Session;
        // Without a live session the page goes back to unlock, and none of the loading below runs.
        if (session is null || session.IsDisposed)
        {
            ((MainWindow)App.Window).NavigateToUnlock();
            return;
        }

        ProfileNameText.Text = session.Profile.DisplayName;
        await ApplyProfileAvatarAsync(
            session.Profile.Avatar);
        // Each event is removed before it is added, so a page that raises Loaded more than once
        // still holds a single handler per event.
        AppServices.Current.BrowserAutofillServer.LoginUsageRecorded -=
            BrowserAutofillServer_OnLoginUsageRecorded;
        AppServices.Current.BrowserAutofillServer.LoginUsageRecorded +=
            BrowserAutofillServer_OnLoginUsageRecorded;
        AppServices.Current.BrowserAutofillServer.VaultChanged -=
            BrowserAutofillServer_OnVaultChanged;
        AppServices.Current.BrowserAutofillServer.VaultChanged +=
            BrowserAutofillServer_OnVaultChanged;
        // The requested section is opened only after the vault data and generator controls are
        // set. The first-run checklist, crash report offer and update check follow in that order.
        await LoadVaultAsync();
        await LoadAndroidDownloadQrCodesAsync();
        UpdateGeneratorCountControls();
        UpdateGeneratorStrengthCard(PasswordStrengthEvaluator.Evaluate(GetGeneratorOptions()));
        OpenRequestedSection();
        await OfferFirstRunChecklistAsync(session);
        await AppServices.Current.CrashReportCoordinator.OfferPendingAsync(
            XamlRoot,
            AppServices.Current.Preferences.CrashReports);
        // Any earlier update check is cancelled and disposed before a new source is made. Unloaded
        // cancels this same source.
        _updateCheckCancellation?.Cancel();
        _updateCheckCancellation?.Dispose();
        _updateCheckCancellation = new CancellationTokenSource();
        await AppServices.Current.UpdateCoordinator.CheckAndNotifyAsync(
            XamlRoot,
            false,
            _updateCheckCancellation.Token);
    }

    /// <summary>
    /// The handler queues the refresh onto the page's dispatcher queue. The `TryEnqueue` result is
    /// discarded, so a refresh that cannot be queued is simply skipped.
    /// </summary>
    private void BrowserAutofillServer_OnLoginUsageRecorded(
        object? sender,
        EventArgs e)
    {
        _ = DispatcherQueue.TryEnqueue(async () =>
            await RefreshLoginUsageAsync());
    }

    private void BrowserAutofillServer_OnVaultChanged(
        object? sender,
        EventArgs e)
    {
        // Each change restarts the timer, so a burst of changes leads to one tick. While a reload
        // is running, only the flag is set, and the tick's finally block re-arms the timer.
        _ = DispatcherQueue.TryEnqueue(() =>
        {
            _browserVaultRefreshRequested = true;
            if (_browserVaultRefreshInProgress)
            {
                return;
            }

            _browserVaultRefreshTimer.Stop();
            _browserVaultRefreshTimer.Start();
        });
    }

    private async void BrowserVaultRefreshTimer_OnTick(
        object? sender,
        object e)
    {
        // The timer is stopped first so that it fires once per armed period rather than repeating.
        _browserVaultRefreshTimer.Stop();
        if (_browserVaultRefreshInProgress ||
            !_browserVaultRefreshRequested)
        {
            return;
        }

        // The request flag is cleared before loading, so changes that arrive during the load set
        // it again and lead to exactly one more reload.
        _browserVaultRefreshRequested = false;
        _browserVaultRefreshInProgress = true;
        try
        {
            if (IsLoaded && AppServices.Current.Session is
                { IsDisposed: false })
            {
                await LoadVaultAsync(showBusy: false);
            }
        }
        finally
        {
            _browserVaultRefreshInProgress = false;
            // The timer is re-armed only while the page is loaded, so a request left after
            // unloading does not restart it.
            if (_browserVaultRefreshRequested && IsLoaded)
            {
                _browserVaultRefreshTimer.Start();
            }
        }
    }

    /// <summary>
    /// Only the three listed exception types are swallowed. Any other failure escapes into the
    /// queued lambda that calls this method.
    /// </summary>
    private async Task RefreshLoginUsageAsync()
    {
        var session = AppServices.Current.Session;
        if (session is null || session.IsDisposed)
        {
            return;
        }

        try
        {
            ViewModel.SetLoginUsage(
                await AppServices.Current.LoginUsageService.LoadAsync(session));
        }
        catch (Exception exception) when (
            exception is InvalidDataException or
            System.Security.Cryptography.CryptographicException or
            IOException)
        {
            // Autofill usage updates are opportunistic;
            // manual refresh will retry later.
        }
    }

    private async void RefreshVaultButton_OnClick(
        object sender,
        RoutedEventArgs e)
    {
        // The click is ignored while a busy load is running or when there is no live session.
        // Disabling the button during the quiet reload stops clicks from overlapping reloads.
        if (ViewModel.IsBusy || AppServices.Current.Session is not
            { IsDisposed: false })
        {
            return;
        }

        RefreshVaultButton.IsEnabled = false;
        try
        {
            await LoadVaultAsync(showBusy: false);
        }
        finally
        {
            RefreshVaultButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// The avatar is requested at size 64. If creation fails with one of the listed exceptions,
    /// `bitmap` stays null. The image and the fallback icon are always shown one at a time,
    /// depending on whether a bitmap exists.
    /// </summary>
    private async Task ApplyProfileAvatarAsync(
        byte[]? avatar)
    {
        BitmapImage? bitmap = null;
        try
        {
            bitmap = await ProfileAvatarImageService.CreateBitmapAsync(
                avatar,
                64);
        }
        catch (Exception exception) when (exception is
            ArgumentException or
            InvalidDataException or
            System.Runtime.InteropServices.COMException)
        {
            // Invalid avatar bytes should never block workspace loading.
            // The fallback icon remains visible for unsupported images.
        }

        ProfileAvatarImage.Source = bitmap;
        ProfileAvatarImage.Visibility = bitmap is null
            ? Visibility.Collapsed
            : Visibility.Visible;
        ProfileAvatarFallbackIcon.Visibility = bitmap is null
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    /// <summary>
    /// `IsBusy` is set and cleared only when `showBusy` is true, so the quiet reloads from the
    /// timer and the refresh button leave it alone. If any step other than the login-usage load
    /// throws, the catch clears the view model's items and shows an error status instead.
    /// </summary>
    private async Task LoadVaultAsync(
        bool showBusy = true)
    {
        var session = AppServices.Current.Session;
        if (session is null || session.IsDisposed)
        {
            return;
        }

        if (showBusy)
        {
            ViewModel.IsBusy = true;
        }

        try
        {
            // The five loads are started together and awaited with `WhenAll`. If any of them
            // faults, `WhenAll` throws into the outer catch. The later awaits on these finished
            // tasks just read their results.
            var itemsTask = AppServices.Current.VaultItemService
                .LoadAsync(session);
            var deletedItemsTask = AppServices.Current.VaultItemService
                .LoadDeletedAsync(session);
            var categoriesTask = AppServices.Current.VaultCategoryService
                .LoadAsync(session);
            var devicesTask = AppServices.Current.DeviceSyncService
                .GetDevicesAsync(session);
            var licenseTask = AppServices.Current.LicenseManager
                .GetStatusAsync(session);
            await Task.WhenAll(
                itemsTask,
                deletedItemsTask,
                categoriesTask,
                devicesTask,
                licenseTask);

            var items = await itemsTask;
            var licenseStatus = await licenseTask;
            // The edition and the expiry notice are applied before the dependent calls below.
            // Those calls need the loaded items and run one after another.
            ApplyProductEdition(licenseStatus);
            ApplyLicenseExpirationNotice(licenseStatus);
            var accessibleIds = await AppServices.Current.VaultItemService
                .GetAccessibleItemIdsAsync(session, items);
            var categories = await AppServices.Current.VaultOrganizationService
                .EnsureAsync(
                    session,
                    items,
                    await categoriesTask);
            ViewModel.SetCategories(categories);
            // License access is handed to the view model before `SetItems` receives the items.
            ViewModel.SetLicenseAccess(
                accessibleIds,
                licenseStatus.HasUnlimitedItems);
            ViewModel.SetItems(items);
            ViewModel.SetDeletedItems(await deletedItemsTask);
            ViewModel.SetPairedDevices(await devicesTask);
            IReadOnlyList<Pritabex.Application.Browser.LoginUsageEntry> loginUsage;
            // A failed login-usage read of the listed kinds becomes an empty list, so the rest of
            // the vault still shows.
            try
            {
                loginUsage = await AppServices.Current.LoginUsageService
                    .LoadAsync(session);
            }
            catch (Exception exception) when (exception is
                InvalidDataException or
                System.Security.Cryptography.CryptographicException or
                IOException)
            {
                loginUsage = [];
            }

            ViewModel.SetLoginUsage(loginUsage);
            // Bucket navigation is rebuilt only after categories and items are set, and site icon
            // loading starts last.
            RefreshBucketNavigation();
            StartSiteIconLoading(session);
        }
        catch (Exception exception)
        {
            LicenseExpirationInfoBar.IsOpen = false;
            // On failure the view model gets an empty accessible set with the unlimited flag true,
            // along with empty item lists.
            ViewModel.SetLicenseAccess(new HashSet<Guid>(), true);
            ViewModel.SetItems([]);
            ViewModel.SetDeletedItems([]);
            ViewModel.SetLoginUsage([]);
            ShowStatus(
                "Trezor nije moguće učitati",
                exception.Message,
                InfoBarSeverity.Error);
        }
        finally
        {
            if (showBusy)
            {
                ViewModel.IsBusy = false;
            }
        }
    }

    private void ApplyProductEdition(LicenseStatus status)
    {
        // `HasUnlimitedItems` alone picks the edition: true shows the Pro pane title, and false
        // shows the Free one.
        var professional = status.HasUnlimitedItems;
        ShellNavigation.PaneTitle = professional
            ? "PRITABEX Pro"
            : "PRITABEX Free";
        ((MainWindow)App.Window).SetProductEdition(professional);
    }

    private void ApplyLicenseExpirationNotice(LicenseStatus status)
    {
        // 7 is passed as the warning window in days. The notice is hidden when the kind is None or
        // no expiry date is known.
        var notice = LicenseExpirationNotice.Evaluate(status, DateTimeOffset.Now, 7);
        if (notice.Kind == LicenseExpirationNoticeKind.None ||
            notice.ExpiresAt is null)
        {
            LicenseExpirationInfoBar.IsOpen = false;
            return;
        }

        var expiresAt = notice.ExpiresAt.Value.ToLocalTime();
        LicenseExpirationInfoBar.Severity = notice.Kind ==
            LicenseExpirationNoticeKind.Expired
                ? InfoBarSeverity.Error
                : InfoBarSeverity.Warning;
        LicenseExpirationInfoBar.Title = LanguageManager.Text(
            notice.Kind == LicenseExpirationNoticeKind.Expired
                ? "PRITABEX Pro licenca je istekla"
                : "PRITABEX Pro licenca uskoro ističe");
        // An expired license gets error severity, and every other kind gets a warning. Exactly one
        // remaining day uses the singular message. Any other count, such as 3, fills the plural
        // message with 3 and the local expiry date.
        LicenseExpirationInfoBar.Message = notice.Kind switch
        {
            LicenseExpirationNoticeKind.Expired => LanguageManager.Format(
                "Licenca je istekla {0:d}. Produžite je da biste ponovo omogućili sve Pro funkcije.",
                expiresAt),
            LicenseExpirationNoticeKind.ExpiresToday => LanguageManager.Format(
                "Vaša licenca ističe danas ({0:d}). Produžite je bez prekida Pro funkcija.",
                expiresAt),
            LicenseExpirationNoticeKind.Expiring when notice.DaysRemaining == 1 => LanguageManager.Format(
                "Vaša licenca ističe za 1 dan ({0:d}).",
                expiresAt),
            _ => LanguageManager.Format(
                "Vaša licenca ističe za {0} dana ({1:d}).",
                notice.DaysRemaining,
                expiresAt)
        };
        RenewLicenseButton.Content = LanguageManager.Text(
            "Produži licencu");
        AutomationProperties.SetName(
            RenewLicenseButton,
            LanguageManager.Text("Produži PRITABEX Pro licencu"));
        LicenseExpirationInfoBar.IsOpen = true;
    }

    /// <summary>
    /// Only categories are reloaded here. Unlike `LoadVaultAsync`, it does not pass them through
    /// `VaultOrganizationService.EnsureAsync`.
    /// </summary>
    private async Task LoadCategoriesAsync(
        Pritabex.Application.Accounts.LocalAccountSession session)
    {
        var categories = await AppServices.Current.VaultCategoryService
            .LoadAsync(session);
        ViewModel.SetCategories(categories);
        RefreshBucketNavigation();
    }

    protected override void OnNavigatedTo(
        Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // A parameter that is not a string becomes null, and then no section is opened.
        _requestedSection = e.Parameter as string;
    }

    /// <summary>
    /// The requested section is cleared before use, so a later Loaded does not open it again. If a
    /// menu item's Tag matches exactly, selecting that item hands the choice to the selection
    /// handler. Otherwise the menu and quick toggles are cleared, and the view model gets the
    /// section directly.
    /// </summary>
    private void OpenRequestedSection()
    {
        if (string.IsNullOrWhiteSpace(_requestedSection))
        {
            return;
        }

        var requestedSection = _requestedSection;
        _requestedSection = null;

        var item = ShellNavigation.MenuItems
            .OfType<NavigationViewItem>()
            .FirstOrDefault(item =>
                string.Equals(
                    item.Tag?.ToString(),
                    requestedSection,
                    StringComparison.Ordinal));
        if (item is not null)
        {
            ShellNavigation.SelectedItem = item;
            return;
        }

        ShellNavigation.SelectedItem = null;
        UpdateQuickSectionSelection(null);
        ViewModel.SelectSection(requestedSection);
    }

    private void ShellNavigation_OnSelectionChanged(
        NavigationView sender,
        NavigationViewSelectionChangedEventArgs args)
    {
        // Choosing Settings leaves the page without changing the view model's section.
        if (args.IsSettingsSelected)
        {
            ((MainWindow)App.Window).NavigateToSettings(null);
            return;
        }

        // A menu item with a null Tag passes null to `SelectSection`. Choosing from the menu
        // always unchecks the quick toggles.
        if (args.SelectedItemContainer is NavigationViewItem { Tag: var tag })
        {
            UpdateQuickSectionSelection(null);
            ViewModel.SelectSection(tag?.ToString());
        }
    }

    private void QuickSectionButton_OnClick(
        object sender,
        RoutedEventArgs e)
    {
        // Only toggle buttons whose Tag is a string select a section.
        if (sender is ToggleButton { Tag: string section })
        {
            SelectQuickSection(section);
        }
    }

    private void SelectQuickSection(string section)
    {
        ShellNavigation.SelectedItem = null;
        ViewModel.SelectSection(section);
        UpdateQuickSectionSelection(section);
    }

    /// <summary>
    /// At most one toggle ends up checked. A null or unmatched section, such as a bucket section,
    /// unchecks all three.
    /// </summary>
    private void UpdateQuickSectionSelection(string? selectedSection)
    {
        AllItemsQuickButton.IsChecked =
            string.Equals(selectedSection, "all", StringComparison.Ordinal);
        FavoritesQuickButton.IsChecked =
            string.Equals(selectedSection, "favorites", StringComparison.Ordinal);
        TagsQuickButton.IsChecked =
            string.Equals(selectedSection, "tags", StringComparison.Ordinal);
    }

    private void CategoryGrid_OnItemClick(
        object sender,
        ItemClickEventArgs e)
    {
        // Clicks on categories without a bucket id are ignored.
        if (e.ClickedItem is not CategoryPreviewItem
            {
                Category.BucketId: { } bucketId
            } categoryItem)
        {
            return;
        }

        // The section key is "bucket:" followed by the GUID in hyphenated D format, which must
        // match the menu item Tag exactly.
        var section = $"bucket:{bucketId:D}";
        var item = ShellNavigation.MenuItems
            .OfType<NavigationViewItem>()
            .FirstOrDefault(item =>
                string.Equals(
                    item.Tag?.ToString(),
                    section,
                    StringComparison.Ordinal));
        if (item is not null)
        {
            ShellNavigation.SelectedItem = item;
        }
        else
        {
            ShellNavigation.SelectedItem = null;
            UpdateQuickSectionSelection(null);
            ViewModel.SelectSection(section);
        }
        // The category is selected after the section on both paths.
        ViewModel.SelectBucketCategory(categoryItem.Category.Id);
    }

    private void ShowAllButton_OnClick(
        object sender,
        RoutedEventArgs e)
    {
        // This is the same path as the "all" quick toggle, so that toggle ends up checked.
        SelectQuickSection("all");
    }
}
