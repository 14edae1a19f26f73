using Microsoft.UI.Xaml.Controls;
using WinRT;

namespace Pritabex.App;

public sealed partial class MainPage : Page
{
    private partial class MainPage_obj1_Bindings : global::Microsoft.UI.Xaml.Markup.IComponentConnector, IMainPage_Bindings {
        private global::Pritabex.App.MainPage dataRoot;
        private bool initialized = false;
        private const int NOT_PHASED = (1 << 31);
        private const int DATA_CHANGED = (1 << 30);

        private global::Microsoft.UI.Xaml.UIElement obj79;
        private global::Microsoft.UI.Xaml.Controls.ProgressRing obj80;
        private global::Microsoft.UI.Xaml.UIElement obj81;
        private global::Microsoft.UI.Xaml.UIElement obj82;
        private global::Microsoft.UI.Xaml.UIElement obj83;
        private global::Microsoft.UI.Xaml.UIElement obj84;
        private global::Microsoft.UI.Xaml.UIElement obj85;
        private global::Microsoft.UI.Xaml.UIElement obj86;
        private global::Microsoft.UI.Xaml.Controls.ItemsControl obj87;
        private global::Microsoft.UI.Xaml.UIElement obj89;
        private global::Microsoft.UI.Xaml.Controls.ItemsControl obj90;
        private global::Microsoft.UI.Xaml.UIElement obj92;
        private global::Microsoft.UI.Xaml.Controls.ItemsControl obj93;
        private global::Microsoft.UI.Xaml.UIElement obj100;
        private global::Microsoft.UI.Xaml.UIElement obj101;
        private global::Microsoft.UI.Xaml.UIElement obj102;
        private global::Microsoft.UI.Xaml.UIElement obj103;
        private global::Microsoft.UI.Xaml.UIElement obj104;
        private global::Microsoft.UI.Xaml.UIElement obj106;
        private global::Microsoft.UI.Xaml.UIElement obj107;
        private global::Microsoft.UI.Xaml.Controls.ItemsControl obj108;
        private global::Microsoft.UI.Xaml.Controls.ItemsControl obj111;
        private global::Microsoft.UI.Xaml.Controls.ItemsControl obj112;
        private global::Microsoft.UI.Xaml.Controls.TextBlock obj117;
        private global::Microsoft.UI.Xaml.Controls.TextBlock obj118;
        private global::Microsoft.UI.Xaml.Controls.TextBlock obj119;
        private global::Microsoft.UI.Xaml.Controls.TextBlock obj120;
        private global::Microsoft.UI.Xaml.Controls.TextBlock obj121;
        private global::Microsoft.UI.Xaml.Controls.TextBlock obj122;
        private global::Microsoft.UI.Xaml.Controls.Primitives.Selector obj123;
        private global::Microsoft.UI.Xaml.Controls.ItemsControl obj124;
        private global::Microsoft.UI.Xaml.Controls.TextBlock obj126;
        private global::Microsoft.UI.Xaml.UIElement obj127;
        private global::Microsoft.UI.Xaml.Controls.ItemsControl obj128;
        private global::Microsoft.UI.Xaml.Controls.ItemsControl obj129;
        private global::Microsoft.UI.Xaml.Controls.ItemsControl obj130;
        private global::Microsoft.UI.Xaml.Controls.TextBlock obj131;
        private global::Microsoft.UI.Xaml.Controls.TextBlock obj132;
        private global::Microsoft.UI.Xaml.Controls.Button obj133;
        private global::Microsoft.UI.Xaml.Controls.Primitives.Selector obj134;
        private global::Microsoft.UI.Xaml.Controls.Primitives.Selector obj135;
        private global::Microsoft.UI.Xaml.Controls.Primitives.Selector obj136;
        private global::Microsoft.UI.Xaml.Controls.Primitives.Selector obj137;
        private global::Microsoft.UI.Xaml.Controls.TextBlock obj146;
        private global::Microsoft.UI.Xaml.Controls.TextBlock obj147;
        private global::Microsoft.UI.Xaml.Controls.TextBlock obj148;
        private global::Microsoft.UI.Xaml.UIElement obj149;
        private global::Microsoft.UI.Xaml.Controls.ItemsControl obj150;
        private global::Microsoft.UI.Xaml.UIElement obj161;
        private global::Microsoft.UI.Xaml.Controls.ItemsControl obj162;
        private global::Microsoft.UI.Xaml.Controls.TextBlock obj164;
        private global::Microsoft.UI.Xaml.Controls.TextBlock obj169;
        private global::Microsoft.UI.Xaml.Controls.TextBlock obj170;
        private global::Microsoft.UI.Xaml.Controls.TextBlock obj171;
        // 172, 176, 181-184, 190 and 219 are the targets of the updaters after FavoriteItemsCount:
        // total items, score bar, section title and description, search box, WinSCP import,
        // license button and the generated password.
        private global::Microsoft.UI.Xaml.Controls.TextBlock obj172;
        private global::Microsoft.UI.Xaml.Controls.TextBlock obj175;
        private global::Microsoft.UI.Xaml.Controls.Primitives.RangeBase obj176;
        private global::Microsoft.UI.Xaml.Controls.TextBlock obj177;
        private global::Microsoft.UI.Xaml.Controls.TextBlock obj181;
        private global::Microsoft.UI.Xaml.Controls.TextBlock obj182;
        private global::Microsoft.UI.Xaml.Controls.AutoSuggestBox obj183;
        private global::Microsoft.UI.Xaml.Controls.Control obj184;
        private global::Microsoft.UI.Xaml.Controls.Control obj188;
        private global::Microsoft.UI.Xaml.UIElement obj190;
        private global::Microsoft.UI.Xaml.Controls.TextBlock obj217;
        private global::Microsoft.UI.Xaml.Controls.TextBlock obj219;

        private MainPage_obj1_BindingsTracking bindingsTracking;

        public MainPage_obj1_Bindings()
        {
            this.bindingsTracking = new MainPage_obj1_BindingsTracking(this);
        }

        // IComponentConnector

        public void Connect(int connectionId, global::System.Object target)
        {
            switch (connectionId)
            {
                case 79: this.obj79 = target.As<global::Microsoft.UI.Xaml.UIElement>(); break;
                case 80: this.obj80 = target.As<global::Microsoft.UI.Xaml.Controls.ProgressRing>(); break;
                case 81: this.obj81 = target.As<global::Microsoft.UI.Xaml.UIElement>(); break;
                case 82: this.obj82 = target.As<global::Microsoft.UI.Xaml.UIElement>(); break;
                case 83: this.obj83 = target.As<global::Microsoft.UI.Xaml.UIElement>(); break;
                case 84: this.obj84 = target.As<global::Microsoft.UI.Xaml.UIElement>(); break;
                case 85: this.obj85 = target.As<global::Microsoft.UI.Xaml.UIElement>(); break;
                case 86: this.obj86 = target.As<global::Microsoft.UI.Xaml.UIElement>(); break;
                case 87: this.obj87 = target.As<global::Microsoft.UI.Xaml.Controls.ItemsControl>(); break;
                case 89: this.obj89 = target.As<global::Microsoft.UI.Xaml.UIElement>(); break;
                case 90: this.obj90 = target.As<global::Microsoft.UI.Xaml.Controls.ItemsControl>(); break;
                case 92: this.obj92 = target.As<global::Microsoft.UI.Xaml.UIElement>(); break;
                case 93: this.obj93 = target.As<global::Microsoft.UI.Xaml.Controls.ItemsControl>(); break;
                case 100: this.obj100 = target.As<global::Microsoft.UI.Xaml.UIElement>(); break;
                case 101: this.obj101 = target.As<global::Microsoft.UI.Xaml.UIElement>(); break;
                case 102: this.obj102 = target.As<global::Microsoft.UI.Xaml.UIElement>(); break;
                case 103: this.obj103 = target.As<global::Microsoft.UI.Xaml.UIElement>(); break;
                case 104: this.obj104 = target.As<global::Microsoft.UI.Xaml.UIElement>(); break;
                case 106: this.obj106 = target.As<global::Microsoft.UI.Xaml.UIElement>(); break;
                case 107: this.obj107 = target.As<global::Microsoft.UI.Xaml.UIElement>(); break;
                case 108: this.obj108 = target.As<global::Microsoft.UI.Xaml.Controls.ItemsControl>(); break;
                case 111: this.obj111 = target.As<global::Microsoft.UI.Xaml.Controls.ItemsControl>(); break;
                case 112: this.obj112 = target.As<global::Microsoft.UI.Xaml.Controls.ItemsControl>(); break;
                case 117: this.obj117 = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(); break;
                case 118: this.obj118 = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(); break;
                case 119: this.obj119 = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(); break;
                case 120: this.obj120 = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(); break;
                case 121: this.obj121 = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(); break;
                case 122: this.obj122 = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(); break;
                case 123:
                    this.obj123 = target.As<global::Microsoft.UI.Xaml.Controls.Primitives.Selector>();
                    this.bindingsTracking.RegisterTwoWayListener_SelectedItem(this.obj123);
                    break;
                case 124: this.obj124 = target.As<global::Microsoft.UI.Xaml.Controls.ItemsControl>(); break;
                case 126: this.obj126 = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(); break;
                case 127: this.obj127 = target.As<global::Microsoft.UI.Xaml.UIElement>(); break;
                case 128: this.obj128 = target.As<global::Microsoft.UI.Xaml.Controls.ItemsControl>(); break;
                case 129: this.obj129 = target.As<global::Microsoft.UI.Xaml.Controls.ItemsControl>(); break;
                case 130: this.obj130 = target.As<global::Microsoft.UI.Xaml.Controls.ItemsControl>(); break;
                case 131: this.obj131 = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(); break;
                case 132: this.obj132 = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(); break;
                case 133: this.obj133 = target.As<global::Microsoft.UI.Xaml.Controls.Button>(); break;
                case 134:
                    this.obj134 = target.As<global::Microsoft.UI.Xaml.Controls.Primitives.Selector>();
                    this.bindingsTracking.RegisterTwoWayListener_SelectedItem(this.obj134);
                    break;
                case 135:
                    this.obj135 = target.As<global::Microsoft.UI.Xaml.Controls.Primitives.Selector>();
                    this.bindingsTracking.RegisterTwoWayListener_SelectedItem(this.obj135);
                    break;
                case 136:
                    this.obj136 = target.As<global::Microsoft.UI.Xaml.Controls.Primitives.Selector>();
                    this.bindingsTracking.RegisterTwoWayListener_SelectedItem(this.obj136);
                    break;
                case 137:
                    this.obj137 = target.As<global::Microsoft.UI.Xaml.Controls.Primitives.Selector>();
                    this.bindingsTracking.RegisterTwoWayListener_SelectedItem(this.obj137);
                    break;
                case 146: this.obj146 = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(); break;
                case 147: this.obj147 = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(); break;
                case 148: this.obj148 = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(); break;
                case 149: this.obj149 = target.As<global::Microsoft.UI.Xaml.UIElement>(); break;
                case 150: this.obj150 = target.As<global::Microsoft.UI.Xaml.Controls.ItemsControl>(); break;
                case 161: this.obj161 = target.As<global::Microsoft.UI.Xaml.UIElement>(); break;
                case 162: this.obj162 = target.As<global::Microsoft.UI.Xaml.Controls.ItemsControl>(); break;
                case 164: this.obj164 = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(); break;
                case 169: this.obj169 = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(); break;
                case 170: this.obj170 = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(); break;
                case 171: this.obj171 = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(); break;
                case 172: this.obj172 = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(); break;
                case 175: this.obj175 = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(); break;
                case 176: this.obj176 = target.As<global::Microsoft.UI.Xaml.Controls.Primitives.RangeBase>(); break;
                case 177: this.obj177 = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(); break;
                case 181: this.obj181 = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(); break;
                case 182: this.obj182 = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(); break;
                case 183:
                    this.obj183 = target.As<global::Microsoft.UI.Xaml.Controls.AutoSuggestBox>();
                    this.bindingsTracking.RegisterTwoWayListener_183(this.obj183);
                    break;
                case 184: this.obj184 = target.As<global::Microsoft.UI.Xaml.Controls.Control>(); break;
                case 188: this.obj188 = target.As<global::Microsoft.UI.Xaml.Controls.Control>(); break;
                case 190: this.obj190 = target.As<global::Microsoft.UI.Xaml.UIElement>(); break;
                case 217: this.obj217 = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(); break;
                case 219: this.obj219 = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(); break;
                default: break;
            }
        }

        public global::Microsoft.UI.Xaml.Markup.IComponentConnector GetBindingConnector(int connectionId, object target)
        {
            return null;
        }

        // IMainPage_Bindings

        public void Initialize()
        {
            if (!initialized)
            {
                Update();
            }
        }

        public void Update()
        {
            this.Update_(dataRoot, NOT_PHASED);
            initialized = true;
        }

        public void StopTracking()
        {
            bindingsTracking.ReleaseAllListeners();
            initialized = false;
        }

        public void DisconnectUnloadedObject(int connectionId)
        {
            throw new global::System.ArgumentException("No unloadable elements to disconnect.");
        }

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
            if (!initialized || dataRoot?.ViewModel is not { } viewModel)
            {
                return;
            }
            switch (selector.SelectedItem)
            {
                case global::Pritabex.App.ViewModels.CategoryFilterChoice choice: viewModel.SelectedBucketCategory = choice; break;
                case global::Pritabex.App.ViewModels.VaultViewModeChoice choice: viewModel.SelectedViewMode = choice; break;
                case global::Pritabex.App.ViewModels.VaultSortChoice choice: viewModel.SelectedSort = choice; break;
                case global::Pritabex.App.ViewModels.VaultTypeFilterChoice choice: viewModel.SelectedTypeFilter = choice; break;
                case global::Pritabex.App.ViewModels.VaultSecurityFilterChoice choice: viewModel.SelectedSecurityFilter = choice; break;
            }
        }

        private void UpdateTwoWay_183_Text()
        {
            if (initialized && dataRoot?.ViewModel is { } viewModel)
            {
                viewModel.SearchText = this.obj183.Text ?? string.Empty;
            }
        }

        /// <summary>
        /// Listens to the view model: any change refreshes the scalar values (DATA_CHANGED leaves
        /// the ItemsSources alone; the collections notify their lists themselves).
        /// </summary>
        private class MainPage_obj1_BindingsTracking
        {
            private readonly global::System.WeakReference<MainPage_obj1_Bindings> weakRefToBindingObj;
            private global::Pritabex.App.ViewModels.MainPageViewModel cache_ViewModel = null;

            public MainPage_obj1_BindingsTracking(MainPage_obj1_Bindings obj)
            {
                weakRefToBindingObj = new global::System.WeakReference<MainPage_obj1_Bindings>(obj);
            }

            public MainPage_obj1_Bindings TryGetBindingObject()
            {
                if (weakRefToBindingObj.TryGetTarget(out var bindingObject))
                {
                    return bindingObject;
                }
                ReleaseAllListeners();
                return null;
            }

            public void ReleaseAllListeners()
            {
                UpdateChildListeners_ViewModel(null);
            }

            public void PropertyChanged_ViewModel(object sender, global::System.ComponentModel.PropertyChangedEventArgs e)
            {
                if (TryGetBindingObject() is { } bindings && sender is global::Pritabex.App.ViewModels.MainPageViewModel obj)
                {
                    bindings.Update_ViewModel(obj, DATA_CHANGED);
                }
            }

            public void UpdateChildListeners_ViewModel(global::Pritabex.App.ViewModels.MainPageViewModel obj)
            {
                if (obj != cache_ViewModel)
                {
                    if (cache_ViewModel != null)
                    {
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

            public void RegisterTwoWayListener_SelectedItem(global::Microsoft.UI.Xaml.Controls.Primitives.Selector sourceObject)
            {
                sourceObject.RegisterPropertyChangedCallback(global::Microsoft.UI.Xaml.Controls.Primitives.Selector.SelectedItemProperty,
                    (sender, prop) => TryGetBindingObject()?.UpdateTwoWay_SelectedItem((global::Microsoft.UI.Xaml.Controls.Primitives.Selector)sender));
            }

            public void RegisterTwoWayListener_183(global::Microsoft.UI.Xaml.Controls.AutoSuggestBox sourceObject)
            {
                sourceObject.RegisterPropertyChangedCallback(global::Microsoft.UI.Xaml.Controls.AutoSuggestBox.TextProperty,
                    (sender, prop) => TryGetBindingObject()?.UpdateTwoWay_183_Text());
            }
        }

        /// <summary>
        /// Pushes every bound view-model value to its control for the given phase. Values are
        /// written in the order listed. Where one control takes a list and also a selection or
        /// visibility, the list is written first.
        /// </summary>
        private void Update_ViewModel(global::Pritabex.App.ViewModels.MainPageViewModel obj, int phase)
        {
            // Child listeners are rewired before the null check. A null view model still detaches
            // from the previous one, but no control is written, so each control keeps its last
            // value.
            bindingsTracking.UpdateChildListeners_ViewModel(obj);
            if (obj != null)
            {
                // -1073741823 is 0xC0000001, which sets bits 0, 30 and 31. Scalar values
                // (visibilities, flags, labels, counts and selections) are written for a phase
                // carrying any of these bits.
                if ((phase & (-1073741823)) != 0)
                {
                    Update_ViewModel_BusyVisibility(obj.BusyVisibility, phase);
                    Update_ViewModel_IsBusy(obj.IsBusy, phase);
                    Update_ViewModel_DashboardVisibility(obj.DashboardVisibility, phase);
                    Update_ViewModel_ItemsVisibility(obj.ItemsVisibility, phase);
                    Update_ViewModel_SecurityVisibility(obj.SecurityVisibility, phase);
                    Update_ViewModel_DevicesVisibility(obj.DevicesVisibility, phase);
                    Update_ViewModel_CategoriesVisibility(obj.CategoriesVisibility, phase);
                    Update_ViewModel_BucketsVisibility(obj.BucketsVisibility, phase);
                }
                // 0x80000001 sets bits 0 and 31 only, a subset of the scalar mask. A phase
                // carrying only bit 30 refreshes labels and visibilities but leaves every
                // ItemsSource as it is. Any phase that resets a collection also refreshes the
                // scalars.
                if ((phase & 0x80000001) != 0)
                {
                    Update_ViewModel_VisibleBuckets(obj.VisibleBuckets, phase);
                }
                if ((phase & (-1073741823)) != 0)
                {
                    Update_ViewModel_CategoryEmptyVisibility(obj.CategoryEmptyVisibility, phase);
                }
                if ((phase & 0x80000001) != 0)
                {
                    // VisibleCategories and CategoryGridVisibility below both target obj90, so the
                    // items are in place before the element is shown or hidden.
                    Update_ViewModel_VisibleCategories(obj.VisibleCategories, phase);
                }
                if ((phase & (-1073741823)) != 0)
                {
                    Update_ViewModel_CategoryGridVisibility(obj.CategoryGridVisibility, phase);
                    Update_ViewModel_DeviceEmptyVisibility(obj.DeviceEmptyVisibility, phase);
                }
                if ((phase & 0x80000001) != 0)
                {
                    // PairedDevices and DeviceListVisibility below share obj93, in the same
                    // items-first order.
                    Update_ViewModel_PairedDevices(obj.PairedDevices, phase);
                }
                if ((phase & (-1073741823)) != 0)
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
                if ((phase & 0x80000001) != 0)
                {
                    Update_ViewModel_CompromisedPasswordFindings(obj.CompromisedPasswordFindings, phase);
                    Update_ViewModel_ReusedPasswordFindings(obj.ReusedPasswordFindings, phase);
                    Update_ViewModel_WeakPasswordFindings(obj.WeakPasswordFindings, phase);
                }
                if ((phase & (-1073741823)) != 0)
                {
                    Update_ViewModel_CompromisedPasswordStatusLabel(obj.CompromisedPasswordStatusLabel, phase);
                    Update_ViewModel_ReusedPasswordCount(obj.ReusedPasswordCount, phase);
                    Update_ViewModel_WeakPasswordCount(obj.WeakPasswordCount, phase);
                    Update_ViewModel_SecurityScoreDisplay(obj.SecurityScoreDisplay, phase);
                    Update_ViewModel_SecurityStatusLabel(obj.SecurityStatusLabel, phase);
                    Update_ViewModel_SecurityPasswordFieldsLabel(obj.SecurityPasswordFieldsLabel, phase);
                }
                if ((phase & 0x80000001) != 0)
                {
                    // BucketCategoryChoices, SelectedBucketCategory and
                    // BucketCategoryFilterVisibility all target obj123. The choices must be
                    // assigned before the selection, because a Selector keeps a SelectedItem only
                    // when it is among its items. Applying the selection first could leave the
                    // filter with no choice shown.
                    Update_ViewModel_BucketCategoryChoices(obj.BucketCategoryChoices, phase);
                }
                if ((phase & (-1073741823)) != 0)
                {
                    Update_ViewModel_SelectedBucketCategory(obj.SelectedBucketCategory, phase);
                    Update_ViewModel_BucketCategoryFilterVisibility(obj.BucketCategoryFilterVisibility, phase);
                }
                if ((phase & 0x80000001) != 0)
                {
                    // AvailableTags and TagFilterVisibility below both target obj124.
                    Update_ViewModel_AvailableTags(obj.AvailableTags, phase);
                }
                if ((phase & (-1073741823)) != 0)
                {
                    Update_ViewModel_TagFilterVisibility(obj.TagFilterVisibility, phase);
                    Update_ViewModel_ItemsCountLabel(obj.ItemsCountLabel, phase);
                    Update_ViewModel_EmptyStateVisibility(obj.EmptyStateVisibility, phase);
                }
                if ((phase & 0x80000001) != 0)
                {
                    // One VisibleItems collection feeds both the grid and the list.
                    // ItemsGridVisibility and ItemsListVisibility below decide which of the two is
                    // seen.
                    Update_ViewModel_VisibleItems(obj.VisibleItems, phase);
                }
                if ((phase & (-1073741823)) != 0)
                {
                    Update_ViewModel_ItemsGridVisibility(obj.ItemsGridVisibility, phase);
                    Update_ViewModel_ItemsListVisibility(obj.ItemsListVisibility, phase);
                }
                if ((phase & 0x80000001) != 0)
                {
                    Update_ViewModel_ServerGroups(obj.ServerGroups, phase);
                }
                if ((phase & (-1073741823)) != 0)
                {
                    Update_ViewModel_ServerGroupsVisibility(obj.ServerGroupsVisibility, phase);
                    Update_ViewModel_EmptyStateTitle(obj.EmptyStateTitle, phase);
                    Update_ViewModel_EmptyStateDescription(obj.EmptyStateDescription, phase);
                    Update_ViewModel_NewItemButtonText(obj.NewItemButtonText, phase);
                    Update_ViewModel_NewItemIsEnabled(obj.NewItemIsEnabled, phase);
                    Update_ViewModel_NewItemVisibility(obj.NewItemVisibility, phase);
                }
                if ((phase & 0x80000001) != 0)
                {
                    // Each choice list from here on is set before its selected value, for the same
                    // reason as the bucket category filter. Swapping a pair could leave that
                    // selector without a selection after a pass.
                    Update_ViewModel_ViewModeChoices(obj.ViewModeChoices, phase);
                }
                if ((phase & (-1073741823)) != 0)
                {
                    Update_ViewModel_SelectedViewMode(obj.SelectedViewMode, phase);
                }
                if ((phase & 0x80000001) != 0)
                {
                    Update_ViewModel_SortChoices(obj.SortChoices, phase);
                }
                if ((phase & (-1073741823)) != 0)
                {
                    Update_ViewModel_SelectedSort(obj.SelectedSort, phase);
                }
                if ((phase & 0x80000001) != 0)
                {
                    Update_ViewModel_TypeFilterChoices(obj.TypeFilterChoices, phase);
                }
                if ((phase & (-1073741823)) != 0)
                {
                    Update_ViewModel_SelectedTypeFilter(obj.SelectedTypeFilter, phase);
                }
                if ((phase & 0x80000001) != 0)
                {
                    Update_ViewModel_SecurityFilterChoices(obj.SecurityFilterChoices, phase);
                }
                if ((phase & (-1073741823)) != 0)
                {
                    Update_ViewModel_SelectedSecurityFilter(obj.SelectedSecurityFilter, phase);
                    Update_ViewModel_FrequentLoginsEmptyVisibility(obj.FrequentLoginsEmptyVisibility, phase);
                }
                if ((phase & 0x80000001) != 0)
                {
                    Update_ViewModel_FrequentLogins(obj.FrequentLogins, phase);
                }
                if ((phase & (-1073741823)) != 0)
                {
                    Update_ViewModel_FrequentLoginsVisibility(obj.FrequentLoginsVisibility, phase);
                }
                if ((phase & 0x80000001) != 0)
                {
                    Update_ViewModel_RecentItems(obj.RecentItems, phase);
                }
                if ((phase & (-1073741823)) != 0)
                {
                    Update_ViewModel_LastUpdatedLabel(obj.LastUpdatedLabel, phase);
                    Update_ViewModel_PairedDeviceCount(obj.PairedDeviceCount, phase);
                    Update_ViewModel_CategoryCount(obj.CategoryCount, phase);
                    Update_ViewModel_FavoriteItemsCount(obj.FavoriteItemsCount, phase);
                    Update_ViewModel_TotalItems(obj.TotalItems, phase);
                    Update_ViewModel_SecurityScore(obj.SecurityScore, phase);
                    Update_ViewModel_SectionTitle(obj.SectionTitle, phase);
                    Update_ViewModel_SectionDescription(obj.SectionDescription, phase);
                    Update_ViewModel_SearchText(obj.SearchText, phase);
                    Update_ViewModel_WinScpImportIsEnabled(obj.WinScpImportIsEnabled, phase);
                    Update_ViewModel_WinScpImportVisibility(obj.WinScpImportVisibility, phase);
                    Update_ViewModel_LicenseButtonVisibility(obj.LicenseButtonVisibility, phase);
                    Update_ViewModel_GeneratedPassword(obj.GeneratedPassword, phase);
                }
            }
        }
        /// <summary>
        /// Each setter repeats its caller's mask test, so it writes its control only for a phase
        /// that includes bit 0, 30 or 31.
        /// </summary>
        private void Update_ViewModel_BusyVisibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
        {
            if ((phase & (-1073741823)) != 0)
            {
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(obj79, obj);
            }
        }
        /// <summary>
        /// ProgressRing.IsActive follows IsBusy, while the ring's visibility follows
        /// BusyVisibility. The two are separate properties, and both need updating to change what
        /// the user sees.
        /// </summary>
        private void Update_ViewModel_IsBusy(global::System.Boolean obj, int phase)
        {
            if ((phase & (-1073741823)) != 0)
            {
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ProgressRing_IsActive(obj80, obj);
            }
        }
        private void Update_ViewModel_DashboardVisibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
        {
            if ((phase & (-1073741823)) != 0)
            {
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(obj81, obj);
            }
        }
        private void Update_ViewModel_ItemsVisibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
        {
            if ((phase & (-1073741823)) != 0)
            {
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(obj82, obj);
            }
        }
        private void Update_ViewModel_SecurityVisibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
        {
            if ((phase & (-1073741823)) != 0)
            {
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(obj83, obj);
            }
        }
        private void Update_ViewModel_DevicesVisibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
        {
            if ((phase & (-1073741823)) != 0)
            {
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(obj84, obj);
            }
        }
        private void Update_ViewModel_CategoriesVisibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
        {
            if ((phase & (-1073741823)) != 0)
            {
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(obj85, obj);
            }
        }
        private void Update_ViewModel_BucketsVisibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
        {
            if ((phase & (-1073741823)) != 0)
            {
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(obj86, obj);
            }
        }
        /// <summary>
        /// The collection instance itself becomes the ItemsSource. Items added to or removed from
        /// the ObservableCollection appear without another pass here. Replacing the collection with
        /// a new instance needs one.
        /// </summary>
        private void Update_ViewModel_VisibleBuckets(global::System.Collections.ObjectModel.ObservableCollection<global::Pritabex.App.ViewModels.BucketPreviewItem> obj, int phase)
        {
            // -2147483647 is 0x80000001, the same mask the caller uses for collections.
            if ((phase & (-2147483647)) != 0)
            {
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ItemsControl_ItemsSource(obj87, obj, null);
            }
        }
        private void Update_ViewModel_CategoryEmptyVisibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
        {
            if ((phase & (-1073741823)) != 0)
            {
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(obj89, obj);
            }
        }
        private void Update_ViewModel_VisibleCategories(global::System.Collections.ObjectModel.ObservableCollection<global::Pritabex.App.ViewModels.CategoryPreviewItem> obj, int phase)
        {
            if ((phase & (-2147483647)) != 0)
            {
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ItemsControl_ItemsSource(obj90, obj, null);
            }
        }
        private void Update_ViewModel_CategoryGridVisibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
        {
            if ((phase & (-1073741823)) != 0)
            {
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(obj90, obj);
            }
        }
        private void Update_ViewModel_DeviceEmptyVisibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
        {
            if ((phase & (-1073741823)) != 0)
            {
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(obj92, obj);
            }
        }
        private void Update_ViewModel_PairedDevices(global::System.Collections.ObjectModel.ObservableCollection<global::Pritabex.App.ViewModels.PairedDevicePreview> obj, int phase)
        {
            if ((phase & (-2147483647)) != 0)
            {
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ItemsControl_ItemsSource(obj93, obj, null);
            }
        }
        private void Update_ViewModel_DeviceListVisibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
        {
            if ((phase & (-1073741823)) != 0)
            {
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(obj93, obj);
            }
        }
        private void Update_ViewModel_WeakFindingsVisibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
        {
            if ((phase & (-1073741823)) != 0)
            {
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(obj100, obj);
            }
        }
        private void Update_ViewModel_ReusedFindingsVisibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
        {
            if ((phase & (-1073741823)) != 0)
            {
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(obj101, obj);
            }
        }
        private void Update_ViewModel_LocalSecurityEmptyVisibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
        {
            if ((phase & (-1073741823)) != 0)
            {
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(obj102, obj);
            }
        }
        private void Update_ViewModel_SecurityNoPasswordsVisibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
        {
            if ((phase & (-1073741823)) != 0)
            {
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(obj103, obj);
            }
        }
        private void Update_ViewModel_CompromisedNotScannedVisibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
        {
            if ((phase & (-1073741823)) != 0)
            {
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(obj104, obj);
            }
        }
        private void Update_ViewModel_CompromisedFindingsVisibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
        {
            if ((phase & (-1073741823)) != 0)
            {
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(obj106, obj);
            }
        }
        private void Update_ViewModel_CompromisedEmptyVisibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
        {
            if ((phase & (-1073741823)) != 0)
            {
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(obj107, obj);
            }
        }
        private void Update_ViewModel_CompromisedPasswordFindings(global::System.Collections.ObjectModel.ObservableCollection<global::Pritabex.App.ViewModels.CompromisedPasswordPreview> obj, int phase)
        {
            if ((phase & (-2147483647)) != 0)
            {
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ItemsControl_ItemsSource(obj108, obj, null);
            }
        }
        private void Update_ViewModel_ReusedPasswordFindings(global::System.Collections.ObjectModel.ObservableCollection<global::Pritabex.App.ViewModels.SecurityFindingPreview> obj, int phase)
        {
            if ((phase & (-2147483647)) != 0)
            {
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ItemsControl_ItemsSource(obj111, obj, null);
            }
        }
        private void Update_ViewModel_WeakPasswordFindings(global::System.Collections.ObjectModel.ObservableCollection<global::Pritabex.App.ViewModels.SecurityFindingPreview> obj, int phase)
        {
            if ((phase & (-2147483647)) != 0)
            {
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ItemsControl_ItemsSource(obj112, obj, null);
            }
        }
        /// <summary>
        /// The same status text is written to obj117 and obj146, so both show one value after every
        /// pass.
        /// </summary>
        private void Update_ViewModel_CompromisedPasswordStatusLabel(global::System.String obj, int phase)
        {
            if ((phase & (-1073741823)) != 0)
            {
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj117, obj, null);
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj146, obj, null);
            }
        }
        /// <summary>
        /// The count goes to obj118 and obj147. int.ToString() uses the general format with no
        /// group separator, so 1234 shows as "1234", not "1,234", and 0 shows as "0" rather than an
        /// empty text.
        /// </summary>
        private void Update_ViewModel_ReusedPasswordCount(global::System.Int32 obj, int phase)
        {
            if ((phase & (-1073741823)) != 0)
            {
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj118, obj.ToString(), null);
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj147, obj.ToString(), null);
            }
        }
        /// <summary>
        /// The same two-target pattern as the reused count, here obj119 and obj148.
        /// </summary>
        private void Update_ViewModel_WeakPasswordCount(global::System.Int32 obj, int phase)
        {
            if ((phase & (-1073741823)) != 0)
            {
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj119, obj.ToString(), null);
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj148, obj.ToString(), null);
            }
        }
        /// <summary>
        /// The score text is written to both obj120 and obj177. The two displays change together.
        /// </summary>
        private void Update_ViewModel_SecurityScoreDisplay(global::System.String obj, int phase)
        {
            if ((phase & (-1073741823)) != 0)
            {
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj120, obj, null);
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj177, obj, null);
            }
        }
        /// <summary>
        /// The status label is written to both obj121 and obj175.
        /// </summary>
        private void Update_ViewModel_SecurityStatusLabel(global::System.String obj, int phase)
        {
            if ((phase & (-1073741823)) != 0)
            {
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj121, obj, null);
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj175, obj, null);
            }
        }
        private void Update_ViewModel_SecurityPasswordFieldsLabel(global::System.String obj, int phase)
        {
            if ((phase & (-1073741823)) != 0)
            {
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj122, obj, null);
            }
        }
        private void Update_ViewModel_BucketCategoryChoices(global::System.Collections.ObjectModel.ObservableCollection<global::Pritabex.App.ViewModels.CategoryFilterChoice> obj, int phase)
        {
            if ((phase & (-2147483647)) != 0)
            {
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ItemsControl_ItemsSource(obj123, obj, null);
            }
        }
        /// <summary>
        /// The caller runs this after Update_ViewModel_BucketCategoryChoices, so obj123 already
        /// holds the choices when the selection is applied.
        /// </summary>
        private void Update_ViewModel_SelectedBucketCategory(global::Pritabex.App.ViewModels.CategoryFilterChoice obj, int phase)
        {
            if ((phase & (-1073741823)) != 0)
            {
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Primitives_Selector_SelectedItem(obj123, obj, null);
            }
        }
        private void Update_ViewModel_BucketCategoryFilterVisibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
        {
            if ((phase & (-1073741823)) != 0)
            {
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(obj123, obj);
            }
        }
        private void Update_ViewModel_AvailableTags(global::System.Collections.ObjectModel.ObservableCollection<global::Pritabex.App.ViewModels.TagFilterChoice> obj, int phase)
        {
            if ((phase & (-2147483647)) != 0)
            {
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ItemsControl_ItemsSource(obj124, obj, null);
            }
        }
        private void Update_ViewModel_TagFilterVisibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
        {
            if ((phase & (-1073741823)) != 0)
            {
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(obj124, obj);
            }
        }
        private void Update_ViewModel_ItemsCountLabel(global::System.String obj, int phase)
        {
            if ((phase & (-1073741823)) != 0)
            {
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj126, obj, null);
            }
        }
        /// <summary>
        /// One visibility drives both obj127 and obj161, so the two empty-state elements always
        /// show and hide together.
        /// </summary>
        private void Update_ViewModel_EmptyStateVisibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
        {
            if ((phase & (-1073741823)) != 0)
            {
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(obj127, obj);
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(obj161, obj);
            }
        }
        /// <summary>
        /// The same collection instance goes to obj128 and obj129. A change to VisibleItems reaches
        /// both the grid and the list, whichever of them is visible.
        /// </summary>
        private void Update_ViewModel_VisibleItems(global::System.Collections.ObjectModel.ObservableCollection<global::Pritabex.App.ViewModels.VaultPreviewItem> obj, int phase)
        {
            if ((phase & (-2147483647)) != 0)
            {
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ItemsControl_ItemsSource(obj128, obj, null);
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ItemsControl_ItemsSource(obj129, obj, null);
            }
        }
        private void Update_ViewModel_ItemsGridVisibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
        {
            if ((phase & (-1073741823)) != 0)
            {
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(obj128, obj);
            }
        }
        private void Update_ViewModel_ItemsListVisibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
        {
            if ((phase & (-1073741823)) != 0)
            {
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(obj129, obj);
            }
        }
        private void Update_ViewModel_ServerGroups(global::System.Collections.ObjectModel.ObservableCollection<global::Pritabex.App.ViewModels.ServerCategoryGroup> obj, int phase)
        {
            if ((phase & (-2147483647)) != 0)
            {
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ItemsControl_ItemsSource(obj130, obj, null);
            }
        }
        private void Update_ViewModel_ServerGroupsVisibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
        {
            if ((phase & (-1073741823)) != 0)
            {
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(obj130, obj);
            }
        }
        private void Update_ViewModel_EmptyStateTitle(global::System.String obj, int phase)
        {
            if ((phase & (-1073741823)) != 0)
            {
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj131, obj, null);
            }
        }
        private void Update_ViewModel_EmptyStateDescription(global::System.String obj, int phase)
        {
            if ((phase & (-1073741823)) != 0)
            {
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj132, obj, null);
            }
        }
        /// <summary>
        /// The button label goes to obj133 as Content and to obj217 as TextBlock text. obj188 takes
        /// IsEnabled and Visibility below but gets no text here.
        /// </summary>
        private void Update_ViewModel_NewItemButtonText(global::System.String obj, int phase)
        {
            if ((phase & (-1073741823)) != 0)
            {
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ContentControl_Content(obj133, obj, null);
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj217, obj, null);
            }
        }
        /// <summary>
        /// obj133 and obj188 are enabled and disabled together from one value.
        /// </summary>
        private void Update_ViewModel_NewItemIsEnabled(global::System.Boolean obj, int phase)
        {
            if ((phase & (-1073741823)) != 0)
            {
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Control_IsEnabled(obj133, obj);
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Control_IsEnabled(obj188, obj);
            }
        }
        /// <summary>
        /// obj133 and obj188 are shown and hidden together from one value.
        /// </summary>
        private void Update_ViewModel_NewItemVisibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
        {
            if ((phase & (-1073741823)) != 0)
            {
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(obj133, obj);
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(obj188, obj);
            }
        }
        /// <summary>
        /// This list is typed as IReadOnlyList rather than ObservableCollection. A change inside it
        /// reaches the control only if the instance raises collection-change notifications.
        /// Otherwise a new list must pass through this method.
        /// </summary>
        private void Update_ViewModel_ViewModeChoices(global::System.Collections.Generic.IReadOnlyList<global::Pritabex.App.ViewModels.VaultViewModeChoice> obj, int phase)
        {
            if ((phase & (-2147483647)) != 0)
            {
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ItemsControl_ItemsSource(obj134, obj, null);
            }
        }
        /// <summary>
        /// The caller runs this after Update_ViewModel_ViewModeChoices, so the chosen mode is
        /// already among obj134's items.
        /// </summary>
        private void Update_ViewModel_SelectedViewMode(global::Pritabex.App.ViewModels.VaultViewModeChoice obj, int phase)
        {
            if ((phase & (-1073741823)) != 0)
            {
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Primitives_Selector_SelectedItem(obj134, obj, null);
            }
        }
        private void Update_ViewModel_SortChoices(global::System.Collections.Generic.IReadOnlyList<global::Pritabex.App.ViewModels.VaultSortChoice> obj, int phase)
        {
            if ((phase & (-2147483647)) != 0)
            {
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ItemsControl_ItemsSource(obj135, obj, null);
            }
        }
        /// <summary>
        /// The caller runs this after Update_ViewModel_SortChoices, so the chosen sort is already
        /// among obj135's items.
        /// </summary>
        private void Update_ViewModel_SelectedSort(global::Pritabex.App.ViewModels.VaultSortChoice obj, int phase)
        {
            if ((phase & (-1073741823)) != 0)
            {
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Primitives_Selector_SelectedItem(obj135, obj, null);
            }
        }
        private void Update_ViewModel_TypeFilterChoices(global::System.Collections.Generic.IReadOnlyList<global::Pritabex.App.ViewModels.VaultTypeFilterChoice> obj, int phase)
        {
            if ((phase & (-2147483647)) != 0)
            {
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ItemsControl_ItemsSource(obj136, obj, null);
            }
        }
        /// <summary>
        /// The caller runs this after Update_ViewModel_TypeFilterChoices, so the chosen filter is
        /// already among obj136's items.
        /// </summary>
        private void Update_ViewModel_SelectedTypeFilter(global::Pritabex.App.ViewModels.VaultTypeFilterChoice obj, int phase)
        {
            if ((phase & (-1073741823)) != 0)
            {
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Primitives_Selector_SelectedItem(obj136, obj, null);
            }
        }
        private void Update_ViewModel_SecurityFilterChoices(global::System.Collections.Generic.IReadOnlyList<global::Pritabex.App.ViewModels.VaultSecurityFilterChoice> obj, int phase)
        {
            if ((phase & (-2147483647)) != 0)
            {
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ItemsControl_ItemsSource(obj137, obj, null);
            }
        }
        /// <summary>
        /// The caller runs this after Update_ViewModel_SecurityFilterChoices, so the chosen filter
        /// is already among obj137's items.
        /// </summary>
        private void Update_ViewModel_SelectedSecurityFilter(global::Pritabex.App.ViewModels.VaultSecurityFilterChoice obj, int phase)
        {
            if ((phase & (-1073741823)) != 0)
            {
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Primitives_Selector_SelectedItem(obj137, obj, null);
            }
        }
        private void Update_ViewModel_FrequentLoginsEmptyVisibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
        {
            if ((phase & (-1073741823)) != 0)
            {
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(obj149, obj);
            }
        }
        private void Update_ViewModel_FrequentLogins(global::System.Collections.ObjectModel.ObservableCollection<global::Pritabex.App.ViewModels.FrequentLoginPreview> obj, int phase)
        {
            if ((phase & (-2147483647)) != 0)
            {
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ItemsControl_ItemsSource(obj150, obj, null);
            }
        }
        /// <summary>
        /// FrequentLogins and this visibility both target obj150. The items were assigned earlier
        /// in the same pass.
        /// </summary>
        private void Update_ViewModel_FrequentLoginsVisibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
        {
            if ((phase & (-1073741823)) != 0)
            {
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(obj150, obj);
            }
        }
        /// <summary>
        /// RecentItems uses the same VaultPreviewItem type as VisibleItems but is a separate
        /// property, bound only to obj162.
        /// </summary>
        private void Update_ViewModel_RecentItems(global::System.Collections.ObjectModel.ObservableCollection<global::Pritabex.App.ViewModels.VaultPreviewItem> obj, int phase)
        {
            if ((phase & (-2147483647)) != 0)
            {
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ItemsControl_ItemsSource(obj162, obj, null);
            }
        }
        private void Update_ViewModel_LastUpdatedLabel(global::System.String obj, int phase)
        {
            if ((phase & (-1073741823)) != 0)
            {
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj164, obj, null);
            }
        }
        /// <summary>
        /// Counts on the dashboard use the same int.ToString() conversion, so 0 paired devices
        /// shows as "0".
        /// </summary>
        private void Update_ViewModel_PairedDeviceCount(global::System.Int32 obj, int phase)
        {
            if ((phase & (-1073741823)) != 0)
            {
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj169, obj.ToString(), null);
            }
        }
        private void Update_ViewModel_CategoryCount(global::System.Int32 obj, int phase)
        {
            if ((phase & (-1073741823)) != 0)
            {
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj170, obj.ToString(), null);
            }
        }
        private void Update_ViewModel_FavoriteItemsCount(global::System.Int32 obj, int phase)
        {
            if ((phase & (-1073741823)) != 0)
            {
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj171, obj.ToString(), null);
            }
        }
        private void Update_ViewModel_TotalItems(global::System.Int32 obj, int phase)
        {
            if ((phase & (-1073741823)) != 0)
            {
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj172, obj.ToString(), null);
            }
        }
        private void Update_ViewModel_SecurityScore(global::System.Int32 obj, int phase)
        {
            if ((phase & (-1073741823)) != 0)
            {
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Primitives_RangeBase_Value(obj176, obj);
            }
        }
        private void Update_ViewModel_SectionTitle(global::System.String obj, int phase)
        {
            if ((phase & (-1073741823)) != 0)
            {
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj181, obj, null);
            }
        }
        private void Update_ViewModel_SectionDescription(global::System.String obj, int phase)
        {
            if ((phase & (-1073741823)) != 0)
            {
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj182, obj, null);
            }
        }
        private void Update_ViewModel_SearchText(global::System.String obj, int phase)
        {
            if ((phase & (-1073741823)) != 0)
            {
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_AutoSuggestBox_Text(obj183, obj, null);
            }
        }
        private void Update_ViewModel_WinScpImportIsEnabled(global::System.Boolean obj, int phase)
        {
            if ((phase & (-1073741823)) != 0)
            {
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Control_IsEnabled(obj184, obj);
            }
        }
        private void Update_ViewModel_WinScpImportVisibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
        {
            if ((phase & (-1073741823)) != 0)
            {
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(obj184, obj);
            }
        }
        private void Update_ViewModel_LicenseButtonVisibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
        {
            if ((phase & (-1073741823)) != 0)
            {
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(obj190, obj);
            }
        }
        private void Update_ViewModel_GeneratedPassword(global::System.String obj, int phase)
        {
            if ((phase & (-1073741823)) != 0)
            {
                MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj219, obj, null);
            }
        }
    }
}
