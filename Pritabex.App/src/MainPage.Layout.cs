/*
 * Builds the page's whole user interface in code: a navigation shell whose content is a workspace
 * grid holding a search-and-actions header, a status banner, a license bar, a scrolling stack of
 * sections and a busy overlay. InitializeLayout creates each element, subscribes it to a handler
 * defined elsewhere in the partial class, and passes the elements the view model drives to
 * _bindings.Connect under fixed numeric ids. Elements that other code must reach later are stored
 * in the fields declared at the top. The small static helpers at the end give repeated elements
 * the same styling and route display text through LanguageManager.Text. Styles and brushes come
 * from Application.Current.Resources, so those resources must be loaded before InitializeLayout
 * runs.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Pritabex.App.Localization;
using Windows.System;

namespace Pritabex.App;

public sealed partial class MainPage : Page
{
    /// <summary>
    /// Every field below is assigned in InitializeLayout and is null until that method runs, so no
    /// handler or other method may touch them before it.
    /// </summary>
    private NavigationView ShellNavigation;
    private NavigationViewItemSeparator BucketManagementSeparator;
    private NavigationViewItem BucketManagementItem;
    private TextBlock ProfileNameText;
    private Image ProfileAvatarImage;
    private FontIcon ProfileAvatarFallbackIcon;
    private Grid WorkspaceGrid;
    private Grid WorkspaceHeaderGrid;
    /// <summary>
    /// The type is written in full because Pritabex.App.Controls is not among this file's usings.
    /// </summary>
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

    private Button AndroidDownloadButton;
    private ContentDialog AndroidDownloadDialog;
    /// <summary>
    /// Starts collapsed, and its click cancels _securityScanCancellation only when that field is
    /// set; with no scan running the null-conditional call does nothing.
    /// </summary>
    private Button CancelSecurityScanButton;
    private Button PairDeviceButton;

    /// <summary>
    /// Builds the whole element tree in code and subscribes every handler. Call it only once: a
    /// second call would create a fresh tree and add the three accelerators to the page again, so
    /// each would be invoked twice. Elements the view model drives are connected to the page's
    /// binding object (_bindings) under their ids as they are made.
    /// </summary>
    private void InitializeLayout()
    {
        // The accelerators sit on the page, so they can be invoked while focus is anywhere inside
        // it: Ctrl+F search, Ctrl+N new item, Ctrl+L lock.
        var searchAccelerator = new KeyboardAccelerator { Key = VirtualKey.F, Modifiers = VirtualKeyModifiers.Control };
        searchAccelerator.Invoked += SearchKeyboardAccelerator_OnInvoked;
        var newItemAccelerator = new KeyboardAccelerator { Key = VirtualKey.N, Modifiers = VirtualKeyModifiers.Control };
        newItemAccelerator.Invoked += NewItemKeyboardAccelerator_OnInvoked;
        var lockAccelerator = new KeyboardAccelerator { Key = VirtualKey.L, Modifiers = VirtualKeyModifiers.Control };
        lockAccelerator.Invoked += LockKeyboardAccelerator_OnInvoked;
        // The three accelerators go into the page's own collection, not into any child's, which is
        // what lets them fire from anywhere inside the page.
        KeyboardAccelerators.Add(searchAccelerator);
        KeyboardAccelerators.Add(newItemAccelerator);
        KeyboardAccelerators.Add(lockAccelerator);

        // The pane title is a literal; unlike the menu labels it does not go through
        // LanguageManager.Text.
        ShellNavigation = new NavigationView { PaneTitle = "PRITABEX" };
        ShellNavigation.SelectionChanged += ShellNavigation_OnSelectionChanged;
        BucketManagementSeparator = new NavigationViewItemSeparator();
        // Built inline rather than through NavigationItem because the instance must be kept in a
        // field; it gets the same localized content, Tag and icon that the helper would give.
        BucketManagementItem = new NavigationViewItem
        {
            Content = LanguageManager.Text("Buketi"),
            Tag = "buckets",
            Icon = new SymbolIcon(Symbol.Manage)
        };
        // The handlers look the sections up by Tag; the sidebar's buckets are inserted just above
        // the separator (RefreshBucketNavigation).
        var homeItem = NavigationItem("Pregled trezora", "home", Symbol.Home);
        // The home item is kept in a local so that it can be selected as the very last step, once
        // every section the selection handler might touch exists.
        ShellNavigation.MenuItems.Add(homeItem);
        ShellNavigation.MenuItems.Add(NavigationItem("Sve stavke", "all", Symbol.List));
        ShellNavigation.MenuItems.Add(NavigationItem("Omiljene stavke", "favorites", Symbol.Favorite));
        ShellNavigation.MenuItems.Add(NavigationItem("Oznake", "tags", Symbol.Tag));
        // The order of MenuItems is the order shown: four view entries, the separator, bucket
        // management, then the remaining sections.
        ShellNavigation.MenuItems.Add(BucketManagementSeparator);
        ShellNavigation.MenuItems.Add(BucketManagementItem);
        ShellNavigation.MenuItems.Add(NavigationItem("Kategorije", "categories", Symbol.Folder));
        ShellNavigation.MenuItems.Add(NavigationItem("Security Center", "security", Symbol.ProtectedDocument));
        ShellNavigation.MenuItems.Add(NavigationItem("Upareni uređaji", "devices", Symbol.CellPhone));
        ShellNavigation.MenuItems.Add(NavigationItem("Kanta", "trash", Symbol.Delete));

        ProfileNameText = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        // The image has no Source yet, so it draws nothing until one is set; the fallback icon
        // sits beside it in the same panel.
        ProfileAvatarImage = new Image { Width = 32, Height = 32 };
        ProfileAvatarFallbackIcon = new FontIcon { Glyph = "\uE77B" };
        var profilePanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Padding = new Thickness(12, 8, 12, 8) };
        profilePanel.Children.Add(ProfileAvatarImage);
        profilePanel.Children.Add(ProfileAvatarFallbackIcon);
        profilePanel.Children.Add(ProfileNameText);
        ShellNavigation.PaneFooter = profilePanel;

        // Rows: header, status banner, license bar, and the scrolling sections.
        WorkspaceGrid = new Grid { RowSpacing = 12 };
        // The last row is star-sized so the ScrollViewer in it is held to the height that remains
        // and can scroll; in an Auto row it would grow with its content and never scroll.
        AddRows(WorkspaceGrid, GridLength.Auto, GridLength.Auto, GridLength.Auto, Star);
        WorkspaceGrid.SizeChanged += WorkspaceGrid_OnSizeChanged;
        WorkspaceHeaderGrid = new Grid { ColumnSpacing = 12, RowSpacing = 8 };
        // Column 0 stretches for the search box and column 1 sizes to the action buttons; the
        // quick selector later spans both columns in row 1, and no element is placed in row 2
        // here.
        AddColumns(WorkspaceHeaderGrid, Star, GridLength.Auto);
        AddRows(WorkspaceHeaderGrid, GridLength.Auto, GridLength.Auto, GridLength.Auto);
        StatusBanner = new Pritabex.App.Controls.StatusBanner();
        // The header grid needs no SetRow call because a child with no Grid.Row set goes to row 0.
        Grid.SetRow(StatusBanner, 1);
        WorkspaceGrid.Children.Add(WorkspaceHeaderGrid);
        WorkspaceGrid.Children.Add(StatusBanner);

        var sectionTitleText = new TextBlock { Style = Resource<Style>("TitleTextBlockStyle") };
        var sectionDescriptionText = Caption(string.Empty);
        // Connect ties an element to the number passed with it; the number, not the local
        // variable, is what identifies it afterwards, and every id used in this method is
        // distinct.
        _bindings.Connect(181, sectionTitleText);
        _bindings.Connect(182, sectionDescriptionText);
        var dashboardSection = Stack(16);
        var itemsSection = Stack(12);
        var securitySection = Stack(12);
        var devicesSection = Stack(12);
        var categoriesSection = Stack(12);
        var bucketsSection = Stack(12);
        _bindings.Connect(81, dashboardSection);
        _bindings.Connect(82, itemsSection);
        _bindings.Connect(83, securitySection);
        _bindings.Connect(84, devicesSection);
        _bindings.Connect(85, categoriesSection);
        _bindings.Connect(86, bucketsSection);
        // All six sections go into the panel together under the shared title and description;
        // nothing in this method collapses any of them, so which one shows depends on what
        // _bindings does with ids 81 to 86.
        var sectionsPanel = Stack(16, sectionTitleText, sectionDescriptionText, dashboardSection, itemsSection,
            securitySection, devicesSection, categoriesSection, bucketsSection);
        var sectionsScroller = new ScrollViewer { Content = sectionsPanel };
        Grid.SetRow(sectionsScroller, 3);
        WorkspaceGrid.Children.Add(sectionsScroller);

        // The empty-vault button shares NewItemButton_OnClick with the toolbar's new-item button
        // and the empty-results button.
        var emptyVaultNewItemButton = new Button { Content = LanguageManager.Text("Nova stavka") };
        emptyVaultNewItemButton.Click += NewItemButton_OnClick;
        // This panel is not added to the items section; it is placed later inside the dashboard's
        // hero layout.
        var emptyVaultPanel = Stack(8, Caption("Trezor je prazan. Dodajte prvu stavku da biste započeli."), emptyVaultNewItemButton);
        _bindings.Connect(161, emptyVaultPanel);

        // With item clicks enabled and selection set to none, a tap raises ItemClick without
        // leaving any item selected.
        var categoryGrid = new GridView { IsItemClickEnabled = true, SelectionMode = ListViewSelectionMode.None, ItemTemplate = CreateCategoryPreviewTemplate() };
        categoryGrid.ItemClick += CategoryGrid_OnItemClick;
        // The callback receives the root of each item built from the template and wires the edit
        // button inside it.
        AttachRowHandlers(categoryGrid, root =>
        {
            // The template must contain an element named EditButton that is a Button: the cast
            // throws if it is another type, and if FindName finds nothing the next line fails on
            // null.
            var editButton = (Button)root.FindName("EditButton");
            editButton.Content = LanguageManager.Text("Uredi");
            // Removing the handler before adding it keeps one subscription per button when the
            // callback runs again for the same root; without it, a reused row would call the
            // handler once for each time it was visited.
            editButton.Click -= CategoryEditButton_OnClick;
            editButton.Click += CategoryEditButton_OnClick;
        });
        _bindings.Connect(90, categoryGrid);
        categoriesSection.Children.Add(categoryGrid);

        var emptyCategoryNewItemButton = new Button { Content = LanguageManager.Text("Nova kategorija") };
        // The empty-categories button also uses NewItemButton_OnClick; nothing in this method
        // tells it apart from the other new-item buttons.
        emptyCategoryNewItemButton.Click += NewItemButton_OnClick;
        var emptyCategoryPanel = Stack(8, Caption("Još nema kategorija."), emptyCategoryNewItemButton);
        _bindings.Connect(89, emptyCategoryPanel);
        categoriesSection.Children.Add(emptyCategoryPanel);

        // The bucket list raises no ItemClick; a row is acted on only through its visibility
        // switch and its edit button.
        var bucketList = new ListView { SelectionMode = ListViewSelectionMode.None, ItemTemplate = CreateBucketPreviewTemplate() };
        AttachRowHandlers(bucketList, root =>
        {
            // As with EditButton, the template must provide an element named VisibilitySwitch of
            // type ToggleSwitch, or the cast or the next line throws.
            var visibilitySwitch = (ToggleSwitch)root.FindName("VisibilitySwitch");
            visibilitySwitch.Toggled -= BucketSidebarToggle_OnToggled;
            visibilitySwitch.Toggled += BucketSidebarToggle_OnToggled;
            var editButton = (Button)root.FindName("EditButton");
            editButton.Content = LanguageManager.Text("Uredi");
            editButton.Click -= BucketEditButton_OnClick;
            editButton.Click += BucketEditButton_OnClick;
        });
        _bindings.Connect(87, bucketList);
        bucketsSection.Children.Add(bucketList);

        PairDeviceButton = new Button { Content = LanguageManager.Text("Upari Android uređaj") };
        // Pairing and the download dialog are two separate buttons with separate handlers, placed
        // side by side above the device list.
        PairDeviceButton.Click += AddLocalDevice_Click;
        AndroidDownloadButton = new Button { Content = LanguageManager.Text("Preuzmi Android aplikaciju") };
        AndroidDownloadButton.Click += AndroidDownloadButton_OnClick;
        var deviceButtons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        deviceButtons.Children.Add(PairDeviceButton);
        deviceButtons.Children.Add(AndroidDownloadButton);
        devicesSection.Children.Add(deviceButtons);
        var deviceEmptyText = Caption("Još nema uparenih uređaja.");
        // This caption goes above the device list in the section; nothing here hides it when the
        // list has rows.
        _bindings.Connect(92, deviceEmptyText);
        var deviceList = new ListView { SelectionMode = ListViewSelectionMode.None, ItemTemplate = CreatePairedDeviceTemplate() };
        AttachRowHandlers(deviceList, root =>
        {
            // The device template must contain a Button named RevokeButton; the same
            // remove-then-add pattern keeps one Click subscription per button.
            var revokeButton = (Button)root.FindName("RevokeButton");
            revokeButton.Content = LanguageManager.Text("Opozovi pristup");
            revokeButton.Click -= RevokeLocalDevice_Click;
            revokeButton.Click += RevokeLocalDevice_Click;
        });
        _bindings.Connect(93, deviceList);
        devicesSection.Children.Add(deviceEmptyText);
        devicesSection.Children.Add(deviceList);

        AppHubDownloadButton = new Button { Content = LanguageManager.Text("Preuzmi APK") };
        // Three buttons share AndroidDownloadButton_OnClick and none of them has a Tag, so only
        // the sender reference tells them apart.
        AppHubDownloadButton.Click += AndroidDownloadButton_OnClick;
        AppHubQrImage = new Image { Width = 180, Height = 180 };
        // The label is a literal service name and is not passed through LanguageManager.Text.
        GooglePlayDownloadButton = new Button { Content = "Google Play" };
        GooglePlayDownloadButton.Click += AndroidDownloadButton_OnClick;
        GooglePlayQrImage = new Image { Width = 180, Height = 180 };
        var storesPanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 24 };
        // Each store gets a column with its QR image above its button, and the two columns sit
        // side by side.
        storesPanel.Children.Add(Stack(8, GooglePlayQrImage, GooglePlayDownloadButton));
        storesPanel.Children.Add(Stack(8, AppHubQrImage, AppHubDownloadButton));
        // The dialog lives outside the tree, so it takes the page's XamlRoot once the page has one.
        AndroidDownloadDialog = new ContentDialog
        {
            Title = LanguageManager.Text("Android aplikacija"),
            Content = storesPanel,
            CloseButtonText = LanguageManager.Text("Zatvori")
        };
        // ShowAsync needs XamlRoot to be set on a dialog that is not in the tree, so the dialog
        // cannot be shown before the page's first Loaded; a later Loaded assigns it again.
        Loaded += (_, _) => AndroidDownloadDialog.XamlRoot = XamlRoot;

        SecurityMetricsGrid = new Grid { ColumnSpacing = 12, RowSpacing = 12 };
        // Four equal star columns and six Auto rows; the info bar and the scan controls are given
        // rows 4 and 5 below.
        AddColumns(SecurityMetricsGrid, Star, Star, Star, Star);
        AddRows(SecurityMetricsGrid, GridLength.Auto, GridLength.Auto, GridLength.Auto, GridLength.Auto, GridLength.Auto, GridLength.Auto);
        // Starts closed; nothing in this method opens it.
        CompromisedPasswordsInfoBar = new InfoBar { IsOpen = false };
        var compromisedPasswordList = new ListView { IsItemClickEnabled = true, ItemTemplate = CreateCompromisedPasswordTemplate() };
        compromisedPasswordList.ItemClick += CompromisedPasswordList_OnItemClick;
        CompromisedPasswordScanButton = new Button { Content = LanguageManager.Text("Traži u upućenim oknima") };
        CompromisedPasswordScanButton.Click += CompromisedPasswordScanButton_OnClick;
        // The ring is both inactive and collapsed at first, so it neither spins nor takes space
        // until a scan changes both.
        CompromisedPasswordScanProgress = new ProgressRing { IsActive = false, Visibility = Visibility.Collapsed, Width = 24, Height = 24 };
        CancelSecurityScanButton = new Button { Content = LanguageManager.Text("Odustani"), Visibility = Visibility.Collapsed };
        CancelSecurityScanButton.Click += (_, _) => _securityScanCancellation?.Cancel();
        // The reused and weak lists share one template but have separate click handlers, so a
        // click reaches a handler that knows which list it came from.
        var reusedPasswordList = new ListView { IsItemClickEnabled = true, ItemTemplate = CreateSecurityFindingTemplate() };
        reusedPasswordList.ItemClick += ReusedPasswordList_OnItemClick;
        var weakPasswordList = new ListView { IsItemClickEnabled = true, ItemTemplate = CreateSecurityFindingTemplate() };
        weakPasswordList.ItemClick += WeakPasswordList_OnItemClick;
        _bindings.Connect(108, compromisedPasswordList);
        _bindings.Connect(111, reusedPasswordList);
        _bindings.Connect(112, weakPasswordList);
        SecurityScoreCard = new Border();
        WeakPasswordsCard = new Border();
        ReusedPasswordsCard = new Border();
        CompromisedPasswordsCard = new Border();
        // Value gives a title-styled block with no text; the counts arrive through the Connect
        // calls below.
        var securityScoreText = Value();
        var securityStatusText = new TextBlock();
        var securityFieldsText = Caption(string.Empty);
        var weakCountText = Value();
        var reusedCountText = Value();
        var compromisedStatusText = Value();
        _bindings.Connect(120, securityScoreText);
        _bindings.Connect(121, securityStatusText);
        _bindings.Connect(122, securityFieldsText);
        _bindings.Connect(119, weakCountText);
        _bindings.Connect(118, reusedCountText);
        _bindings.Connect(117, compromisedStatusText);
        // The score card stacks four children, while each of the other three cards has just a
        // caption and one value.
        FillCard(SecurityScoreCard, Caption("Sigurnosna ocjena"), securityScoreText, securityStatusText, securityFieldsText);
        FillCard(WeakPasswordsCard, Caption("Slabe lozinke"), weakCountText);
        FillCard(ReusedPasswordsCard, Caption("Ponovljene lozinke"), reusedCountText);
        FillCard(CompromisedPasswordsCard, Caption("Kompromitovane lozinke"), compromisedStatusText);
        var scanPanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        scanPanel.Children.Add(CompromisedPasswordScanButton);
        scanPanel.Children.Add(CancelSecurityScanButton);
        scanPanel.Children.Add(CompromisedPasswordScanProgress);
        // Rows 0-3 hold the cards (ArrangeCards); the bar and the scan controls span the columns
        // below them.
        Grid.SetRow(CompromisedPasswordsInfoBar, 4);
        Grid.SetColumnSpan(CompromisedPasswordsInfoBar, 4);
        Grid.SetRow(scanPanel, 5);
        Grid.SetColumnSpan(scanPanel, 4);
        SecurityMetricsGrid.Children.Add(CompromisedPasswordsInfoBar);
        SecurityMetricsGrid.Children.Add(scanPanel);
        // The four cards are added with no row or column set, so all of them start in row 0,
        // column 0, on top of one another until something positions them.
        SecurityMetricsGrid.Children.Add(SecurityScoreCard);
        SecurityMetricsGrid.Children.Add(WeakPasswordsCard);
        SecurityMetricsGrid.Children.Add(ReusedPasswordsCard);
        SecurityMetricsGrid.Children.Add(CompromisedPasswordsCard);
        securitySection.Children.Add(SecurityMetricsGrid);
        // All seven blocks are children of the section at the same time, and none is collapsed
        // here, so which of them appear rests on what _bindings does with ids 100 to 107.
        var compromisedNotScannedText = Caption("Lozinke još nisu provjerene u poznatim curenjima podataka.");
        var compromisedEmptyText = Caption("Nijedna lozinka nije pronađena u poznatim curenjima podataka.");
        var compromisedBlock = Stack(8, Heading("Kompromitovane lozinke"), compromisedPasswordList);
        var weakBlock = Stack(8, Heading("Slabe lozinke"), weakPasswordList);
        var reusedBlock = Stack(8, Heading("Ponovljene lozinke"), reusedPasswordList);
        var localEmptyText = Caption("Nema lokalnih sigurnosnih nalaza.");
        var noPasswordsText = Caption("U trezoru nema polja s lozinkama za analizu.");
        _bindings.Connect(104, compromisedNotScannedText);
        _bindings.Connect(107, compromisedEmptyText);
        _bindings.Connect(106, compromisedBlock);
        _bindings.Connect(100, weakBlock);
        _bindings.Connect(101, reusedBlock);
        _bindings.Connect(102, localEmptyText);
        _bindings.Connect(103, noPasswordsText);
        securitySection.Children.Add(compromisedNotScannedText);
        securitySection.Children.Add(compromisedEmptyText);
        securitySection.Children.Add(compromisedBlock);
        securitySection.Children.Add(weakBlock);
        securitySection.Children.Add(reusedBlock);
        securitySection.Children.Add(localEmptyText);
        securitySection.Children.Add(noPasswordsText);

        // Only the tag filter gets a SelectionChanged handler here; the category box and the four
        // vault boxes are only connected to _bindings.
        var tagFilterBox = FilterBox("Oznaka");
        tagFilterBox.SelectionChanged += TagFilterBox_OnSelectionChanged;
        var bucketCategoryComboBox = FilterBox("Kategorija");
        VaultFilterOptionsGrid = new Grid { ColumnSpacing = 12, RowSpacing = 8 };
        AddColumns(VaultFilterOptionsGrid, Star, Star, Star, Star);
        // The same four-by-six shape as the security grid: two rows of the six are given
        // explicitly, and the four choice boxes have no position set.
        AddRows(VaultFilterOptionsGrid, GridLength.Auto, GridLength.Auto, GridLength.Auto, GridLength.Auto, GridLength.Auto, GridLength.Auto);
        VaultViewModeBox = FilterBox("Prikaz");
        VaultSortBox = FilterBox("Sortiranje");
        VaultTypeFilterBox = FilterBox("Vrsta");
        VaultSecurityFilterBox = FilterBox("Sigurnost");
        _bindings.Connect(124, tagFilterBox);
        _bindings.Connect(123, bucketCategoryComboBox);
        _bindings.Connect(134, VaultViewModeBox);
        _bindings.Connect(135, VaultSortBox);
        _bindings.Connect(136, VaultTypeFilterBox);
        _bindings.Connect(137, VaultSecurityFilterBox);
        // Rows 0-3 hold the four choices (ArrangeCards); the tag and category filters, one at a
        // time, span the row below.
        Grid.SetRow(tagFilterBox, 4);
        Grid.SetColumnSpan(tagFilterBox, 4);
        Grid.SetRow(bucketCategoryComboBox, 5);
        Grid.SetColumnSpan(bucketCategoryComboBox, 4);
        VaultFilterOptionsGrid.Children.Add(tagFilterBox);
        VaultFilterOptionsGrid.Children.Add(bucketCategoryComboBox);
        // Like the security cards, these four boxes start in row 0, column 0, over one another,
        // because no row or column is set on them.
        VaultFilterOptionsGrid.Children.Add(VaultViewModeBox);
        VaultFilterOptionsGrid.Children.Add(VaultSortBox);
        VaultFilterOptionsGrid.Children.Add(VaultTypeFilterBox);
        VaultFilterOptionsGrid.Children.Add(VaultSecurityFilterBox);
        itemsSection.Children.Add(VaultFilterOptionsGrid);

        // Three result views are built for the same items section: a card grid, a row list and a
        // server-group list, each with its own template and binding factory.
        var vaultGrid = new GridView { IsItemClickEnabled = true, SelectionMode = ListViewSelectionMode.None, ItemTemplate = CreateVaultCardTemplate() };
        vaultGrid.ItemClick += VaultGrid_OnItemClick;
        // AttachTemplateBindings pairs the view with a factory that sets up the bindings for each
        // item's template.
        AttachTemplateBindings(vaultGrid, CreateVaultCardBindings);
        var vaultList = new ListView { IsItemClickEnabled = true, SelectionMode = ListViewSelectionMode.None, ItemTemplate = CreateVaultRowTemplate() };
        // The row list uses the card grid's click handler, so a click behaves the same in both
        // views.
        vaultList.ItemClick += VaultGrid_OnItemClick;
        AttachTemplateBindings(vaultList, CreateVaultRowBindings);
        // The server-group list has no ItemClick handler and clicks are not enabled on it.
        var serverGroupList = new ListView { SelectionMode = ListViewSelectionMode.None, ItemTemplate = CreateServerCategoryGroupTemplate() };
        AttachTemplateBindings(serverGroupList, CreateServerGroupBindings);
        // No content is set on this button here; it gets its content, like the two empty-state
        // texts, only after connecting under id 133.
        var emptyResultsNewItemButton = new Button();
        emptyResultsNewItemButton.Click += NewItemButton_OnClick;
        var itemsCountText = Caption(string.Empty);
        var emptyStateTitleText = Heading(string.Empty);
        var emptyStateDescriptionText = Caption(string.Empty);
        var emptyResultsPanel = Stack(8, emptyStateTitleText, emptyStateDescriptionText, emptyResultsNewItemButton);
        _bindings.Connect(126, itemsCountText);
        _bindings.Connect(128, vaultGrid);
        _bindings.Connect(129, vaultList);
        _bindings.Connect(130, serverGroupList);
        _bindings.Connect(127, emptyResultsPanel);
        _bindings.Connect(131, emptyStateTitleText);
        _bindings.Connect(132, emptyStateDescriptionText);
        _bindings.Connect(133, emptyResultsNewItemButton);
        // The order added is the order shown: count, card grid, row list, group list, then the
        // empty-results panel.
        itemsSection.Children.Add(itemsCountText);
        itemsSection.Children.Add(vaultGrid);
        itemsSection.Children.Add(vaultList);
        itemsSection.Children.Add(serverGroupList);
        itemsSection.Children.Add(emptyResultsPanel);

        LicenseExpirationInfoBar = new InfoBar { IsOpen = false };
        // Renew has no content of its own here; it becomes the info bar's action button, and the
        // bar starts closed in row 2.
        RenewLicenseButton = new Button();
        RenewLicenseButton.Click += RenewLicenseButton_OnClick;
        LicenseExpirationInfoBar.ActionButton = RenewLicenseButton;
        Grid.SetRow(LicenseExpirationInfoBar, 2);
        WorkspaceGrid.Children.Add(LicenseExpirationInfoBar);

        DashboardMetricsGrid = new Grid { ColumnSpacing = 12, RowSpacing = 12 };
        AddColumns(DashboardMetricsGrid, Star, Star, Star, Star);
        // Four columns and four Auto rows; the four metric cards again get no position, so they
        // start stacked in the first cell.
        AddRows(DashboardMetricsGrid, GridLength.Auto, GridLength.Auto, GridLength.Auto, GridLength.Auto);
        TotalItemsMetricCard = new Border();
        FavoriteItemsMetricCard = new Border();
        CategoriesMetricCard = new Border();
        PairedDevicesMetricCard = new Border();
        var totalItemsText = Value();
        var favoriteItemsText = Value();
        var categoryCountText = Value();
        var pairedDeviceCountText = Value();
        _bindings.Connect(172, totalItemsText);
        _bindings.Connect(171, favoriteItemsText);
        _bindings.Connect(170, categoryCountText);
        _bindings.Connect(169, pairedDeviceCountText);
        FillCard(TotalItemsMetricCard, Caption("Ukupno stavki"), totalItemsText);
        FillCard(FavoriteItemsMetricCard, Caption("Omiljene stavke"), favoriteItemsText);
        FillCard(CategoriesMetricCard, Caption("Kategorije"), categoryCountText);
        FillCard(PairedDevicesMetricCard, Caption("Upareni uređaji"), pairedDeviceCountText);
        DashboardMetricsGrid.Children.Add(TotalItemsMetricCard);
        DashboardMetricsGrid.Children.Add(FavoriteItemsMetricCard);
        DashboardMetricsGrid.Children.Add(CategoriesMetricCard);
        DashboardMetricsGrid.Children.Add(PairedDevicesMetricCard);

        DashboardShortcutsPanel = new StackPanel { Spacing = 8 };
        DashboardShortcutsPanel.Children.Add(Heading("Prečaci"));
        // Exactly four shortcut buttons, all on one handler, told apart by their Tag: an action or
        // a navigation tag.
        var shortcuts = new (string Tag, string Label)[]
        {
            ("generator", "Generator lozinki"),
            ("browser-extension", "Proširenje preglednika"),
            ("security-guide", "Vodič za sigurnost"),
            ("devices", "Upari Android uređaj"),
        };
        // The bound is the literal 4, not shortcuts.Length: extra entries added to the array would
        // be skipped, and fewer than four would throw IndexOutOfRangeException.
        for (var i = 0; i < 4; i++)
        {
            // Stretching lets every shortcut button fill the panel's width, so the buttons line up
            // to the same width.
            var shortcutButton = new Button { Tag = shortcuts[i].Tag, Content = LanguageManager.Text(shortcuts[i].Label), HorizontalAlignment = HorizontalAlignment.Stretch };
            shortcutButton.Click += DashboardShortcutButton_OnClick;
            DashboardShortcutsPanel.Children.Add(shortcutButton);
        }

        DashboardColumnsGrid = new Grid { ColumnSpacing = 16, RowSpacing = 16 };
        // The first column is fixed at 640 pixels for the main column and the shortcuts take the
        // rest in column 1; both rows are Auto, and both children here sit in row 0.
        AddColumns(DashboardColumnsGrid, new GridLength(640), Star);
        AddRows(DashboardColumnsGrid, GridLength.Auto, GridLength.Auto);
        // A fifth button, added after the loop, uses the same handler with the tag "settings", so
        // the panel ends with the heading, four shortcuts, then this one.
        var moreShortcutButton = new Button { Tag = "settings", Content = LanguageManager.Text("Sve postavke"), HorizontalAlignment = HorizontalAlignment.Stretch };
        moreShortcutButton.Click += DashboardShortcutButton_OnClick;
        DashboardShortcutsPanel.Children.Add(moreShortcutButton);
        // The recent items use the same card template, binding factory and click handler as the
        // vault's card grid, so a recent card opens an item as a vault card does.
        var recentItemsGrid = new GridView { IsItemClickEnabled = true, SelectionMode = ListViewSelectionMode.None, ItemTemplate = CreateVaultCardTemplate() };
        recentItemsGrid.ItemClick += VaultGrid_OnItemClick;
        AttachTemplateBindings(recentItemsGrid, CreateVaultCardBindings);
        var showAllButton = new Button { Content = LanguageManager.Text("Prikaži sve stavke") };
        showAllButton.Click += ShowAllButton_OnClick;
        // The frequent logins are buttons themselves (their template's root opens the login).
        var frequentLoginList = new ListView { SelectionMode = ListViewSelectionMode.None, ItemTemplate = CreateFrequentLoginTemplate() };
        AttachTemplateBindings(frequentLoginList, CreateFrequentLoginBindings);
        // The frequent-login list and its empty caption sit one under the other in the main
        // column; nothing here hides either.
        var frequentLoginsEmptyText = Caption("Još nema često korištenih prijava.");
        _bindings.Connect(162, recentItemsGrid);
        _bindings.Connect(150, frequentLoginList);
        _bindings.Connect(149, frequentLoginsEmptyText);
        var dashboardMainColumn = Stack(12,
            Heading("Nedavno izmijenjeno"), recentItemsGrid, showAllButton,
            Heading("Najčešće korištene prijave"), frequentLoginList, frequentLoginsEmptyText);
        DashboardColumnsGrid.Children.Add(dashboardMainColumn);
        Grid.SetColumn(DashboardShortcutsPanel, 1);
        DashboardColumnsGrid.Children.Add(DashboardShortcutsPanel);

        DashboardHeroLayout = new Grid { ColumnSpacing = 16, RowSpacing = 16 };
        // The main area stretches and the security summary keeps a fixed width of 310 in column 1.
        AddColumns(DashboardHeroLayout, Star, new GridLength(310));
        AddRows(DashboardHeroLayout, GridLength.Auto, GridLength.Auto);
        var lastUpdatedText = new TextBlock();
        _bindings.Connect(164, lastUpdatedText);
        // The hero's first column stacks the last-update caption, its value, and the empty-vault
        // panel made earlier.
        DashboardHeroLayout.Children.Add(Stack(8, Caption("Posljednja izmjena"), lastUpdatedText, emptyVaultPanel));
        DashboardSecuritySummary = new Grid();
        var summaryScoreText = Value();
        // Minimum stays at its default of 0, so a score of 73 fills 73 percent of the bar; values
        // outside 0 to 100 are held to that range by the control.
        var summaryScoreBar = new ProgressBar { Maximum = 100 };
        var summaryStatusText = new TextBlock();
        var summaryCompromisedText = new TextBlock();
        var summaryReusedText = new TextBlock();
        var summaryWeakText = new TextBlock();
        _bindings.Connect(177, summaryScoreText);
        _bindings.Connect(176, summaryScoreBar);
        _bindings.Connect(175, summaryStatusText);
        _bindings.Connect(146, summaryCompromisedText);
        _bindings.Connect(147, summaryReusedText);
        _bindings.Connect(148, summaryWeakText);
        var summaryCard = new Border();
        // One card holds the score, its bar and status, then caption-and-value pairs for
        // compromised, reused and weak counts.
        FillCard(summaryCard, Caption("Sigurnosna ocjena"), summaryScoreText, summaryScoreBar, summaryStatusText,
            Caption("Kompromitovane lozinke"), summaryCompromisedText,
            Caption("Ponovljene lozinke"), summaryReusedText,
            Caption("Slabe lozinke"), summaryWeakText);
        DashboardSecuritySummary.Children.Add(summaryCard);
        Grid.SetColumn(DashboardSecuritySummary, 1);
        DashboardHeroLayout.Children.Add(DashboardSecuritySummary);

        dashboardSection.Children.Add(DashboardHeroLayout);
        dashboardSection.Children.Add(DashboardMetricsGrid);
        dashboardSection.Children.Add(DashboardColumnsGrid);

        // Stretching in the header's star column lets the box widen with the window, but never
        // past 520 pixels.
        VaultSearchBox = new AutoSuggestBox
        {
            PlaceholderText = LanguageManager.Text("Pretraži trezor"),
            QueryIcon = new SymbolIcon(Symbol.Find),
            MaxWidth = 520,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        // No query handler is attached here; the box is reached only through id 183 and the
        // VaultSearchBox field.
        _bindings.Connect(183, VaultSearchBox);
        WorkspaceActionsPanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        Grid.SetColumn(WorkspaceActionsPanel, 1);
        WorkspaceHeaderGrid.Children.Add(VaultSearchBox);
        WorkspaceHeaderGrid.Children.Add(WorkspaceActionsPanel);

        QuickSectionSelector = new Border();
        // The quick buttons carry the same tags as the matching navigation items, so "all",
        // "favorites" and "tags" name a section the same way in both places.
        AllItemsQuickButton = new ToggleButton { Tag = "all", Content = LanguageManager.Text("Sve") };
        AllItemsQuickButton.Click += QuickSectionButton_OnClick;
        FavoritesQuickButton = new ToggleButton { Tag = "favorites", Content = LanguageManager.Text("Omiljeno") };
        FavoritesQuickButton.Click += QuickSectionButton_OnClick;
        TagsQuickButton = new ToggleButton { Tag = "tags", Content = LanguageManager.Text("Oznake") };
        TagsQuickButton.Click += QuickSectionButton_OnClick;
        // Each ToggleButton flips its own IsChecked when clicked; nothing in this method keeps the
        // three mutually exclusive.
        var quickSectionPanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        quickSectionPanel.Children.Add(AllItemsQuickButton);
        quickSectionPanel.Children.Add(FavoritesQuickButton);
        quickSectionPanel.Children.Add(TagsQuickButton);
        QuickSectionSelector.Child = quickSectionPanel;
        // Row 1 spanning both columns puts the selector under the search box and the actions.
        Grid.SetRow(QuickSectionSelector, 1);
        Grid.SetColumnSpan(QuickSectionSelector, 2);
        WorkspaceHeaderGrid.Children.Add(QuickSectionSelector);

        // The import label's text is set here, whereas the new-item label is left empty and
        // connected under id 217.
        ImportWinScpButtonLabel = new TextBlock { Text = LanguageManager.Text("Uvoz iz WinSCP-a") };
        // Only the label is kept as a field. The button itself is reachable only through
        // WorkspaceActionsPanel. The size handler hides the labels, so each button has an icon.
        var importWinScpButton = new Button { Content = IconLabel("\uE8B5", ImportWinScpButtonLabel) };
        importWinScpButton.Click += ImportWinScpButton_OnClick;
        NewItemButtonLabel = new TextBlock();
        // The accent style is looked up from the application's resources like the other styles, so
        // a missing key fails here when the layout is built.
        var newItemButton = new Button { Content = IconLabel("\uE710", NewItemButtonLabel), Style = Resource<Style>("AccentButtonStyle") };
        newItemButton.Click += NewItemButton_OnClick;
        PasswordGeneratorButtonLabel = new TextBlock { Text = LanguageManager.Text("Generator lozinki") };
        // The generator button has no Click handler; it opens through its Flyout property, which
        // is set once the flyout is filled.
        PasswordGeneratorButton = new Button { Content = IconLabel("\uE8D7", PasswordGeneratorButtonLabel) };
        // Refresh, lock and settings show only an icon, so their names reach the user through the
        // tooltips.
        RefreshVaultButton = new Button { Content = new SymbolIcon(Symbol.Refresh) };
        ToolTipService.SetToolTip(RefreshVaultButton, LanguageManager.Text("Osvježi"));
        RefreshVaultButton.Click += RefreshVaultButton_OnClick;
        var licenseButton = new Button { Content = LanguageManager.Text("Licenca") };
        licenseButton.Click += LicenseButton_OnClick;
        var lockButton = new Button { Content = new SymbolIcon(Symbol.Permissions) };
        ToolTipService.SetToolTip(lockButton, LanguageManager.Text("Zaključaj"));
        lockButton.Click += LockButton_OnClick;
        var settingsButton = new Button { Content = new SymbolIcon(Symbol.Setting) };
        ToolTipService.SetToolTip(settingsButton, LanguageManager.Text("Postavke"));
        settingsButton.Click += SettingsButton_OnClick;
        _bindings.Connect(184, importWinScpButton);
        _bindings.Connect(188, newItemButton);
        _bindings.Connect(217, NewItemButtonLabel);
        _bindings.Connect(190, licenseButton);
        // The children appear left to right in this order at the header's right edge.
        WorkspaceActionsPanel.Children.Add(importWinScpButton);
        WorkspaceActionsPanel.Children.Add(newItemButton);
        WorkspaceActionsPanel.Children.Add(PasswordGeneratorButton);
        WorkspaceActionsPanel.Children.Add(RefreshVaultButton);
        WorkspaceActionsPanel.Children.Add(licenseButton);
        WorkspaceActionsPanel.Children.Add(lockButton);
        WorkspaceActionsPanel.Children.Add(settingsButton);

        PasswordGeneratorFlyout = new Flyout();
        GeneratorStrengthCard = new Border { Padding = new Thickness(12, 8, 12, 8), CornerRadius = new CornerRadius(6) };
        GeneratorStrengthLabel = new TextBlock();
        GeneratorStrengthCard.Child = GeneratorStrengthLabel;
        // The error bar cannot be closed by the user and starts closed, so it is opened and closed
        // only by code.
        GeneratorErrorInfoBar = new InfoBar { IsOpen = false, IsClosable = false, Severity = InfoBarSeverity.Error };
        // A monospaced font gives every character the same width, and selection is enabled so the
        // user can copy part of the result by hand.
        var generatedPasswordText = new TextBlock
        {
            IsTextSelectionEnabled = true,
            TextWrapping = TextWrapping.Wrap,
            FontFamily = new FontFamily("Cascadia Mono"),
            FontSize = 18
        };
        _bindings.Connect(219, generatedPasswordText);
        // Each count slider starts at one character of its kind, out of the default length of 24;
        // its Tag names the kind for the shared handler.
        GeneratorSymbolCountText = new TextBlock { Text = "1" };
        // Each count slider runs from 0 to 24 in whole steps and starts at 1; its Tag ("symbols",
        // "digits" or "uppercase") is what the shared ValueChanged handler reads.
        GeneratorSymbolCountSlider = CountSlider("symbols", "Broj simbola");
        GeneratorSymbolCountSlider.ValueChanged += GeneratorCountSlider_OnValueChanged;
        GeneratorDigitCountText = new TextBlock { Text = "1" };
        GeneratorDigitCountSlider = CountSlider("digits", "Broj znamenki");
        GeneratorDigitCountSlider.ValueChanged += GeneratorCountSlider_OnValueChanged;
        GeneratorUppercaseCountText = new TextBlock { Text = "1" };
        GeneratorUppercaseCountSlider = CountSlider("uppercase", "Broj velikih slova");
        GeneratorUppercaseCountSlider.ValueChanged += GeneratorCountSlider_OnValueChanged;
        // The Tags are PasswordCharacterCountMode names; "at least" is the page's starting mode.
        GeneratorMinimumModeButton = new ToggleButton { Tag = "Minimum", Content = LanguageManager.Text("Najmanje"), IsChecked = true };
        GeneratorMinimumModeButton.Click += GeneratorCountModeButton_OnClick;
        GeneratorExactModeButton = new ToggleButton { Tag = "Exact", Content = LanguageManager.Text("Tačno") };
        GeneratorExactModeButton.Click += GeneratorCountModeButton_OnClick;
        // Each box starts checked and reports through Click, which fires on a user's click or key
        // press but not when code sets IsChecked, so changes made by code do not call the handler.
        GeneratorLowercaseBox = new CheckBox { Content = LanguageManager.Text("Mala slova (a-z)"), IsChecked = true };
        GeneratorLowercaseBox.Click += GeneratorOption_OnChanged;
        GeneratorUppercaseBox = new CheckBox { Content = LanguageManager.Text("Velika slova (A-Z)"), IsChecked = true };
        GeneratorUppercaseBox.Click += GeneratorOption_OnChanged;
        GeneratorDigitsBox = new CheckBox { Content = LanguageManager.Text("Znamenke (0-9)"), IsChecked = true };
        GeneratorDigitsBox.Click += GeneratorOption_OnChanged;
        GeneratorSymbolsBox = new CheckBox { Content = LanguageManager.Text("Simboli (!@#$)"), IsChecked = true };
        GeneratorSymbolsBox.Click += GeneratorOption_OnChanged;
        // The slider and the number box show the same length, both range from 8 to 128 and both
        // start at 24; keeping them in step is left to their ValueChanged handlers.
        GeneratorLengthSlider = new Slider { Header = LanguageManager.Text("Dužina lozinke"), Minimum = 8, Maximum = 128, StepFrequency = 1, Value = 24 };
        GeneratorLengthSlider.ValueChanged += GeneratorLengthSlider_OnValueChanged;
        GeneratorLengthBox = new NumberBox { Minimum = 8, Maximum = 128, Value = 24, SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact };
        GeneratorLengthBox.ValueChanged += GeneratorLengthBox_OnValueChanged;
        var generatePasswordButton = new Button { Content = LanguageManager.Text("Generiraj") };
        generatePasswordButton.Click += GeneratePasswordButton_OnClick;
        CopyGeneratedPasswordButton = new Button { Content = LanguageManager.Text("Kopiraj") };
        CopyGeneratedPasswordButton.Click += CopyGeneratedPasswordButton_OnClick;
        var closePasswordGeneratorButton = new Button { Content = LanguageManager.Text("Zatvori") };
        closePasswordGeneratorButton.Click += ClosePasswordGeneratorButton_OnClick;

        // A fixed width of 360 keeps the flyout the same size whatever the password length; the
        // children are added in the order they appear, top to bottom.
        var generatorPanel = new StackPanel { Spacing = 8, Width = 360 };
        generatorPanel.Children.Add(Heading("Generator lozinki"));
        generatorPanel.Children.Add(generatedPasswordText);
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
        // Assigning Flyout makes the button open the panel by itself when clicked, which is why
        // the button needs no handler.
        PasswordGeneratorButton.Flyout = PasswordGeneratorFlyout;

        // The busy overlay covers the whole workspace, above everything else.
        var busyRing = new ProgressRing { Width = 48, Height = 48 };
        // The overlay starts collapsed; as the last child of the workspace grid, with four rows
        // spanned, it is drawn over every other child.
        var busyOverlay = new Grid { Background = Resource<Brush>("SmokeFillColorDefaultBrush"), Visibility = Visibility.Collapsed };
        busyOverlay.Children.Add(busyRing);
        Grid.SetRowSpan(busyOverlay, 4);
        _bindings.Connect(79, busyOverlay);
        _bindings.Connect(80, busyRing);
        WorkspaceGrid.Children.Add(busyOverlay);

        ShellNavigation.Content = WorkspaceGrid;
        // The navigation view becomes the page's only content, with the workspace grid inside it.
        Content = ShellNavigation;
        // Selecting home is left to the end; if SelectionChanged is raised for it, the handler
        // finds every section and field already built.
        ShellNavigation.SelectedItem = homeItem;
    }

    /// <summary>
    /// GridLength is a struct, so each use of this shared one-star value is copied into the
    /// definition it sets.
    /// </summary>
    private static readonly GridLength Star = new(1, GridUnitType.Star);

    /// <summary>
    /// Looks the key up in the application's resources and casts the entry; the cast throws
    /// InvalidCastException if the entry is not a T.
    /// </summary>
    private static T Resource<T>(string key) => (T)Microsoft.UI.Xaml.Application.Current.Resources[key];

    /// <summary>
    /// The label is localized while the tag stays as given, so selection handlers can compare tags
    /// whatever the display language.
    /// </summary>
    private static NavigationViewItem NavigationItem(string label, string tag, Symbol symbol) =>
        new() { Content = LanguageManager.Text(label), Tag = tag, Icon = new SymbolIcon(symbol) };

    /// <summary>
    /// Definitions are appended, never replaced: calling it twice on a grid doubles its columns,
    /// and calling it with no widths adds none.
    /// </summary>
    private static void AddColumns(Grid grid, params GridLength[] widths)
    {
        foreach (var width in widths)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = width });
        }
    }

    /// <summary>
    /// Like AddColumns, it only appends; the row order is the order of the arguments.
    /// </summary>
    private static void AddRows(Grid grid, params GridLength[] heights)
    {
        foreach (var height in heights)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = height });
        }
    }

    /// <summary>
    /// Children are added in argument order; an element may have only one parent, so passing one
    /// already in another panel throws.
    /// </summary>
    private static StackPanel Stack(double spacing, params UIElement[] children)
    {
        var panel = new StackPanel { Spacing = spacing };
        foreach (var child in children)
        {
            panel.Children.Add(child);
        }
        return panel;
    }

    /// <summary>
    /// Captions are localized, use the caption style and wrap, so long messages break into lines
    /// instead of being cut off.
    /// </summary>
    private static TextBlock Caption(string text) =>
        new() { Text = LanguageManager.Text(text), Style = Resource<Style>("CaptionTextBlockStyle"), TextWrapping = TextWrapping.Wrap };

    /// <summary>
    /// Headings are localized and use the subtitle style but, unlike captions, do not wrap.
    /// </summary>
    private static TextBlock Heading(string text) =>
        new() { Text = LanguageManager.Text(text), Style = Resource<Style>("SubtitleTextBlockStyle") };

    /// <summary>
    /// Returns a title-styled block with no text; its content comes only from the binding it is
    /// connected to.
    /// </summary>
    private static TextBlock Value() => new() { Style = Resource<Style>("TitleTextBlockStyle") };

    /// <summary>
    /// Replaces the card's child with a stack of the given elements and applies the shared padding,
    /// corners, border and theme brushes.
    /// </summary>
    private static void FillCard(Border card, params UIElement[] children)
    {
        card.Child = Stack(4, children);
        card.Padding = new Thickness(16);
        card.CornerRadius = new CornerRadius(8);
        card.BorderThickness = new Thickness(1);
        card.Background = Resource<Brush>("CardBackgroundFillColorDefaultBrush");
        card.BorderBrush = Resource<Brush>("CardStrokeColorDefaultBrush");
    }

    /// <summary>
    /// Each item is displayed by its Label property, and the box stretches to fill its grid cell.
    /// </summary>
    private static ComboBox FilterBox(string header) =>
        new() { Header = LanguageManager.Text(header), DisplayMemberPath = "Label", HorizontalAlignment = HorizontalAlignment.Stretch };

    /// <summary>
    /// Every count slider starts at 1 within 0 to 24; the kind goes in Tag for the shared handler.
    /// </summary>
    private static Slider CountSlider(string kind, string header) =>
        new() { Tag = kind, Header = LanguageManager.Text(header), Minimum = 0, Maximum = 24, StepFrequency = 1, Value = 1 };

    /// <summary>
    /// The label is passed in rather than created here so the caller can keep a reference to it and
    /// change its text or visibility later.
    /// </summary>
    private static StackPanel IconLabel(string glyph, TextBlock label)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        panel.Children.Add(new FontIcon { Glyph = glyph, FontSize = 16 });
        panel.Children.Add(label);
        return panel;
    }
}
