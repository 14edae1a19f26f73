using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;

namespace Pritabex.App;

public sealed partial class MainPage : Page
{
    /// <summary>
    /// Every field below stays null until InitializeLayout runs, so handlers that touch them must
    /// not fire before it.
    /// </summary>
    private NavigationView ShellNavigation;
    private NavigationViewItemSeparator BucketManagementSeparator;
    private NavigationViewItem BucketManagementItem;
    private TextBlock ProfileNameText;
    private Image ProfileAvatarImage;
    private FontIcon ProfileAvatarFallbackIcon;
    private Grid WorkspaceGrid;
    private Grid WorkspaceHeaderGrid;
    private Pritabex.App.Controls.StatusBanner StatusBanner;
    private Button AppHubDownloadButton;
    private Image AppHubQrImage;
    private Button GooglePlayDownloadButton;
    private Image GooglePlayQrImage;
    private Grid SecurityMetricsGrid;
    private InfoBar CompromisedPasswordsInfoBar;
    private Button CompromisedPasswordScanButton;
    private ProgressRing CompromisedPasswordScanProgress;
    private Border SecurityScoreCard;
    private Border WeakPasswordsCard;
    private Border ReusedPasswordsCard;
    private Border CompromisedPasswordsCard;
    private Grid VaultFilterOptionsGrid;
    private ComboBox VaultViewModeBox;
    private ComboBox VaultSortBox;
    private ComboBox VaultTypeFilterBox;
    private ComboBox VaultSecurityFilterBox;
    private InfoBar LicenseExpirationInfoBar;
    private Grid DashboardMetricsGrid;
    private Grid DashboardColumnsGrid;
    private StackPanel DashboardShortcutsPanel;
    private Border TotalItemsMetricCard;
    private Border FavoriteItemsMetricCard;
    private Border CategoriesMetricCard;
    private Border PairedDevicesMetricCard;
    private Grid DashboardHeroLayout;
    private Grid DashboardSecuritySummary;
    private Button RenewLicenseButton;
    private AutoSuggestBox VaultSearchBox;
    private StackPanel WorkspaceActionsPanel;
    private Border QuickSectionSelector;
    private ToggleButton AllItemsQuickButton;
    private ToggleButton FavoritesQuickButton;
    private ToggleButton TagsQuickButton;
    private Button PasswordGeneratorButton;
    private Button RefreshVaultButton;
    private TextBlock PasswordGeneratorButtonLabel;
    private Flyout PasswordGeneratorFlyout;
    private Border GeneratorStrengthCard;
    private InfoBar GeneratorErrorInfoBar;
    private TextBlock GeneratorSymbolCountText;
    private Slider GeneratorSymbolCountSlider;
    private TextBlock GeneratorDigitCountText;
    private Slider GeneratorDigitCountSlider;
    private TextBlock GeneratorUppercaseCountText;
    private Slider GeneratorUppercaseCountSlider;
    private ToggleButton GeneratorMinimumModeButton;
    private ToggleButton GeneratorExactModeButton;
    private CheckBox GeneratorLowercaseBox;
    private CheckBox GeneratorUppercaseBox;
    private CheckBox GeneratorDigitsBox;
    private CheckBox GeneratorSymbolsBox;
    private Slider GeneratorLengthSlider;
    private NumberBox GeneratorLengthBox;
    private Button CopyGeneratedPasswordButton;
    private TextBlock GeneratorStrengthLabel;
    private TextBlock NewItemButtonLabel;
    private TextBlock ImportWinScpButtonLabel;

    /// <summary>
    /// Builds the whole element tree in code and subscribes every handler. Call it only once: a
    /// second call would create a fresh tree and add the three accelerators to the page again, so
    /// each would be invoked twice.
    /// </summary>
    private void InitializeLayout()
    {
        // The accelerators sit on the page, so they can be invoked while focus is anywhere inside
        // it. No Key is set on them here.
        var searchAccelerator = new KeyboardAccelerator();
        searchAccelerator.Invoked += SearchKeyboardAccelerator_OnInvoked;
        var newItemAccelerator = new KeyboardAccelerator();
        newItemAccelerator.Invoked += NewItemKeyboardAccelerator_OnInvoked;
        var lockAccelerator = new KeyboardAccelerator();
        lockAccelerator.Invoked += LockKeyboardAccelerator_OnInvoked;
        KeyboardAccelerators.Add(searchAccelerator);
        KeyboardAccelerators.Add(newItemAccelerator);
        KeyboardAccelerators.Add(lockAccelerator);

        ShellNavigation = new NavigationView();
        ShellNavigation.SelectionChanged += ShellNavigation_OnSelectionChanged;
        BucketManagementSeparator = new NavigationViewItemSeparator();
        BucketManagementItem = new NavigationViewItem();
        // The separator and item are kept in fields, so they can be reached later without
        // searching MenuItems.
        ShellNavigation.MenuItems.Add(BucketManagementSeparator);
        ShellNavigation.MenuItems.Add(BucketManagementItem);

        ProfileNameText = new TextBlock();
        ProfileAvatarImage = new Image();
        ProfileAvatarFallbackIcon = new FontIcon();
        var profilePanel = new StackPanel();
        profilePanel.Children.Add(ProfileAvatarImage);
        profilePanel.Children.Add(ProfileAvatarFallbackIcon);
        profilePanel.Children.Add(ProfileNameText);
        // The image and the fallback icon are both always in the panel; code elsewhere must decide
        // which one is seen.
        ShellNavigation.PaneFooter = profilePanel;

        WorkspaceGrid = new Grid();
        WorkspaceGrid.SizeChanged += WorkspaceGrid_OnSizeChanged;
        WorkspaceHeaderGrid = new Grid();
        StatusBanner = new Pritabex.App.Controls.StatusBanner();
        // No row or column is set on any child, so all of them share the grid's first cell. Where
        // cells are shared, later children are drawn above earlier ones, so the order of
        // Children.Add sets the stacking.
        WorkspaceGrid.Children.Add(WorkspaceHeaderGrid);
        WorkspaceGrid.Children.Add(StatusBanner);

        var emptyVaultNewItemButton = new Button();
        // This handler is shared by four buttons: the empty-vault, empty-category and
        // empty-results buttons and the header button. A change to it affects every entry point.
        emptyVaultNewItemButton.Click += NewItemButton_OnClick;
        WorkspaceGrid.Children.Add(emptyVaultNewItemButton);

        // ItemClick is raised only when IsItemClickEnabled is true. Without it, clicks here and on
        // the other lists below would only change the selection.
        var categoryGrid = new GridView { IsItemClickEnabled = true };
        categoryGrid.ItemClick += CategoryGrid_OnItemClick;
        WorkspaceGrid.Children.Add(categoryGrid);

        var emptyCategoryNewItemButton = new Button();
        emptyCategoryNewItemButton.Click += NewItemButton_OnClick;
        WorkspaceGrid.Children.Add(emptyCategoryNewItemButton);

        var pairDeviceButton = new Button();
        pairDeviceButton.Click += PairDeviceButton_OnClick;
        WorkspaceGrid.Children.Add(pairDeviceButton);

        AppHubDownloadButton = new Button();
        // Both store buttons share one handler. Anything that differs per store has to come from
        // the sender.
        AppHubDownloadButton.Click += AndroidDownloadButton_OnClick;
        AppHubQrImage = new Image();
        GooglePlayDownloadButton = new Button();
        GooglePlayDownloadButton.Click += AndroidDownloadButton_OnClick;
        GooglePlayQrImage = new Image();
        WorkspaceGrid.Children.Add(AppHubDownloadButton);
        WorkspaceGrid.Children.Add(AppHubQrImage);
        WorkspaceGrid.Children.Add(GooglePlayDownloadButton);
        WorkspaceGrid.Children.Add(GooglePlayQrImage);

        SecurityMetricsGrid = new Grid();
        CompromisedPasswordsInfoBar = new InfoBar();
        var compromisedPasswordList = new ListView { IsItemClickEnabled = true };
        compromisedPasswordList.ItemClick += CompromisedPasswordList_OnItemClick;
        CompromisedPasswordScanButton = new Button();
        CompromisedPasswordScanButton.Click += CompromisedPasswordScanButton_OnClick;
        CompromisedPasswordScanProgress = new ProgressRing();
        var reusedPasswordList = new ListView { IsItemClickEnabled = true };
        reusedPasswordList.ItemClick += ReusedPasswordList_OnItemClick;
        var weakPasswordList = new ListView { IsItemClickEnabled = true };
        weakPasswordList.ItemClick += WeakPasswordList_OnItemClick;
        SecurityScoreCard = new Border();
        WeakPasswordsCard = new Border();
        ReusedPasswordsCard = new Border();
        CompromisedPasswordsCard = new Border();
        SecurityMetricsGrid.Children.Add(CompromisedPasswordsInfoBar);
        SecurityMetricsGrid.Children.Add(compromisedPasswordList);
        SecurityMetricsGrid.Children.Add(CompromisedPasswordScanButton);
        SecurityMetricsGrid.Children.Add(CompromisedPasswordScanProgress);
        SecurityMetricsGrid.Children.Add(reusedPasswordList);
        SecurityMetricsGrid.Children.Add(weakPasswordList);
        SecurityMetricsGrid.Children.Add(SecurityScoreCard);
        SecurityMetricsGrid.Children.Add(WeakPasswordsCard);
        SecurityMetricsGrid.Children.Add(ReusedPasswordsCard);
        SecurityMetricsGrid.Children.Add(CompromisedPasswordsCard);
        WorkspaceGrid.Children.Add(SecurityMetricsGrid);

        var tagFilterBox = new ComboBox();
        tagFilterBox.SelectionChanged += TagFilterBox_OnSelectionChanged;
        VaultFilterOptionsGrid = new Grid();
        VaultViewModeBox = new ComboBox();
        VaultSortBox = new ComboBox();
        VaultTypeFilterBox = new ComboBox();
        VaultSecurityFilterBox = new ComboBox();
        VaultFilterOptionsGrid.Children.Add(tagFilterBox);
        VaultFilterOptionsGrid.Children.Add(VaultViewModeBox);
        VaultFilterOptionsGrid.Children.Add(VaultSortBox);
        VaultFilterOptionsGrid.Children.Add(VaultTypeFilterBox);
        VaultFilterOptionsGrid.Children.Add(VaultSecurityFilterBox);
        WorkspaceGrid.Children.Add(VaultFilterOptionsGrid);

        var vaultGrid = new GridView { IsItemClickEnabled = true };
        vaultGrid.ItemClick += VaultGrid_OnItemClick;
        var vaultList = new ListView { IsItemClickEnabled = true };
        // The grid, the list and the dashboard's recent items all route to VaultGrid_OnItemClick,
        // so that handler must accept an item from any of the three.
        vaultList.ItemClick += VaultGrid_OnItemClick;
        var emptyResultsNewItemButton = new Button();
        emptyResultsNewItemButton.Click += NewItemButton_OnClick;
        WorkspaceGrid.Children.Add(vaultGrid);
        WorkspaceGrid.Children.Add(vaultList);
        WorkspaceGrid.Children.Add(emptyResultsNewItemButton);

        LicenseExpirationInfoBar = new InfoBar();
        RenewLicenseButton = new Button();
        RenewLicenseButton.Click += RenewLicenseButton_OnClick;
        // As the InfoBar's ActionButton, the renew button lives inside the bar, not in
        // WorkspaceGrid. Hiding the bar also hides it.
        LicenseExpirationInfoBar.ActionButton = RenewLicenseButton;
        WorkspaceGrid.Children.Add(LicenseExpirationInfoBar);

        DashboardMetricsGrid = new Grid();
        TotalItemsMetricCard = new Border();
        FavoriteItemsMetricCard = new Border();
        CategoriesMetricCard = new Border();
        PairedDevicesMetricCard = new Border();
        DashboardMetricsGrid.Children.Add(TotalItemsMetricCard);
        DashboardMetricsGrid.Children.Add(FavoriteItemsMetricCard);
        DashboardMetricsGrid.Children.Add(CategoriesMetricCard);
        DashboardMetricsGrid.Children.Add(PairedDevicesMetricCard);

        DashboardShortcutsPanel = new StackPanel();
        // Exactly four shortcut buttons, all on one handler. The extra button below uses the same
        // handler, so it cannot tell them apart by handler alone.
        for (var i = 0; i < 4; i++)
        {
            var shortcutButton = new Button();
            shortcutButton.Click += DashboardShortcutButton_OnClick;
            DashboardShortcutsPanel.Children.Add(shortcutButton);
        }

        DashboardColumnsGrid = new Grid();
        var frequentLoginButton = new Button();
        frequentLoginButton.Click += FrequentLoginButton_OnClick;
        var moreShortcutButton = new Button();
        moreShortcutButton.Click += DashboardShortcutButton_OnClick;
        var recentItemsGrid = new GridView { IsItemClickEnabled = true };
        recentItemsGrid.ItemClick += VaultGrid_OnItemClick;
        var showAllButton = new Button();
        showAllButton.Click += ShowAllButton_OnClick;
        DashboardColumnsGrid.Children.Add(DashboardShortcutsPanel);
        DashboardColumnsGrid.Children.Add(frequentLoginButton);
        DashboardColumnsGrid.Children.Add(moreShortcutButton);
        DashboardColumnsGrid.Children.Add(recentItemsGrid);
        DashboardColumnsGrid.Children.Add(showAllButton);

        DashboardHeroLayout = new Grid();
        DashboardSecuritySummary = new Grid();
        DashboardHeroLayout.Children.Add(DashboardSecuritySummary);

        WorkspaceGrid.Children.Add(DashboardMetricsGrid);
        WorkspaceGrid.Children.Add(DashboardColumnsGrid);
        WorkspaceGrid.Children.Add(DashboardHeroLayout);

        VaultSearchBox = new AutoSuggestBox();
        WorkspaceActionsPanel = new StackPanel();
        WorkspaceHeaderGrid.Children.Add(VaultSearchBox);
        WorkspaceHeaderGrid.Children.Add(WorkspaceActionsPanel);

        QuickSectionSelector = new Border();
        AllItemsQuickButton = new ToggleButton();
        // Click is used rather than Checked. Setting IsChecked from code does not run this
        // handler, so the selected section can be synced without re-entering it.
        AllItemsQuickButton.Click += QuickSectionButton_OnClick;
        FavoritesQuickButton = new ToggleButton();
        FavoritesQuickButton.Click += QuickSectionButton_OnClick;
        TagsQuickButton = new ToggleButton();
        TagsQuickButton.Click += QuickSectionButton_OnClick;
        var quickSectionPanel = new StackPanel();
        quickSectionPanel.Children.Add(AllItemsQuickButton);
        quickSectionPanel.Children.Add(FavoritesQuickButton);
        quickSectionPanel.Children.Add(TagsQuickButton);
        QuickSectionSelector.Child = quickSectionPanel;
        WorkspaceHeaderGrid.Children.Add(QuickSectionSelector);

        ImportWinScpButtonLabel = new TextBlock();
        // Only the label is kept as a field. The button itself is reachable only through
        // WorkspaceActionsPanel.
        var importWinScpButton = new Button { Content = ImportWinScpButtonLabel };
        importWinScpButton.Click += ImportWinScpButton_OnClick;
        NewItemButtonLabel = new TextBlock();
        var newItemButton = new Button { Content = NewItemButtonLabel };
        newItemButton.Click += NewItemButton_OnClick;
        PasswordGeneratorButtonLabel = new TextBlock();
        // There is no Click handler: assigning Flyout below makes the button open the flyout on
        // its own.
        PasswordGeneratorButton = new Button { Content = PasswordGeneratorButtonLabel };
        RefreshVaultButton = new Button();
        RefreshVaultButton.Click += RefreshVaultButton_OnClick;
        var licenseButton = new Button();
        licenseButton.Click += LicenseButton_OnClick;
        var lockButton = new Button();
        lockButton.Click += LockButton_OnClick;
        var settingsButton = new Button();
        settingsButton.Click += SettingsButton_OnClick;
        WorkspaceActionsPanel.Children.Add(importWinScpButton);
        WorkspaceActionsPanel.Children.Add(newItemButton);
        WorkspaceActionsPanel.Children.Add(PasswordGeneratorButton);
        WorkspaceActionsPanel.Children.Add(RefreshVaultButton);
        WorkspaceActionsPanel.Children.Add(licenseButton);
        WorkspaceActionsPanel.Children.Add(lockButton);
        WorkspaceActionsPanel.Children.Add(settingsButton);

        PasswordGeneratorFlyout = new Flyout();
        GeneratorStrengthCard = new Border();
        GeneratorStrengthLabel = new TextBlock();
        GeneratorStrengthCard.Child = GeneratorStrengthLabel;
        GeneratorErrorInfoBar = new InfoBar();
        GeneratorSymbolCountText = new TextBlock();
        GeneratorSymbolCountSlider = new Slider();
        // The three count sliders share one handler, which has to tell them apart by sender.
        // ValueChanged also fires when Value is set from code, not only on user drags.
        GeneratorSymbolCountSlider.ValueChanged += GeneratorCountSlider_OnValueChanged;
        GeneratorDigitCountText = new TextBlock();
        GeneratorDigitCountSlider = new Slider();
        GeneratorDigitCountSlider.ValueChanged += GeneratorCountSlider_OnValueChanged;
        GeneratorUppercaseCountText = new TextBlock();
        GeneratorUppercaseCountSlider = new Slider();
        GeneratorUppercaseCountSlider.ValueChanged += GeneratorCountSlider_OnValueChanged;
        GeneratorMinimumModeButton = new ToggleButton();
        // Both mode buttons share one handler. As toggle buttons, each flips its own IsChecked on
        // click regardless of the other.
        GeneratorMinimumModeButton.Click += GeneratorCountModeButton_OnClick;
        GeneratorExactModeButton = new ToggleButton();
        GeneratorExactModeButton.Click += GeneratorCountModeButton_OnClick;
        GeneratorLowercaseBox = new CheckBox();
        // The checkboxes use Click, so setting IsChecked from code does not run
        // GeneratorOption_OnChanged.
        GeneratorLowercaseBox.Click += GeneratorOption_OnChanged;
        GeneratorUppercaseBox = new CheckBox();
        GeneratorUppercaseBox.Click += GeneratorOption_OnChanged;
        GeneratorDigitsBox = new CheckBox();
        GeneratorDigitsBox.Click += GeneratorOption_OnChanged;
        GeneratorSymbolsBox = new CheckBox();
        GeneratorSymbolsBox.Click += GeneratorOption_OnChanged;
        GeneratorLengthSlider = new Slider();
        // The slider and the number box both raise ValueChanged when set from code. When one
        // mirrors the other's value in its handler, the other's handler runs in turn.
        GeneratorLengthSlider.ValueChanged += GeneratorLengthSlider_OnValueChanged;
        GeneratorLengthBox = new NumberBox();
        GeneratorLengthBox.ValueChanged += GeneratorLengthBox_OnValueChanged;
        var generatePasswordButton = new Button();
        generatePasswordButton.Click += GeneratePasswordButton_OnClick;
        CopyGeneratedPasswordButton = new Button();
        CopyGeneratedPasswordButton.Click += CopyGeneratedPasswordButton_OnClick;
        var closePasswordGeneratorButton = new Button();
        closePasswordGeneratorButton.Click += ClosePasswordGeneratorButton_OnClick;

        var generatorPanel = new StackPanel();
        generatorPanel.Children.Add(GeneratorStrengthCard);
        generatorPanel.Children.Add(GeneratorErrorInfoBar);
        generatorPanel.Children.Add(GeneratorSymbolCountText);
        generatorPanel.Children.Add(GeneratorSymbolCountSlider);
        generatorPanel.Children.Add(GeneratorDigitCountText);
        generatorPanel.Children.Add(GeneratorDigitCountSlider);
        generatorPanel.Children.Add(GeneratorUppercaseCountText);
        generatorPanel.Children.Add(GeneratorUppercaseCountSlider);
        generatorPanel.Children.Add(GeneratorMinimumModeButton);
        generatorPanel.Children.Add(GeneratorExactModeButton);
        generatorPanel.Children.Add(GeneratorLowercaseBox);
        generatorPanel.Children.Add(GeneratorUppercaseBox);
        generatorPanel.Children.Add(GeneratorDigitsBox);
        generatorPanel.Children.Add(GeneratorSymbolsBox);
        generatorPanel.Children.Add(GeneratorLengthSlider);
        generatorPanel.Children.Add(GeneratorLengthBox);
        generatorPanel.Children.Add(generatePasswordButton);
        generatorPanel.Children.Add(CopyGeneratedPasswordButton);
        generatorPanel.Children.Add(closePasswordGeneratorButton);
        PasswordGeneratorFlyout.Content = generatorPanel;
        // The flyout's content is complete before it is attached, so the first opening shows every
        // control.
        PasswordGeneratorButton.Flyout = PasswordGeneratorFlyout;

        // Page content is assigned last, so the tree is fully built and wired before it joins the
        // page's visual tree.
        ShellNavigation.Content = WorkspaceGrid;
        Content = ShellNavigation;
    }
}
