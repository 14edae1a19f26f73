/*
 * Keeps the controls of a page in step with its view model, and carries picks from five selectors
 * and text from one search box back to that view model. Connect stores each element under its
 * connection id, and SetDataRoot picks the page. Initialize or Update then runs one full pass that
 * writes every value and subscribes to the view model's PropertyChanged. After that, each change
 * notice reruns the pass with DATA_CHANGED, which rewrites labels, counts, flags, visibilities and
 * selections but leaves every ItemsSource as it was. A nested tracker holds the subscription and
 * the property callbacks and reaches this object only through a weak reference.
 */
using Microsoft.UI.Xaml.Controls;
using WinRT;

namespace Pritabex.App;

public sealed partial class MainPage : Page
{
    private partial class PageBindings : global::Microsoft.UI.Xaml.Markup.IComponentConnector, IMainPage_Bindings {
        /// <summary>
        /// The page whose ViewModel every pass reads. Only SetDataRoot sets it. While it is null,
        /// Update_ writes nothing and both two-way handlers return at once.
        /// </summary>
        private global::Pritabex.App.MainPage dataRoot;
        /// <summary>
        /// Becomes true only after a full Update pass has finished, and StopTracking clears it.
        /// Initialize checks it to skip a second full pass. Both two-way handlers check it too, so
        /// selection and text changes raised while the first pass is still assigning values are not
        /// written back to the view model.
        /// </summary>
        private bool initialized = false;
        /// <summary>
        /// Bit 31 is the sign bit of an int, so this value is int.MinValue. A phase with this bit
        /// marks a full pass. Every mask in this class includes it, so such a pass writes every
        /// target, collections included.
        /// </summary>
        private const int NOT_PHASED = (1 << 31);
        /// <summary>
        /// Bit 30, value 1073741824, is the phase used after a PropertyChanged notice. It is in the
        /// scalar mask but not in the collection mask. For example, DATA_CHANGED &amp; (1 |
        /// NOT_PHASED) is 0, so that pass skips every ItemsSource assignment.
        /// </summary>
        private const int DATA_CHANGED = (1 << 30);

        /// <summary>
        /// Each element field stays null until Connect receives its id. Several fields take more
        /// than one binding in each pass: categoryGrid and deviceList each take an ItemsSource and
        /// a Visibility.
        /// </summary>
        private global::Microsoft.UI.Xaml.UIElement busyOverlay;
        private global::Microsoft.UI.Xaml.Controls.ProgressRing busyRing;
        private global::Microsoft.UI.Xaml.UIElement dashboardSection;
        private global::Microsoft.UI.Xaml.UIElement itemsSection;
        private global::Microsoft.UI.Xaml.UIElement securitySection;
        private global::Microsoft.UI.Xaml.UIElement devicesSection;
        private global::Microsoft.UI.Xaml.UIElement categoriesSection;
        private global::Microsoft.UI.Xaml.UIElement bucketsSection;
        private global::Microsoft.UI.Xaml.Controls.ItemsControl bucketList;
        private global::Microsoft.UI.Xaml.UIElement emptyCategoryPanel;
        private global::Microsoft.UI.Xaml.Controls.ItemsControl categoryGrid;
        private global::Microsoft.UI.Xaml.UIElement deviceEmptyText;
        private global::Microsoft.UI.Xaml.Controls.ItemsControl deviceList;
        private global::Microsoft.UI.Xaml.UIElement weakBlock;
        private global::Microsoft.UI.Xaml.UIElement reusedBlock;
        private global::Microsoft.UI.Xaml.UIElement localEmptyText;
        private global::Microsoft.UI.Xaml.UIElement noPasswordsText;
        private global::Microsoft.UI.Xaml.UIElement compromisedNotScannedText;
        private global::Microsoft.UI.Xaml.UIElement compromisedBlock;
        private global::Microsoft.UI.Xaml.UIElement compromisedEmptyText;
        private global::Microsoft.UI.Xaml.Controls.ItemsControl compromisedPasswordList;
        private global::Microsoft.UI.Xaml.Controls.ItemsControl reusedPasswordList;
        private global::Microsoft.UI.Xaml.Controls.ItemsControl weakPasswordList;
        private global::Microsoft.UI.Xaml.Controls.TextBlock compromisedStatusText;
        private global::Microsoft.UI.Xaml.Controls.TextBlock reusedCountText;
        private global::Microsoft.UI.Xaml.Controls.TextBlock weakCountText;
        private global::Microsoft.UI.Xaml.Controls.TextBlock securityScoreText;
        private global::Microsoft.UI.Xaml.Controls.TextBlock securityStatusText;
        private global::Microsoft.UI.Xaml.Controls.TextBlock securityFieldsText;
        /// <summary>
        /// Takes three bindings in turn: the BucketCategoryChoices list as items, the
        /// SelectedBucketCategory pick and a Visibility. Its SelectedItem is also watched, so a
        /// pick made by the user flows back to the view model.
        /// </summary>
        private global::Microsoft.UI.Xaml.Controls.Primitives.Selector bucketCategoryComboBox;
        private global::Microsoft.UI.Xaml.Controls.ItemsControl tagFilterBox;
        private global::Microsoft.UI.Xaml.Controls.TextBlock itemsCountText;
        private global::Microsoft.UI.Xaml.UIElement emptyResultsPanel;
        /// <summary>
        /// vaultGrid and vaultList receive the same collection instance. Each gets its own
        /// visibility value, ItemsGridVisibility for the grid and ItemsListVisibility for the list.
        /// </summary>
        private global::Microsoft.UI.Xaml.Controls.ItemsControl vaultGrid;
        private global::Microsoft.UI.Xaml.Controls.ItemsControl vaultList;
        private global::Microsoft.UI.Xaml.Controls.ItemsControl serverGroupList;
        private global::Microsoft.UI.Xaml.Controls.TextBlock emptyStateTitleText;
        private global::Microsoft.UI.Xaml.Controls.TextBlock emptyStateDescriptionText;
        /// <summary>
        /// Bound three ways: its Content comes from NewItemButtonText, and its IsEnabled and
        /// Visibility come from the same two values that drive newItemButton.
        /// </summary>
        private global::Microsoft.UI.Xaml.Controls.Button emptyResultsNewItemButton;
        private global::Microsoft.UI.Xaml.Controls.Primitives.Selector vaultViewModeBox;
        private global::Microsoft.UI.Xaml.Controls.Primitives.Selector vaultSortBox;
        private global::Microsoft.UI.Xaml.Controls.Primitives.Selector vaultTypeFilterBox;
        private global::Microsoft.UI.Xaml.Controls.Primitives.Selector vaultSecurityFilterBox;
        private global::Microsoft.UI.Xaml.Controls.TextBlock summaryCompromisedText;
        private global::Microsoft.UI.Xaml.Controls.TextBlock summaryReusedText;
        private global::Microsoft.UI.Xaml.Controls.TextBlock summaryWeakText;
        private global::Microsoft.UI.Xaml.UIElement frequentLoginsEmptyText;
        private global::Microsoft.UI.Xaml.Controls.ItemsControl frequentLoginList;
        private global::Microsoft.UI.Xaml.UIElement emptyVaultPanel;
        private global::Microsoft.UI.Xaml.Controls.ItemsControl recentItemsGrid;
        private global::Microsoft.UI.Xaml.Controls.TextBlock lastUpdatedText;
        private global::Microsoft.UI.Xaml.Controls.TextBlock pairedDeviceCountText;
        private global::Microsoft.UI.Xaml.Controls.TextBlock categoryCountText;
        private global::Microsoft.UI.Xaml.Controls.TextBlock favoriteItemsText;
        private global::Microsoft.UI.Xaml.Controls.TextBlock totalItemsText;
        private global::Microsoft.UI.Xaml.Controls.TextBlock summaryStatusText;
        /// <summary>
        /// Fed from SecurityScore, an int, while the score texts beside it come from the separate
        /// SecurityScoreDisplay string, so the bar and the texts have different sources.
        /// </summary>
        private global::Microsoft.UI.Xaml.Controls.Primitives.RangeBase summaryScoreBar;
        private global::Microsoft.UI.Xaml.Controls.TextBlock summaryScoreText;
        private global::Microsoft.UI.Xaml.Controls.TextBlock sectionTitleText;
        private global::Microsoft.UI.Xaml.Controls.TextBlock sectionDescriptionText;
        /// <summary>
        /// The only text field with flow in both directions. Each scalar pass writes SearchText
        /// into its Text, and a Text callback sends the box's text back to SearchText.
        /// </summary>
        private global::Microsoft.UI.Xaml.Controls.AutoSuggestBox vaultSearchBox;
        /// <summary>
        /// Typed as Control, which carries IsEnabled, because this element takes both an enabled
        /// flag and a Visibility.
        /// </summary>
        private global::Microsoft.UI.Xaml.Controls.Control importWinScpButton;
        private global::Microsoft.UI.Xaml.Controls.Control newItemButton;
        private global::Microsoft.UI.Xaml.UIElement licenseButton;
        private global::Microsoft.UI.Xaml.Controls.TextBlock newItemButtonLabel;
        private global::Microsoft.UI.Xaml.Controls.TextBlock generatedPasswordText;

        /// <summary>
        /// Owns the view-model subscription and the property callbacks. It is created once in the
        /// constructor and kept for the life of this object, while it refers back to this object
        /// only weakly.
        /// </summary>
        private PageBindingsTracking bindingsTracking;

        public PageBindings()
        {
            // Passing this lets the tracker call Update_ViewModel and the two-way handlers.
            // Because the tracker keeps only a weak reference, a view model that lives longer than
            // the page does not keep these bindings alive through its PropertyChanged handler.
            this.bindingsTracking = new PageBindingsTracking(this);
        }

        // IComponentConnector

        public void Connect(int connectionId, global::System.Object target)
        {
            // Maps each connection id to one field, converting target with As<T> to that field's
            // type. Ids with no case, such as 88 or 91, go to default and are ignored. A repeated
            // id overwrites the field with the new target.
            switch (connectionId)
            {
                case 79: this.busyOverlay = target.As<global::Microsoft.UI.Xaml.UIElement>(); break;
                case 80: this.busyRing = target.As<global::Microsoft.UI.Xaml.Controls.ProgressRing>(); break;
                case 81: this.dashboardSection = target.As<global::Microsoft.UI.Xaml.UIElement>(); break;
                case 82: this.itemsSection = target.As<global::Microsoft.UI.Xaml.UIElement>(); break;
                case 83: this.securitySection = target.As<global::Microsoft.UI.Xaml.UIElement>(); break;
                case 84: this.devicesSection = target.As<global::Microsoft.UI.Xaml.UIElement>(); break;
                case 85: this.categoriesSection = target.As<global::Microsoft.UI.Xaml.UIElement>(); break;
                case 86: this.bucketsSection = target.As<global::Microsoft.UI.Xaml.UIElement>(); break;
                case 87: this.bucketList = target.As<global::Microsoft.UI.Xaml.Controls.ItemsControl>(); break;
                case 89: this.emptyCategoryPanel = target.As<global::Microsoft.UI.Xaml.UIElement>(); break;
                case 90: this.categoryGrid = target.As<global::Microsoft.UI.Xaml.Controls.ItemsControl>(); break;
                case 92: this.deviceEmptyText = target.As<global::Microsoft.UI.Xaml.UIElement>(); break;
                case 93: this.deviceList = target.As<global::Microsoft.UI.Xaml.Controls.ItemsControl>(); break;
                case 100: this.weakBlock = target.As<global::Microsoft.UI.Xaml.UIElement>(); break;
                case 101: this.reusedBlock = target.As<global::Microsoft.UI.Xaml.UIElement>(); break;
                case 102: this.localEmptyText = target.As<global::Microsoft.UI.Xaml.UIElement>(); break;
                case 103: this.noPasswordsText = target.As<global::Microsoft.UI.Xaml.UIElement>(); break;
                case 104: this.compromisedNotScannedText = target.As<global::Microsoft.UI.Xaml.UIElement>(); break;
                case 106: this.compromisedBlock = target.As<global::Microsoft.UI.Xaml.UIElement>(); break;
                case 107: this.compromisedEmptyText = target.As<global::Microsoft.UI.Xaml.UIElement>(); break;
                case 108: this.compromisedPasswordList = target.As<global::Microsoft.UI.Xaml.Controls.ItemsControl>(); break;
                case 111: this.reusedPasswordList = target.As<global::Microsoft.UI.Xaml.Controls.ItemsControl>(); break;
                case 112: this.weakPasswordList = target.As<global::Microsoft.UI.Xaml.Controls.ItemsControl>(); break;
                case 117: this.compromisedStatusText = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(); break;
                case 118: this.reusedCountText = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(); break;
                case 119: this.weakCountText = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(); break;
                case 120: this.securityScoreText = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(); break;
                case 121: this.securityStatusText = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(); break;
                case 122: this.securityFieldsText = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(); break;
                // Each selector case registers a SelectedItem callback as soon as the element is
                // known, so user picks can reach the view model whenever initialized is true.
                // Connecting the same id a second time registers another callback.
                case 123:
                    this.bucketCategoryComboBox = target.As<global::Microsoft.UI.Xaml.Controls.Primitives.Selector>();
                    this.bindingsTracking.RegisterTwoWayListener_SelectedItem(this.bucketCategoryComboBox);
                    break;
                case 124: this.tagFilterBox = target.As<global::Microsoft.UI.Xaml.Controls.ItemsControl>(); break;
                case 126: this.itemsCountText = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(); break;
                case 127: this.emptyResultsPanel = target.As<global::Microsoft.UI.Xaml.UIElement>(); break;
                case 128: this.vaultGrid = target.As<global::Microsoft.UI.Xaml.Controls.ItemsControl>(); break;
                case 129: this.vaultList = target.As<global::Microsoft.UI.Xaml.Controls.ItemsControl>(); break;
                case 130: this.serverGroupList = target.As<global::Microsoft.UI.Xaml.Controls.ItemsControl>(); break;
                case 131: this.emptyStateTitleText = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(); break;
                case 132: this.emptyStateDescriptionText = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(); break;
                case 133: this.emptyResultsNewItemButton = target.As<global::Microsoft.UI.Xaml.Controls.Button>(); break;
                case 134:
                    this.vaultViewModeBox = target.As<global::Microsoft.UI.Xaml.Controls.Primitives.Selector>();
                    this.bindingsTracking.RegisterTwoWayListener_SelectedItem(this.vaultViewModeBox);
                    break;
                case 135:
                    this.vaultSortBox = target.As<global::Microsoft.UI.Xaml.Controls.Primitives.Selector>();
                    this.bindingsTracking.RegisterTwoWayListener_SelectedItem(this.vaultSortBox);
                    break;
                case 136:
                    this.vaultTypeFilterBox = target.As<global::Microsoft.UI.Xaml.Controls.Primitives.Selector>();
                    this.bindingsTracking.RegisterTwoWayListener_SelectedItem(this.vaultTypeFilterBox);
                    break;
                case 137:
                    this.vaultSecurityFilterBox = target.As<global::Microsoft.UI.Xaml.Controls.Primitives.Selector>();
                    this.bindingsTracking.RegisterTwoWayListener_SelectedItem(this.vaultSecurityFilterBox);
                    break;
                case 146: this.summaryCompromisedText = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(); break;
                case 147: this.summaryReusedText = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(); break;
                case 148: this.summaryWeakText = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(); break;
                case 149: this.frequentLoginsEmptyText = target.As<global::Microsoft.UI.Xaml.UIElement>(); break;
                case 150: this.frequentLoginList = target.As<global::Microsoft.UI.Xaml.Controls.ItemsControl>(); break;
                case 161: this.emptyVaultPanel = target.As<global::Microsoft.UI.Xaml.UIElement>(); break;
                case 162: this.recentItemsGrid = target.As<global::Microsoft.UI.Xaml.Controls.ItemsControl>(); break;
                case 164: this.lastUpdatedText = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(); break;
                case 169: this.pairedDeviceCountText = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(); break;
                case 170: this.categoryCountText = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(); break;
                case 171: this.favoriteItemsText = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(); break;
                case 172: this.totalItemsText = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(); break;
                case 175: this.summaryStatusText = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(); break;
                case 176: this.summaryScoreBar = target.As<global::Microsoft.UI.Xaml.Controls.Primitives.RangeBase>(); break;
                case 177: this.summaryScoreText = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(); break;
                case 181: this.sectionTitleText = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(); break;
                case 182: this.sectionDescriptionText = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(); break;
                // The search box registers a Text callback instead of a SelectedItem callback. Its
                // handler reads vaultSearchBox from the field rather than from the sender, so the
                // field must be set here before that callback fires.
                case 183:
                    this.vaultSearchBox = target.As<global::Microsoft.UI.Xaml.Controls.AutoSuggestBox>();
                    this.bindingsTracking.RegisterTwoWayListener_SearchText(this.vaultSearchBox);
                    break;
                case 184: this.importWinScpButton = target.As<global::Microsoft.UI.Xaml.Controls.Control>(); break;
                case 188: this.newItemButton = target.As<global::Microsoft.UI.Xaml.Controls.Control>(); break;
                case 190: this.licenseButton = target.As<global::Microsoft.UI.Xaml.UIElement>(); break;
                case 217: this.newItemButtonLabel = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(); break;
                case 219: this.generatedPasswordText = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(); break;
                // An unknown id leaves every field as it was.
                default: break;
            }
        }

        /// <summary>
        /// No element here has a nested connector of its own, so every id gets null.
        /// </summary>
        public global::Microsoft.UI.Xaml.Markup.IComponentConnector GetBindingConnector(int connectionId, object target)
        {
            return null;
        }

        // IMainPage_Bindings

        public void Initialize()
        {
            // A second call after a full pass does nothing. Once StopTracking has cleared the
            // flag, the next call runs the full pass again.
            if (!initialized)
            {
                Update();
            }
        }

        public void Update()
        {
            // Update_ receives dataRoot, which is null until SetDataRoot succeeds. In that case
            // the pass writes nothing, yet initialized still becomes true on the next line.
            this.Update_(dataRoot, NOT_PHASED);
            // The flag is set after the pass rather than before it. On the first pass, the
            // callbacks raised by the pass's own SelectedItem and Text assignments therefore find
            // initialized false and are dropped.
            initialized = true;
        }

        /// <summary>
        /// Unsubscribes from the view model and clears initialized. The SelectedItem and Text
        /// callbacks registered in Connect stay attached, but while initialized is false their
        /// handlers return at once, until the next full pass finishes.
        /// </summary>
        public void StopTracking()
        {
            bindingsTracking.ReleaseAllListeners();
            initialized = false;
        }

        /// <summary>
        /// Every id leads to an ArgumentException.
        /// </summary>
        public void DisconnectUnloadedObject(int connectionId)
        {
            throw new global::System.ArgumentException("No unloadable elements to disconnect.");
        }

        /// <summary>
        /// Drops the current subscription first, so even a null root leaves no listener behind. A
        /// null root returns false and keeps the old dataRoot. A non-null root is converted with
        /// As&lt;MainPage&gt;, stored and reported with true. Nothing is written to any control
        /// until Initialize or Update runs.
        /// </summary>
        public bool SetDataRoot(global::System.Object newDataRoot)
        {
            bindingsTracking.ReleaseAllListeners();
            if (newDataRoot != null)
            {
                this.dataRoot = newDataRoot.As<global::Pritabex.App.MainPage>();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Reads ViewModel from the page and runs one pass for it. A null page writes nothing and
        /// leaves the subscription as it was. A page whose ViewModel is null still reaches
        /// Update_ViewModel, which then unsubscribes.
        /// </summary>
        private void Update_(global::Pritabex.App.MainPage obj, int phase)
        {
            if (obj != null)
            {
                Update_ViewModel(obj.ViewModel, phase);
            }
        }

        // Two-way: a pick in a selector goes back to the view model. Each selector holds its own
        // choice type; a null selection (the list being replaced) is not written back.
        private void UpdateTwoWay_SelectedItem(global::Microsoft.UI.Xaml.Controls.Primitives.Selector selector)
        {
            // Returns when no full pass has finished yet, when dataRoot is null, or when its
            // ViewModel is null. The pattern binds viewModel only when both lookups succeed.
            if (!initialized || dataRoot?.ViewModel is not { } viewModel)
            {
                return;
            }
            // The branch depends on the runtime type of the new item, not on which selector fired.
            // This works because each selector is filled with its own choice type. For example,
            // picking a VaultSortChoice in vaultSortBox matches the third case and sets
            // SelectedSort. An item of any other type matches no case.
            switch (selector.SelectedItem)
            {
                case global::Pritabex.App.ViewModels.CategoryFilterChoice choice: viewModel.SelectedBucketCategory = choice; break;
                case global::Pritabex.App.ViewModels.VaultViewModeChoice choice: viewModel.SelectedViewMode = choice; break;
                case global::Pritabex.App.ViewModels.VaultSortChoice choice: viewModel.SelectedSort = choice; break;
                case global::Pritabex.App.ViewModels.VaultTypeFilterChoice choice: viewModel.SelectedTypeFilter = choice; break;
                case global::Pritabex.App.ViewModels.VaultSecurityFilterChoice choice: viewModel.SelectedSecurityFilter = choice; break;
            }
        }

        private void UpdateTwoWay_SearchText()
        {
            if (initialized && dataRoot?.ViewModel is { } viewModel)
            {
                // Reads vaultSearchBox.Text instead of the callback's sender and turns a null Text
                // into an empty string, so SearchText never receives null through this path.
                viewModel.SearchText = this.vaultSearchBox.Text ?? string.Empty;
            }
        }

        /// <summary>
        /// Listens to the view model: any change refreshes the scalar values (DATA_CHANGED leaves
        /// the ItemsSources alone; the collections notify their lists themselves).
        /// </summary>
        private class PageBindingsTracking
        {
            /// <summary>
            /// Weak so that the view model's subscription, which holds this tracker, does not keep
            /// the bindings object alive. Once that object is collected, the next callback finds no
            /// target and unsubscribes.
            /// </summary>
            private readonly global::System.WeakReference<PageBindings> weakRefToBindingObj;
            /// <summary>
            /// The view model currently subscribed to, or null. Comparing each new view model
            /// against it keeps a repeated pass on the same instance from adding a second handler.
            /// </summary>
            private global::Pritabex.App.ViewModels.MainPageViewModel cache_ViewModel = null;

            public PageBindingsTracking(PageBindings obj)
            {
                weakRefToBindingObj = new global::System.WeakReference<PageBindings>(obj);
            }

            /// <summary>
            /// Returns the bindings object while it is still alive. Otherwise it releases the
            /// view-model subscription and returns null, and every caller treats null as a reason
            /// to do nothing.
            /// </summary>
            public PageBindings TryGetBindingObject()
            {
                if (weakRefToBindingObj.TryGetTarget(out var bindingObject))
                {
                    return bindingObject;
                }
                ReleaseAllListeners();
                return null;
            }

            /// <summary>
            /// Passing null unsubscribes from whatever view model is cached and leaves the cache
            /// empty. With nothing cached, the call does nothing.
            /// </summary>
            public void ReleaseAllListeners()
            {
                UpdateChildListeners_ViewModel(null);
            }

            /// <summary>
            /// Every notice triggers the same full scalar refresh, because e.PropertyName is never
            /// read. A notice for one label therefore rewrites all labels, counts, flags,
            /// visibilities and selections. The sender, not dataRoot.ViewModel, is the instance
            /// refreshed, and a sender of any other type is ignored.
            /// </summary>
            public void PropertyChanged_ViewModel(object sender, global::System.ComponentModel.PropertyChangedEventArgs e)
            {
                if (TryGetBindingObject() is { } bindings && sender is global::Pritabex.App.ViewModels.MainPageViewModel obj)
                {
                    bindings.Update_ViewModel(obj, DATA_CHANGED);
                }
            }

            /// <summary>
            /// Keeps at most one subscription. The same instance does nothing. A different instance
            /// first loses the old handler and then gets the new one. Null only unsubscribes. For
            /// example, moving from view model A to view model B removes the handler from A before
            /// adding it to B, so A's later notices no longer reach this page.
            /// </summary>
            public void UpdateChildListeners_ViewModel(global::Pritabex.App.ViewModels.MainPageViewModel obj)
            {
                if (obj != cache_ViewModel)
                {
                    if (cache_ViewModel != null)
                    {
                        // Removing the same method group detaches the handler added below, because
                        // delegates for the same method on the same target compare equal.
                        cache_ViewModel.PropertyChanged -= PropertyChanged_ViewModel;
                        cache_ViewModel = null;
                    }
                    if (obj != null)
                    {
                        cache_ViewModel = obj;
                        obj.PropertyChanged += PropertyChanged_ViewModel;
                    }
                }
            }

            /// <summary>
            /// The lambda looks up the bindings object at each call instead of capturing it, so the
            /// callback holds this tracker but not the bindings. The sender arrives as a
            /// DependencyObject and is cast back to Selector for the handler.
            /// </summary>
            public void RegisterTwoWayListener_SelectedItem(global::Microsoft.UI.Xaml.Controls.Primitives.Selector sourceObject)
            {
                sourceObject.RegisterPropertyChangedCallback(global::Microsoft.UI.Xaml.Controls.Primitives.Selector.SelectedItemProperty,
                    (sender, prop) => TryGetBindingObject()?.UpdateTwoWay_SelectedItem((global::Microsoft.UI.Xaml.Controls.Primitives.Selector)sender));
            }

            /// <summary>
            /// Same pattern as the selector listener, but the handler takes no sender and reads
            /// vaultSearchBox from the bindings object.
            /// </summary>
            public void RegisterTwoWayListener_SearchText(global::Microsoft.UI.Xaml.Controls.AutoSuggestBox sourceObject)
            {
                sourceObject.RegisterPropertyChangedCallback(global::Microsoft.UI.Xaml.Controls.AutoSuggestBox.TextProperty,
                    (sender, prop) => TryGetBindingObject()?.UpdateTwoWay_SearchText());
            }
        }

        /// <summary>
        /// Updates the listener first, so the subscription always follows the view model being
        /// read, then writes the targets in a fixed order. With a null view model, the subscription
        /// is dropped and no target is touched, so every control keeps its last value.
        /// </summary>
        private void Update_ViewModel(global::Pritabex.App.ViewModels.MainPageViewModel obj, int phase)
        {
            bindingsTracking.UpdateChildListeners_ViewModel(obj);
            if (obj != null)
            {
                // Scalar values (visibilities, flags, labels, counts and selections) are written
                // for a phase carrying bit 0, NOT_PHASED or DATA_CHANGED.
                if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                {
                    // Worked check: a full pass has phase NOT_PHASED, and NOT_PHASED & (1 |
                    // NOT_PHASED | DATA_CHANGED) is NOT_PHASED, not 0, so this block runs. A
                    // change pass matches through DATA_CHANGED, so the section visibilities are
                    // refreshed on every notice.
                    Update_ViewModel_BusyVisibility(obj.BusyVisibility, phase);
                    Update_ViewModel_IsBusy(obj.IsBusy, phase);
                    Update_ViewModel_DashboardVisibility(obj.DashboardVisibility, phase);
                    Update_ViewModel_ItemsVisibility(obj.ItemsVisibility, phase);
                    Update_ViewModel_SecurityVisibility(obj.SecurityVisibility, phase);
                    Update_ViewModel_DevicesVisibility(obj.DevicesVisibility, phase);
                    Update_ViewModel_CategoriesVisibility(obj.CategoriesVisibility, phase);
                    Update_ViewModel_BucketsVisibility(obj.BucketsVisibility, phase);
                }
                // The collection mask leaves out DATA_CHANGED: a phase carrying only DATA_CHANGED
                // refreshes labels and visibilities but leaves every
                // ItemsSource as it is. Any phase that resets a collection also refreshes the
                // scalars.
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    // Only a full pass or a phase with bit 0 gets here. Items added to or removed
                    // from VisibleBuckets reach bucketList through the collection's own events. A
                    // new collection instance assigned to the property shows only after the next
                    // full pass.
                    Update_ViewModel_VisibleBuckets(obj.VisibleBuckets, phase);
                }
                if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                {
                    Update_ViewModel_CategoryEmptyVisibility(obj.CategoryEmptyVisibility, phase);
                }
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    // VisibleCategories and CategoryGridVisibility below both target categoryGrid, so the
                    // items are in place before the element is shown or hidden.
                    Update_ViewModel_VisibleCategories(obj.VisibleCategories, phase);
                }
                if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                {
                    Update_ViewModel_CategoryGridVisibility(obj.CategoryGridVisibility, phase);
                    Update_ViewModel_DeviceEmptyVisibility(obj.DeviceEmptyVisibility, phase);
                }
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    // PairedDevices and DeviceListVisibility below share deviceList, in the same
                    // items-first order.
                    Update_ViewModel_PairedDevices(obj.PairedDevices, phase);
                }
                if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                {
                    Update_ViewModel_DeviceListVisibility(obj.DeviceListVisibility, phase);
                    Update_ViewModel_WeakFindingsVisibility(obj.WeakFindingsVisibility, phase);
                    Update_ViewModel_ReusedFindingsVisibility(obj.ReusedFindingsVisibility, phase);
                    Update_ViewModel_LocalSecurityEmptyVisibility(obj.LocalSecurityEmptyVisibility, phase);
                    Update_ViewModel_SecurityNoPasswordsVisibility(obj.SecurityNoPasswordsVisibility, phase);
                    Update_ViewModel_CompromisedNotScannedVisibility(obj.CompromisedNotScannedVisibility, phase);
                    Update_ViewModel_CompromisedFindingsVisibility(obj.CompromisedFindingsVisibility, phase);
                    Update_ViewModel_CompromisedEmptyVisibility(obj.CompromisedEmptyVisibility, phase);
                }
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    Update_ViewModel_CompromisedPasswordFindings(obj.CompromisedPasswordFindings, phase);
                    Update_ViewModel_ReusedPasswordFindings(obj.ReusedPasswordFindings, phase);
                    Update_ViewModel_WeakPasswordFindings(obj.WeakPasswordFindings, phase);
                }
                if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                {
                    Update_ViewModel_CompromisedPasswordStatusLabel(obj.CompromisedPasswordStatusLabel, phase);
                    Update_ViewModel_ReusedPasswordCount(obj.ReusedPasswordCount, phase);
                    Update_ViewModel_WeakPasswordCount(obj.WeakPasswordCount, phase);
                    Update_ViewModel_SecurityScoreDisplay(obj.SecurityScoreDisplay, phase);
                    Update_ViewModel_SecurityStatusLabel(obj.SecurityStatusLabel, phase);
                    Update_ViewModel_SecurityPasswordFieldsLabel(obj.SecurityPasswordFieldsLabel, phase);
                }
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    // BucketCategoryChoices, SelectedBucketCategory and
                    // BucketCategoryFilterVisibility all target bucketCategoryComboBox. The choices must be
                    // assigned before the selection, because a Selector keeps a SelectedItem only
                    // when it is among its items. Applying the selection first could leave the
                    // filter with no choice shown.
                    Update_ViewModel_BucketCategoryChoices(obj.BucketCategoryChoices, phase);
                }
                if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                {
                    // In a change pass only this selection and the filter visibility are
                    // rewritten. The list of choices keeps the instance set by the last full pass.
                    Update_ViewModel_SelectedBucketCategory(obj.SelectedBucketCategory, phase);
                    Update_ViewModel_BucketCategoryFilterVisibility(obj.BucketCategoryFilterVisibility, phase);
                }
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    // AvailableTags and TagFilterVisibility below both target tagFilterBox.
                    Update_ViewModel_AvailableTags(obj.AvailableTags, phase);
                }
                if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                {
                    Update_ViewModel_TagFilterVisibility(obj.TagFilterVisibility, phase);
                    Update_ViewModel_ItemsCountLabel(obj.ItemsCountLabel, phase);
                    Update_ViewModel_EmptyStateVisibility(obj.EmptyStateVisibility, phase);
                }
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    // The vault items go to both the grid and the list before the next block sets
                    // the two visibilities.
                    Update_ViewModel_VisibleItems(obj.VisibleItems, phase);
                }
                if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                {
                    Update_ViewModel_ItemsGridVisibility(obj.ItemsGridVisibility, phase);
                    Update_ViewModel_ItemsListVisibility(obj.ItemsListVisibility, phase);
                }
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    Update_ViewModel_ServerGroups(obj.ServerGroups, phase);
                }
                if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                {
                    Update_ViewModel_ServerGroupsVisibility(obj.ServerGroupsVisibility, phase);
                    Update_ViewModel_EmptyStateTitle(obj.EmptyStateTitle, phase);
                    Update_ViewModel_EmptyStateDescription(obj.EmptyStateDescription, phase);
                    Update_ViewModel_NewItemButtonText(obj.NewItemButtonText, phase);
                    Update_ViewModel_NewItemIsEnabled(obj.NewItemIsEnabled, phase);
                    Update_ViewModel_NewItemVisibility(obj.NewItemVisibility, phase);
                }
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    Update_ViewModel_ViewModeChoices(obj.ViewModeChoices, phase);
                }
                if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                {
                    // Assigning a different selection here raises vaultViewModeBox's SelectedItem
                    // callback. Once initialized is true, that callback writes the same choice
                    // back to SelectedViewMode.
                    Update_ViewModel_SelectedViewMode(obj.SelectedViewMode, phase);
                }
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    Update_ViewModel_SortChoices(obj.SortChoices, phase);
                }
                if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                {
                    Update_ViewModel_SelectedSort(obj.SelectedSort, phase);
                }
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    Update_ViewModel_TypeFilterChoices(obj.TypeFilterChoices, phase);
                }
                if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                {
                    Update_ViewModel_SelectedTypeFilter(obj.SelectedTypeFilter, phase);
                }
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    Update_ViewModel_SecurityFilterChoices(obj.SecurityFilterChoices, phase);
                }
                if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                {
                    Update_ViewModel_SelectedSecurityFilter(obj.SelectedSecurityFilter, phase);
                    Update_ViewModel_FrequentLoginsEmptyVisibility(obj.FrequentLoginsEmptyVisibility, phase);
                }
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    Update_ViewModel_FrequentLogins(obj.FrequentLogins, phase);
                }
                if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                {
                    Update_ViewModel_FrequentLoginsVisibility(obj.FrequentLoginsVisibility, phase);
                }
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    Update_ViewModel_RecentItems(obj.RecentItems, phase);
                }
                if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                {
                    Update_ViewModel_LastUpdatedLabel(obj.LastUpdatedLabel, phase);
                    Update_ViewModel_PairedDeviceCount(obj.PairedDeviceCount, phase);
                    Update_ViewModel_CategoryCount(obj.CategoryCount, phase);
                    Update_ViewModel_FavoriteItemsCount(obj.FavoriteItemsCount, phase);
                    Update_ViewModel_TotalItems(obj.TotalItems, phase);
                    Update_ViewModel_SecurityScore(obj.SecurityScore, phase);
                    Update_ViewModel_SectionTitle(obj.SectionTitle, phase);
                    Update_ViewModel_SectionDescription(obj.SectionDescription, phase);
                    // If the text differs from what the box shows, this assignment raises the
                    // box's Text callback. Once initialized is true, the handler writes that text
                    // back to SearchText.
                    Update_ViewModel_SearchText(obj.SearchText, phase);
                    Update_ViewModel_WinScpImportIsEnabled(obj.WinScpImportIsEnabled, phase);
                    Update_ViewModel_WinScpImportVisibility(obj.WinScpImportVisibility, phase);
                    Update_ViewModel_LicenseButtonVisibility(obj.LicenseButtonVisibility, phase);
                    Update_ViewModel_GeneratedPassword(obj.GeneratedPassword, phase);
                }
            }
        }
        private void Update_ViewModel_BusyVisibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
        {
            // Each setter checks the same mask again, so it writes only for a matching phase even
            // when called on its own. In a DATA_CHANGED pass this check passes for every scalar
            // setter.
            if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
            {
                // busyOverlay takes BusyVisibility, while busyRing takes IsBusy. These are two
                // separate properties, so the overlay's visibility and the ring's activity can
                // differ if the view model returns different values.
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(busyOverlay, obj);
            }
        }
        private void Update_ViewModel_IsBusy(global::System.Boolean obj, int phase)
        {
            if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
            {
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ProgressRing_IsActive(busyRing, obj);
            }
        }
        /// <summary>
        /// The six section visibilities are written one after another, each from its own value.
        /// Whether only one section shows at a time depends entirely on what the view model
        /// returns.
        /// </summary>
        private void Update_ViewModel_DashboardVisibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
        {
            if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
            {
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(dashboardSection, obj);
            }
        }
        private void Update_ViewModel_ItemsVisibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
        {
            if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
            {
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(itemsSection, obj);
            }
        }
        private void Update_ViewModel_SecurityVisibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
        {
            if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
            {
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(securitySection, obj);
            }
        }
        private void Update_ViewModel_DevicesVisibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
        {
            if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
            {
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(devicesSection, obj);
            }
        }
        private void Update_ViewModel_CategoriesVisibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
        {
            if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
            {
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(categoriesSection, obj);
            }
        }
        private void Update_ViewModel_BucketsVisibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
        {
            if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
            {
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(bucketsSection, obj);
            }
        }
        private void Update_ViewModel_VisibleBuckets(global::System.Collections.ObjectModel.ObservableCollection<global::Pritabex.App.ViewModels.BucketPreviewItem> obj, int phase)
        {
            // Collection setters test only bit 0 and NOT_PHASED. For example, a DATA_CHANGED phase
            // gives 0x40000000 & 0x80000001 = 0, so the ItemsSource stays the instance assigned in
            // the last full pass.
            if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
            {
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ItemsControl_ItemsSource(bucketList, obj, null);
            }
        }
        private void Update_ViewModel_CategoryEmptyVisibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
        {
            if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
            {
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(emptyCategoryPanel, obj);
            }
        }
        private void Update_ViewModel_VisibleCategories(global::System.Collections.ObjectModel.ObservableCollection<global::Pritabex.App.ViewModels.CategoryPreviewItem> obj, int phase)
        {
            if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
            {
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ItemsControl_ItemsSource(categoryGrid, obj, null);
            }
        }
        /// <summary>
        /// categoryGrid gets its ItemsSource only in full passes but its Visibility on every
        /// notice. It can therefore be shown or hidden while still holding the collection from the
        /// last full pass. deviceList below behaves the same way.
        /// </summary>
        private void Update_ViewModel_CategoryGridVisibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
        {
            if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
            {
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(categoryGrid, obj);
            }
        }
        private void Update_ViewModel_DeviceEmptyVisibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
        {
            if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
            {
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(deviceEmptyText, obj);
            }
        }
        private void Update_ViewModel_PairedDevices(global::System.Collections.ObjectModel.ObservableCollection<global::Pritabex.App.ViewModels.PairedDevicePreview> obj, int phase)
        {
            if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
            {
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ItemsControl_ItemsSource(deviceList, obj, null);
            }
        }
        private void Update_ViewModel_DeviceListVisibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
        {
            if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
            {
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(deviceList, obj);
            }
        }
        private void Update_ViewModel_WeakFindingsVisibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
        {
            if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
            {
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(weakBlock, obj);
            }
        }
        private void Update_ViewModel_ReusedFindingsVisibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
        {
            if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
            {
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(reusedBlock, obj);
            }
        }
        private void Update_ViewModel_LocalSecurityEmptyVisibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
        {
            if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
            {
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(localEmptyText, obj);
            }
        }
        private void Update_ViewModel_SecurityNoPasswordsVisibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
        {
            if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
            {
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(noPasswordsText, obj);
            }
        }
        /// <summary>
        /// compromisedNotScannedText, compromisedBlock and compromisedEmptyText each get their own
        /// visibility value. This code writes the three values independently and does not require
        /// exactly one of them to be visible.
        /// </summary>
        private void Update_ViewModel_CompromisedNotScannedVisibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
        {
            if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
            {
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(compromisedNotScannedText, obj);
            }
        }
        private void Update_ViewModel_CompromisedFindingsVisibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
        {
            if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
            {
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(compromisedBlock, obj);
            }
        }
        private void Update_ViewModel_CompromisedEmptyVisibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
        {
            if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
            {
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(compromisedEmptyText, obj);
            }
        }
        private void Update_ViewModel_CompromisedPasswordFindings(global::System.Collections.ObjectModel.ObservableCollection<global::Pritabex.App.ViewModels.CompromisedPasswordPreview> obj, int phase)
        {
            if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
            {
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ItemsControl_ItemsSource(compromisedPasswordList, obj, null);
            }
        }
        /// <summary>
        /// Reused and weak findings share the SecurityFindingPreview item type, but they come from
        /// separate properties and go to separate lists, so each list keeps its own instance.
        /// </summary>
        private void Update_ViewModel_ReusedPasswordFindings(global::System.Collections.ObjectModel.ObservableCollection<global::Pritabex.App.ViewModels.SecurityFindingPreview> obj, int phase)
        {
            if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
            {
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ItemsControl_ItemsSource(reusedPasswordList, obj, null);
            }
        }
        private void Update_ViewModel_WeakPasswordFindings(global::System.Collections.ObjectModel.ObservableCollection<global::Pritabex.App.ViewModels.SecurityFindingPreview> obj, int phase)
        {
            if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
            {
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ItemsControl_ItemsSource(weakPasswordList, obj, null);
            }
        }
        /// <summary>
        /// The same status text is written to compromisedStatusText and summaryCompromisedText, so both show one value after every
        /// pass.
        /// </summary>
        private void Update_ViewModel_CompromisedPasswordStatusLabel(global::System.String obj, int phase)
        {
            if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
            {
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(compromisedStatusText, obj, null);
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(summaryCompromisedText, obj, null);
            }
        }
        /// <summary>
        /// The count goes to reusedCountText and summaryReusedText. int.ToString() uses the general format with no
        /// group separator, so 1234 shows as "1234", not "1,234", and 0 shows as "0" rather than an
        /// empty text.
        /// </summary>
        private void Update_ViewModel_ReusedPasswordCount(global::System.Int32 obj, int phase)
        {
            if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
            {
                // ToString runs once for each target. It uses the current culture's number format,
                // so a negative count such as -5 gets that culture's negative sign.
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(reusedCountText, obj.ToString(), null);
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(summaryReusedText, obj.ToString(), null);
            }
        }
        /// <summary>
        /// The same two-target pattern as the reused count, here weakCountText and summaryWeakText.
        /// </summary>
        private void Update_ViewModel_WeakPasswordCount(global::System.Int32 obj, int phase)
        {
            if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
            {
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(weakCountText, obj.ToString(), null);
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(summaryWeakText, obj.ToString(), null);
            }
        }
        /// <summary>
        /// The score text is written to both securityScoreText and summaryScoreText. The two displays change together.
        /// </summary>
        private void Update_ViewModel_SecurityScoreDisplay(global::System.String obj, int phase)
        {
            if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
            {
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(securityScoreText, obj, null);
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(summaryScoreText, obj, null);
            }
        }
        /// <summary>
        /// The status label is written to both securityStatusText and summaryStatusText.
        /// </summary>
        private void Update_ViewModel_SecurityStatusLabel(global::System.String obj, int phase)
        {
            if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
            {
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(securityStatusText, obj, null);
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(summaryStatusText, obj, null);
            }
        }
        private void Update_ViewModel_SecurityPasswordFieldsLabel(global::System.String obj, int phase)
        {
            if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
            {
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(securityFieldsText, obj, null);
            }
        }
        /// <summary>
        /// bucketCategoryComboBox is typed Selector, which derives from ItemsControl, so the same
        /// element takes the ItemsSource here and the SelectedItem in the next setter.
        /// </summary>
        private void Update_ViewModel_BucketCategoryChoices(global::System.Collections.ObjectModel.ObservableCollection<global::Pritabex.App.ViewModels.CategoryFilterChoice> obj, int phase)
        {
            if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
            {
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ItemsControl_ItemsSource(bucketCategoryComboBox, obj, null);
            }
        }
        /// <summary>
        /// The caller runs this after Update_ViewModel_BucketCategoryChoices, so bucketCategoryComboBox already
        /// holds the choices when the selection is applied.
        /// </summary>
        private void Update_ViewModel_SelectedBucketCategory(global::Pritabex.App.ViewModels.CategoryFilterChoice obj, int phase)
        {
            if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
            {
                // A null SelectedBucketCategory is passed through as it is. Any callback it raises
                // writes nothing back, because a null item matches no case in the two-way handler.
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Primitives_Selector_SelectedItem(bucketCategoryComboBox, obj, null);
            }
        }
        private void Update_ViewModel_BucketCategoryFilterVisibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
        {
            if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
            {
                // The Visibility goes to the same combo box that holds the choices. Hiding it does
                // not clear its items or its selection.
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(bucketCategoryComboBox, obj);
            }
        }
        /// <summary>
        /// tagFilterBox is a plain ItemsControl with no registered callback, so nothing from it
        /// flows back through this class.
        /// </summary>
        private void Update_ViewModel_AvailableTags(global::System.Collections.ObjectModel.ObservableCollection<global::Pritabex.App.ViewModels.TagFilterChoice> obj, int phase)
        {
            if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
            {
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ItemsControl_ItemsSource(tagFilterBox, obj, null);
            }
        }
        private void Update_ViewModel_TagFilterVisibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
        {
            if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
            {
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(tagFilterBox, obj);
            }
        }
        /// <summary>
        /// ItemsCountLabel is written as the string the view model returns. No count is formatted
        /// here.
        /// </summary>
        private void Update_ViewModel_ItemsCountLabel(global::System.String obj, int phase)
        {
            if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
            {
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(itemsCountText, obj, null);
            }
        }
        /// <summary>
        /// One visibility drives both emptyResultsPanel and emptyVaultPanel, so the two empty-state elements always
        /// show and hide together.
        /// </summary>
        private void Update_ViewModel_EmptyStateVisibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
        {
            if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
            {
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(emptyResultsPanel, obj);
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(emptyVaultPanel, obj);
            }
        }
        /// <summary>
        /// The same collection instance goes to vaultGrid and vaultList. A change to VisibleItems reaches
        /// both the grid and the list, whichever of them is visible.
        /// </summary>
        private void Update_ViewModel_VisibleItems(global::System.Collections.ObjectModel.ObservableCollection<global::Pritabex.App.ViewModels.VaultPreviewItem> obj, int phase)
        {
            if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
            {
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ItemsControl_ItemsSource(vaultGrid, obj, null);
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ItemsControl_ItemsSource(vaultList, obj, null);
            }
        }
        /// <summary>
        /// ItemsGridVisibility and ItemsListVisibility are separate values. Both controls, one of
        /// them or neither can be visible, exactly as the view model returns them.
        /// </summary>
        private void Update_ViewModel_ItemsGridVisibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
        {
            if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
            {
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(vaultGrid, obj);
            }
        }
        private void Update_ViewModel_ItemsListVisibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
        {
            if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
            {
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(vaultList, obj);
            }
        }
        private void Update_ViewModel_ServerGroups(global::System.Collections.ObjectModel.ObservableCollection<global::Pritabex.App.ViewModels.ServerCategoryGroup> obj, int phase)
        {
            if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
            {
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ItemsControl_ItemsSource(serverGroupList, obj, null);
            }
        }
        /// <summary>
        /// serverGroupList takes its ServerCategoryGroup items only in full passes. Its visibility
        /// is its own value, independent of the vault grid and list.
        /// </summary>
        private void Update_ViewModel_ServerGroupsVisibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
        {
            if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
            {
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(serverGroupList, obj);
            }
        }
        private void Update_ViewModel_EmptyStateTitle(global::System.String obj, int phase)
        {
            if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
            {
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(emptyStateTitleText, obj, null);
            }
        }
        private void Update_ViewModel_EmptyStateDescription(global::System.String obj, int phase)
        {
            if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
            {
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(emptyStateDescriptionText, obj, null);
            }
        }
        /// <summary>
        /// The button label goes to emptyResultsNewItemButton as Content and to newItemButtonLabel as TextBlock text. newItemButton takes
        /// IsEnabled and Visibility below but gets no text here.
        /// </summary>
        private void Update_ViewModel_NewItemButtonText(global::System.String obj, int phase)
        {
            // Content receives the string as an object, and newItemButtonLabel receives it as
            // text. A null label reaches both targets as null.
            if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
            {
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ContentControl_Content(emptyResultsNewItemButton, obj, null);
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(newItemButtonLabel, obj, null);
            }
        }
        /// <summary>
        /// emptyResultsNewItemButton and newItemButton are enabled and disabled together from one value.
        /// </summary>
        private void Update_ViewModel_NewItemIsEnabled(global::System.Boolean obj, int phase)
        {
            if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
            {
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Control_IsEnabled(emptyResultsNewItemButton, obj);
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Control_IsEnabled(newItemButton, obj);
            }
        }
        /// <summary>
        /// emptyResultsNewItemButton and newItemButton are shown and hidden together from one value.
        /// </summary>
        private void Update_ViewModel_NewItemVisibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
        {
            if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
            {
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(emptyResultsNewItemButton, obj);
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(newItemButton, obj);
            }
        }
        /// <summary>
        /// Typed as IReadOnlyList rather than ObservableCollection. Unless the instance itself
        /// raises collection events, the box sees a changed list only after the next full pass
        /// assigns it again. The sort, type filter and security filter choices below follow the
        /// same rule.
        /// </summary>
        private void Update_ViewModel_ViewModeChoices(global::System.Collections.Generic.IReadOnlyList<global::Pritabex.App.ViewModels.VaultViewModeChoice> obj, int phase)
        {
            if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
            {
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ItemsControl_ItemsSource(vaultViewModeBox, obj, null);
            }
        }
        /// <summary>
        /// The caller runs this after Update_ViewModel_ViewModeChoices, so the chosen mode is
        /// already among vaultViewModeBox's items.
        /// </summary>
        private void Update_ViewModel_SelectedViewMode(global::Pritabex.App.ViewModels.VaultViewModeChoice obj, int phase)
        {
            if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
            {
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Primitives_Selector_SelectedItem(vaultViewModeBox, obj, null);
            }
        }
        private void Update_ViewModel_SortChoices(global::System.Collections.Generic.IReadOnlyList<global::Pritabex.App.ViewModels.VaultSortChoice> obj, int phase)
        {
            if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
            {
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ItemsControl_ItemsSource(vaultSortBox, obj, null);
            }
        }
        /// <summary>
        /// The caller runs this after Update_ViewModel_SortChoices, so the chosen sort is already
        /// among vaultSortBox's items.
        /// </summary>
        private void Update_ViewModel_SelectedSort(global::Pritabex.App.ViewModels.VaultSortChoice obj, int phase)
        {
            // Each Selected setter pairs with one case in UpdateTwoWay_SelectedItem. This setter
            // writes SelectedSort into vaultSortBox, and a pick in vaultSortBox writes a
            // VaultSortChoice back into SelectedSort.
            if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
            {
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Primitives_Selector_SelectedItem(vaultSortBox, obj, null);
            }
        }
        private void Update_ViewModel_TypeFilterChoices(global::System.Collections.Generic.IReadOnlyList<global::Pritabex.App.ViewModels.VaultTypeFilterChoice> obj, int phase)
        {
            if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
            {
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ItemsControl_ItemsSource(vaultTypeFilterBox, obj, null);
            }
        }
        /// <summary>
        /// The caller runs this after Update_ViewModel_TypeFilterChoices, so the chosen filter is
        /// already among vaultTypeFilterBox's items.
        /// </summary>
        private void Update_ViewModel_SelectedTypeFilter(global::Pritabex.App.ViewModels.VaultTypeFilterChoice obj, int phase)
        {
            if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
            {
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Primitives_Selector_SelectedItem(vaultTypeFilterBox, obj, null);
            }
        }
        private void Update_ViewModel_SecurityFilterChoices(global::System.Collections.Generic.IReadOnlyList<global::Pritabex.App.ViewModels.VaultSecurityFilterChoice> obj, int phase)
        {
            if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
            {
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ItemsControl_ItemsSource(vaultSecurityFilterBox, obj, null);
            }
        }
        /// <summary>
        /// The caller runs this after Update_ViewModel_SecurityFilterChoices, so the chosen filter
        /// is already among vaultSecurityFilterBox's items.
        /// </summary>
        private void Update_ViewModel_SelectedSecurityFilter(global::Pritabex.App.ViewModels.VaultSecurityFilterChoice obj, int phase)
        {
            if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
            {
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Primitives_Selector_SelectedItem(vaultSecurityFilterBox, obj, null);
            }
        }
        private void Update_ViewModel_FrequentLoginsEmptyVisibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
        {
            if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
            {
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(frequentLoginsEmptyText, obj);
            }
        }
        private void Update_ViewModel_FrequentLogins(global::System.Collections.ObjectModel.ObservableCollection<global::Pritabex.App.ViewModels.FrequentLoginPreview> obj, int phase)
        {
            if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
            {
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ItemsControl_ItemsSource(frequentLoginList, obj, null);
            }
        }
        /// <summary>
        /// FrequentLogins and this visibility both target frequentLoginList. The items were assigned earlier
        /// in the same pass.
        /// </summary>
        private void Update_ViewModel_FrequentLoginsVisibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
        {
            if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
            {
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(frequentLoginList, obj);
            }
        }
        /// <summary>
        /// RecentItems uses the same VaultPreviewItem type as VisibleItems but is a separate
        /// property, bound only to recentItemsGrid.
        /// </summary>
        private void Update_ViewModel_RecentItems(global::System.Collections.ObjectModel.ObservableCollection<global::Pritabex.App.ViewModels.VaultPreviewItem> obj, int phase)
        {
            if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
            {
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ItemsControl_ItemsSource(recentItemsGrid, obj, null);
            }
        }
        private void Update_ViewModel_LastUpdatedLabel(global::System.String obj, int phase)
        {
            if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
            {
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(lastUpdatedText, obj, null);
            }
        }
        /// <summary>
        /// PairedDeviceCount is an int separate from the PairedDevices collection, so the number
        /// shown and the number of listed devices come from different properties.
        /// </summary>
        private void Update_ViewModel_PairedDeviceCount(global::System.Int32 obj, int phase)
        {
            if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
            {
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(pairedDeviceCountText, obj.ToString(), null);
            }
        }
        private void Update_ViewModel_CategoryCount(global::System.Int32 obj, int phase)
        {
            if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
            {
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(categoryCountText, obj.ToString(), null);
            }
        }
        private void Update_ViewModel_FavoriteItemsCount(global::System.Int32 obj, int phase)
        {
            if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
            {
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(favoriteItemsText, obj.ToString(), null);
            }
        }
        /// <summary>
        /// TotalItems is formatted with int.ToString like the other counts. For example, 0 shows as
        /// "0", so an empty vault still shows a number instead of a blank.
        /// </summary>
        private void Update_ViewModel_TotalItems(global::System.Int32 obj, int phase)
        {
            if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
            {
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(totalItemsText, obj.ToString(), null);
            }
        }
        /// <summary>
        /// The int score converts implicitly to the double Value of the RangeBase. For example, a
        /// score of 72 is written as 72.0.
        /// </summary>
        private void Update_ViewModel_SecurityScore(global::System.Int32 obj, int phase)
        {
            if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
            {
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Primitives_RangeBase_Value(summaryScoreBar, obj);
            }
        }
        private void Update_ViewModel_SectionTitle(global::System.String obj, int phase)
        {
            if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
            {
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(sectionTitleText, obj, null);
            }
        }
        private void Update_ViewModel_SectionDescription(global::System.String obj, int phase)
        {
            if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
            {
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(sectionDescriptionText, obj, null);
            }
        }
        /// <summary>
        /// This setter carries SearchText into the box on every scalar pass, and
        /// UpdateTwoWay_SearchText carries typed text back. A null SearchText is passed on here as
        /// null, while the way back turns a null Text into an empty string.
        /// </summary>
        private void Update_ViewModel_SearchText(global::System.String obj, int phase)
        {
            if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
            {
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_AutoSuggestBox_Text(vaultSearchBox, obj, null);
            }
        }
        /// <summary>
        /// importWinScpButton gets IsEnabled here and Visibility in the next setter, from two
        /// separate values, so it can be visible but disabled.
        /// </summary>
        private void Update_ViewModel_WinScpImportIsEnabled(global::System.Boolean obj, int phase)
        {
            if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
            {
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Control_IsEnabled(importWinScpButton, obj);
            }
        }
        private void Update_ViewModel_WinScpImportVisibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
        {
            if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
            {
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(importWinScpButton, obj);
            }
        }
        private void Update_ViewModel_LicenseButtonVisibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
        {
            if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
            {
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(licenseButton, obj);
            }
        }
        /// <summary>
        /// GeneratedPassword is written into generatedPasswordText as the string it is, and it is
        /// rewritten on every change notice together with all other scalar values.
        /// </summary>
        private void Update_ViewModel_GeneratedPassword(global::System.String obj, int phase)
        {
            if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
            {
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(generatedPasswordText, obj, null);
            }
        }
    }
}
