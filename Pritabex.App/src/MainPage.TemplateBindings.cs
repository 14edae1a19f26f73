using System;
using System.Collections.Generic;
using Windows.Foundation.Collections;

using Pritabex.App.ViewModels;

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

using WinRT;
using Microsoft.UI.Xaml.Markup;

namespace Pritabex.App;

public sealed partial class MainPage : Page
{
        // Created with the page, so InitializeLayout can connect its elements as it builds them.
        private readonly PageBindings _bindings = new();

        /// <summary>
        /// Joins the view model to the tree InitializeLayout built: the page is the data root, the
        /// values are pushed when the page loads and the view model is let go when it unloads.
        /// </summary>
        private void InitializeBindings()
        {
            // Bindings here resolve against the page itself, not its DataContext.
            _bindings.SetDataRoot(this);
            // Loading comes before the first layout, so bound values are in place when the page is
            // first measured. Initialize does nothing if an update has already run.
            Loading += (_, _) => _bindings.Initialize();
            // The view model is let go on every unload. A page that loads again goes through
            // Loading again.
            Unloaded += (_, _) => _bindings.StopTracking();
        }

        /// <summary>
        /// A row of a list whose template has a binding class gets its binding object the first
        /// time it is realized; a recycled row is reset, a reused one bound to its new item.
        /// </summary>
        private static void AttachTemplateBindings(ListViewBase list, Func<FrameworkElement, IDataTemplateExtension> create)
        {
            // Each call adds a separate handler, so attaching twice to one list would create and
            // process binding objects twice for every row.
            list.ContainerContentChanging += (_, args) =>
            {
                // Skips a container whose template has not produced a FrameworkElement root yet;
                // nothing is bound or created for it.
                if (args.ItemContainer?.ContentTemplateRoot is not FrameworkElement root)
                {
                    return;
                }
                // The binding object is stored on the template root itself. So create runs once
                // per realized root, and a reused root keeps its object along with any Click
                // handlers create added.
                if (DataTemplate.GetExtensionInstance(root) is not { } bindings)
                {
                    bindings = create(root);
                    DataTemplate.SetExtensionInstance(root, bindings);
                }
                // Recycle has an empty body in the binding classes here. A recycled row therefore
                // keeps its old values until ProcessBindings binds it to a new item.
                if (args.InRecycleQueue)
                {
                    bindings.ResetTemplate();
                }
                else
                {
                    // The returned next phase is dropped and no update callback is registered.
                    // Rows are therefore only ever bound in phase 0.
                    bindings.ProcessBindings(args);
                }
            };
        }

        /// <summary>
        /// XamlReader templates carry no handlers: a realized row gets them here. Each is removed
        /// before it is added, so a reused row keeps exactly one.
        /// </summary>
        private static void AttachRowHandlers(ListViewBase list, Action<FrameworkElement> wire)
        {
            // The wire callback runs on every non-recycled content change, including each reuse of
            // a row. It must remove a handler before adding it, or handlers pile up.
            list.ContainerContentChanging += (_, args) =>
            {
                // Recycled rows are skipped; handlers are wired only when a row is about to show
                // an item.
                if (!args.InRecycleQueue && args.ItemContainer?.ContentTemplateRoot is FrameworkElement root)
                {
                    wire(root);
                }
            };
        }

        /// <summary>
        /// Each id must match a case label in the binding class's Connect. An id without a case
        /// falls to the default branch and is silently dropped, leaving that element unbound.
        /// </summary>
        private static T ConnectTemplate<T>(T bindings, FrameworkElement root, int rootId, params (int Id, string Name)[] parts)
            where T : IComponentConnector
        {
            bindings.Connect(rootId, root);
            foreach (var (id, name) in parts)
            {
                // FindName looks the part up by its x:Name in the template. A renamed element
                // therefore breaks the link here without any compile error.
                bindings.Connect(id, root.FindName(name));
            }
            return bindings;
        }

        private IDataTemplateExtension CreateVaultCardBindings(FrameworkElement root)
        {
            // The template must hold a Button named EditButton. If FindName finds nothing, the
            // cast gives null and subscribing to Click throws.
            var editButton = (Button)root.FindName("EditButton");
            // create only runs for a root that has no binding object yet, so this Click handler is
            // added once per realized root and is not stacked when the row is reused.
            editButton.Click += EditItemButton_OnClick;
            // Id 44 is the card root (a Border in VaultCardBindings.Connect); ids 45 to 55 are its
            // named parts.
            return ConnectTemplate(new VaultCardBindings(), root, 44,
                (45, "EditButton"), (46, "TypeText"), (47, "UpdatedText"), (48, "SubtitleText"), (49, "TitleText"),
                (50, "FavoriteIcon"), (51, "LockedIcon"), (52, "IconBorder"), (53, "SiteIconBorder"), (54, "SiteIconImage"), (55, "TypeIcon"));
        }

        private IDataTemplateExtension CreateVaultRowBindings(FrameworkElement root)
        {
            var editButton = (Button)root.FindName("EditButton");
            editButton.Click += EditItemButton_OnClick;
            // Id 57 is the row root; ids 58 to 69 are its parts. The order differs from the
            // card's, but each id still has to match its case in VaultRowBindings.Connect.
            return ConnectTemplate(new VaultRowBindings(), root, 57,
                (58, "SubtitleText"), (59, "TypeText"), (60, "TagsText"), (61, "UpdatedText"), (62, "TitleText"), (63, "FavoriteIcon"),
                (64, "LockedIcon"), (65, "EditButton"), (66, "IconBorder"), (67, "SiteIconBorder"), (68, "SiteIconImage"), (69, "TypeIcon"));
        }

        /// <summary>
        /// The frequent-login template root is itself the Button: the cast requires it, and the
        /// whole row is clickable. Id 152 is that Button; ids 153 to 159 are its parts.
        /// </summary>
        private IDataTemplateExtension CreateFrequentLoginBindings(FrameworkElement root)
        {
            ((Button)root).Click += FrequentLoginButton_OnClick;
            return ConnectTemplate(new FrequentLoginBindings(), root, 152,
                (153, "TitleText"), (154, "SubtitleText"), (155, "UsageText"), (156, "IconBorder"), (157, "SiteIconBorder"),
                (158, "SiteIconImage"), (159, "TypeIcon"));
        }

        /// <summary>
        /// A server group (CreateServerCategoryGroupTemplate: a grid of cards and two lines of text, matched by
        /// order): its grid shows and opens the cards like the vault grid.
        /// </summary>
        private IDataTemplateExtension CreateServerGroupBindings(FrameworkElement root)
        {
            // The group template's order is fixed: child 0 is the card grid, child 1 the name text
            // and child 2 the count text. Reordering the template reorders the bindings.
            var panel = (StackPanel)root;
            var cards = (GridView)panel.Children[0];
            // Cards open on click and are never selected, matching the vault grid.
            cards.IsItemClickEnabled = true;
            cards.SelectionMode = ListViewSelectionMode.None;
            // Each group's grid gets its own template from CreateVaultCardTemplate, so its cards
            // take the vault card bindings attached below.
            cards.ItemTemplate = CreateVaultCardTemplate();
            cards.ItemClick += VaultGrid_OnItemClick;
            // Runs once per group root, because create is only called for a root without a binding
            // object, so each group's grid gets one content-changing handler.
            AttachTemplateBindings(cards, CreateVaultCardBindings);
            var bindings = new ServerGroupBindings();
            // Ids 39 to 42 must match the case labels in ServerGroupBindings.Connect.
            bindings.Connect(39, panel);
            bindings.Connect(40, cards);
            // Child 1 feeds Name and child 2 feeds ItemCountLabel. Swapping the two text blocks in
            // the template swaps what they show.
            bindings.Connect(41, panel.Children[1]);
            bindings.Connect(42, panel.Children[2]);
            return bindings;
        }

        private partial class ServerGroupBindings: global::Microsoft.UI.Xaml.IDataTemplateExtension, global::Microsoft.UI.Xaml.Markup.IDataTemplateComponent, global::Microsoft.UI.Xaml.Markup.IComponentConnector, IMainPage_Bindings
        {
            /// <summary>
            /// Initialize
            /// </summary>
            public void Initialize()
            {
                if (!initialized)
                {
                    Update();
                }
            }
            
            /// <summary>
            /// Update
            /// </summary>
            public void Update()
            {
                this.Update_(dataRoot, NOT_PHASED);
                initialized = true;
            }
            

            /// <summary>
            /// StopTracking
            /// </summary>
            public void StopTracking()
            {
            }
            
            /// <summary>
            /// DisconnectUnloadedObject
            /// </summary>
            public void DisconnectUnloadedObject(int connectionId)
            {
                // This class loads no element on demand, so every id is an error.
                throw new global::System.ArgumentException("No unloadable elements to disconnect.");
            }

            /// <summary>
            /// SetDataRoot
            /// </summary>
            public bool SetDataRoot(object newDataRoot)
            {
                // Null leaves the previous root in place and reports false, so
                // DataContextChangedHandler skips the update.
                if (newDataRoot is not null)
                {
                    dataRoot = newDataRoot.As<global::Pritabex.App.ViewModels.ServerCategoryGroup>();
                    return true;
                }
                return false;
            }
            
            /// <summary>
            /// Update_
            /// </summary>
            /// <param name="obj">Source object to be updated.</param>
            /// <param name="phase">Current update phase. If NOT_PHASED, then all phases are updated.</param>
            private void Update_(global::Pritabex.App.ViewModels.ServerCategoryGroup obj, int phase)
            {
                if (obj != null)
                {
                    // Phase bits: (1 << 0) | NOT_PHASED is 0x80000001. ProcessBindings passes 1 <<
                    // 0 = 1 for phase 0, which passes; phase 2 would give 4, and 4 & 0x80000001 =
                    // 0 skips everything. Update passes NOT_PHASED, which passes every test.
                    if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                    {
                        Update_Items(obj.Items, phase);
                    }
                    if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                    {
                        Update_Name(obj.Name, phase);
                    }
                    if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                    {
                        Update_ItemCountLabel(obj.ItemCountLabel, phase);
                    }
                }
            }
                
            // Update_Items
            private void Update_Items(global::System.Collections.Generic.IReadOnlyList<global::Pritabex.App.ViewModels.VaultPreviewItem> obj, int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    // global::Pritabex.App.MainPage
                    global::Pritabex.App.MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ItemsControl_ItemsSource(cards, obj, null);
                }
            }
            // Update_Name
            private void Update_Name(string obj, int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    // global::Pritabex.App.MainPage
                    global::Pritabex.App.MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(nameText, obj, null);
                }
            }
            // Update_ItemCountLabel
            private void Update_ItemCountLabel(string obj, int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    // global::Pritabex.App.MainPage
                    global::Pritabex.App.MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(itemCountText, obj, null);
                }
            }
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [WinRTRuntimeClassName("Microsoft.UI.Xaml.IDataTemplateExtension")]
        [WinRTExposedType(typeof(WinRT.Pritabex_AppVtableClasses.MainPageTemplateBindingsWinRTTypeDetails))]
        private class VaultCardBindings: global::Microsoft.UI.Xaml.IDataTemplateExtension, global::Microsoft.UI.Xaml.Markup.IDataTemplateComponent, global::Microsoft.UI.Xaml.Markup.IComponentConnector, IMainPage_Bindings
        {
            private global::Pritabex.App.ViewModels.VaultPreviewItem dataRoot;
            private bool initialized = false;
            /// <summary>
            /// 1 &lt;&lt; 31 is the sign bit, so as an int it is -2147483648. Phase tests must use
            /// &amp; and != 0; a &gt; 0 test would reject it.
            /// </summary>
            private const int NOT_PHASED = (1 << 31);      // 0x80000000
            private const int DATA_CHANGED = 0x40000000;
            /// <summary>
            /// The DataContextChanged removal is attempted once per binding object, on its first
            /// phase-0 pass.
            /// </summary>
            private bool removedDataContextHandler = false;


            /// <summary>
            /// The root is held weakly. Every use goes through Target, and once the root is
            /// collected, updates that need it are skipped.
            /// </summary>
            private global::System.WeakReference root;
            private global::Microsoft.UI.Xaml.Controls.Button editButton;
            private global::Microsoft.UI.Xaml.Controls.TextBlock typeText;
            private global::Microsoft.UI.Xaml.Controls.TextBlock updatedText;
            private global::Microsoft.UI.Xaml.Controls.TextBlock subtitleText;
            private global::Microsoft.UI.Xaml.Controls.TextBlock titleText;
            private global::Microsoft.UI.Xaml.Controls.FontIcon favoriteIcon;
            private global::Microsoft.UI.Xaml.Controls.FontIcon lockedIcon;
            private global::Microsoft.UI.Xaml.Controls.Border iconBorder;
            private global::Microsoft.UI.Xaml.Controls.Border siteIconBorder;
            private global::Microsoft.UI.Xaml.Controls.Image siteIconImage;
            private global::Microsoft.UI.Xaml.Controls.FontIcon typeIcon;

            public VaultCardBindings()
            {
            }

            // IComponentConnector

            /// <summary>
            /// Connect
            /// </summary>
            public void Connect(int connectionId, object target)
            {
                // Cases 44 to 55 must match the ids CreateVaultCardBindings passes in.
                switch(connectionId)
                {
                    default:
                        break;
                    case 44:
                        // The card root must be a Border; Update_CardOpacity casts Target back to
                        // Border.
                        this.root = new global::System.WeakReference(target.As<global::Microsoft.UI.Xaml.Controls.Border>());
                        break;
                    case 45:
                        this.editButton = target.As<global::Microsoft.UI.Xaml.Controls.Button>();
                        break;
                    case 46:
                        this.typeText = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                        break;
                    case 47:
                        this.updatedText = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                        break;
                    case 48:
                        this.subtitleText = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                        break;
                    case 49:
                        this.titleText = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                        break;
                    case 50:
                        this.favoriteIcon = target.As<global::Microsoft.UI.Xaml.Controls.FontIcon>();
                        break;
                    case 51:
                        this.lockedIcon = target.As<global::Microsoft.UI.Xaml.Controls.FontIcon>();
                        break;
                    case 52:
                        this.iconBorder = target.As<global::Microsoft.UI.Xaml.Controls.Border>();
                        break;
                    case 53:
                        this.siteIconBorder = target.As<global::Microsoft.UI.Xaml.Controls.Border>();
                        break;
                    case 54:
                        this.siteIconImage = target.As<global::Microsoft.UI.Xaml.Controls.Image>();
                        break;
                    case 55:
                        this.typeIcon = target.As<global::Microsoft.UI.Xaml.Controls.FontIcon>();
                        break;
                }
            }
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
            public global::Microsoft.UI.Xaml.Markup.IComponentConnector GetBindingConnector(int connectionId ,object target)
            {
                // No nested connectors: every element of the card is connected directly through
                // Connect.
                return null;
            }
            
            public void DataContextChangedHandler(global::Microsoft.UI.Xaml.FrameworkElement sender, global::Microsoft.UI.Xaml.DataContextChangedEventArgs args)
            {
                // A null data context is ignored: SetDataRoot returns false, and the last values
                // stay on screen.
                if (SetDataRoot(args.NewValue))
                {
                    Update();
                }
            }

            // IDataTemplateComponent

            /// <summary>
            /// ProcessBinding
            /// </summary>
            public bool ProcessBinding(uint phase)
            {
                // Only the ProcessBindings overloads are supported; this per-phase entry point
                // always throws.
                throw new global::System.NotSupportedException();
            }
            
            /// <summary>
            /// ProcessBindings
            /// </summary>
            public int ProcessBindings(global::Microsoft.UI.Xaml.Controls.ContainerContentChangingEventArgs args)
            {
                // args.Phase is unsigned; phases here stay small, so the cast to int keeps the
                // value.
                ProcessBindings(args.Item, args.ItemIndex, (int)(args.Phase), out var nextPhase);
                return nextPhase;
            }

            /// <summary>
            /// ResetTemplate
            /// </summary>
            public void ResetTemplate()
            {
                Recycle();
            }

            /// <summary>
            /// ProcessBindings
            /// </summary>
            public void ProcessBindings(global::System.Object item, int itemIndex, int phase, out int nextPhase)
            {
                // -1 asks for no further phase.
                nextPhase = -1;

                if (phase == 0)
                {
                    SetDataRoot(item);

                    if (!removedDataContextHandler)
                    {
                        removedDataContextHandler = true;
                        // If the root has already been collected, the flag stays set anyway, so
                        // the removal is never tried again for this binding object.
                        if (this.root.Target is global::Microsoft.UI.Xaml.Controls.Border rootElement)
                        {
                            // From here on the row is driven by ProcessBindings rather than by
                            // data-context changes.
                            rootElement.DataContextChanged -= DataContextChangedHandler;
                        }
                    }
                    // Set here so that a later Initialize does not repeat a full update over
                    // values this row has just received.
                    initialized = true;
                }
                // Updates from the item passed in, not from dataRoot. A null item writes nothing,
                // and SetDataRoot above keeps the previous root, so the row keeps its old values.
                Update_(item.As<global::Pritabex.App.ViewModels.VaultPreviewItem>(), 1 << phase);
            }

            /// <summary>
            /// Recycle
            /// </summary>
            public void Recycle()
            {
            }

            /// <summary>
            /// Initialize
            /// </summary>
            public void Initialize()
            {
                // Runs a full update only if neither Update nor a phase-0 bind has happened yet.
                if (!initialized)
                {
                    Update();
                }
            }
            
            /// <summary>
            /// Update
            /// </summary>
            public void Update()
            {
                // Pushes every property from dataRoot. If dataRoot was never set, Update_ receives
                // null and changes nothing, yet the binding still counts as initialized.
                this.Update_(dataRoot, NOT_PHASED);
                initialized = true;
            }
            

            /// <summary>
            /// StopTracking
            /// </summary>
            public void StopTracking()
            {
            }
            
            /// <summary>
            /// DisconnectUnloadedObject
            /// </summary>
            public void DisconnectUnloadedObject(int connectionId)
            {
                // This class loads no element on demand, so every id is an error.
                throw new global::System.ArgumentException("No unloadable elements to disconnect.");
            }

            /// <summary>
            /// SetDataRoot
            /// </summary>
            public bool SetDataRoot(object newDataRoot)
            {
                // Null leaves the previous root in place and reports false, so callers skip the
                // update.
                if (newDataRoot is not null)
                {
                    dataRoot = newDataRoot.As<global::Pritabex.App.ViewModels.VaultPreviewItem>();
                    return true;
                }
                return false;
            }
            
            /// <summary>
            /// Update_
            /// </summary>
            /// <param name="obj">Source object to be updated.</param>
            /// <param name="phase">Current update phase. If NOT_PHASED, then all phases are updated.</param>
            private void Update_(global::Pritabex.App.ViewModels.VaultPreviewItem obj, int phase)
            {
                // A null item leaves every element exactly as it was.
                if (obj != null)
                {
                    if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                    {
                        Update_CardOpacity(obj.CardOpacity, phase);
                    }
                    if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                    {
                        Update_Item(obj.Item, phase);
                    }
                    if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                    {
                        Update_EditVisibility(obj.EditVisibility, phase);
                    }
                    if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                    {
                        Update_Type(obj.Type, phase);
                    }
                    if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                    {
                        Update_UpdatedLabel(obj.UpdatedLabel, phase);
                    }
                    if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                    {
                        Update_Subtitle(obj.Subtitle, phase);
                    }
                    if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                    {
                        Update_Title(obj.Title, phase);
                    }
                    if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                    {
                        Update_FavoriteVisibility(obj.FavoriteVisibility, phase);
                    }
                    if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                    {
                        Update_LockedVisibility(obj.LockedVisibility, phase);
                    }
                    if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                    {
                        // Background and fallback visibility both target iconBorder. The fallback
                        // border and siteIconBorder are toggled separately, so the two
                        // visibilities must agree for only one of them to show.
                        Update_IconBackground(obj.IconBackground, phase);
                    }
                    if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                    {
                        Update_FallbackIconVisibility(obj.FallbackIconVisibility, phase);
                    }
                    if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                    {
                        Update_SiteIconVisibility(obj.SiteIconVisibility, phase);
                    }
                    if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                    {
                        // A null icon clears the image, so a reused card does not keep showing the
                        // previous site's icon.
                        Update_SiteIcon(obj.SiteIcon, phase);
                    }
                    if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                    {
                        // Foreground and glyph both go to typeIcon; either can change without the
                        // other.
                        Update_IconForeground(obj.IconForeground, phase);
                    }
                    if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                    {
                        Update_IconGlyph(obj.IconGlyph, phase);
                    }
                }
            }
                
            // Update_CardOpacity
            private void Update_CardOpacity(double obj, int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    // Skips opacity if the root is gone; the cast assumes the Border connected
                    // under id 44.
                    if (this.root.Target is null) return;
                    // global::Pritabex.App.MainPage
                    global::Pritabex.App.MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Opacity((global::Microsoft.UI.Xaml.Controls.Border)this.root.Target, obj);
                }
            }
            // Update_Item
            private void Update_Item(global::Pritabex.Domain.VaultItem obj, int phase)
            {
                // The edit button carries the row's domain item in Tag.
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    // global::Pritabex.App.MainPage
                    global::Pritabex.App.MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_FrameworkElement_Tag(editButton, obj, null);
                }
            }
            // Update_EditVisibility
            private void Update_EditVisibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    // global::Pritabex.App.MainPage
                    global::Pritabex.App.MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(editButton, obj);
                }
            }
            // Update_Type
            private void Update_Type(string obj, int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    // global::Pritabex.App.MainPage
                    global::Pritabex.App.MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(typeText, obj, null);
                }
            }
            // Update_UpdatedLabel
            private void Update_UpdatedLabel(string obj, int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    // global::Pritabex.App.MainPage
                    global::Pritabex.App.MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(updatedText, obj, null);
                }
            }
            // Update_Subtitle
            private void Update_Subtitle(string obj, int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    // global::Pritabex.App.MainPage
                    global::Pritabex.App.MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(subtitleText, obj, null);
                }
            }
            // Update_Title
            private void Update_Title(string obj, int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    // global::Pritabex.App.MainPage
                    global::Pritabex.App.MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(titleText, obj, null);
                }
            }
            // Update_FavoriteVisibility
            private void Update_FavoriteVisibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    // global::Pritabex.App.MainPage
                    global::Pritabex.App.MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(favoriteIcon, obj);
                }
            }
            // Update_LockedVisibility
            private void Update_LockedVisibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    // global::Pritabex.App.MainPage
                    global::Pritabex.App.MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(lockedIcon, obj);
                }
            }
            // Update_IconBackground
            private void Update_IconBackground(global::Microsoft.UI.Xaml.Media.Brush obj, int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    // global::Pritabex.App.MainPage
                    global::Pritabex.App.MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Border_Background(iconBorder, obj, null);
                }
            }
            // Update_FallbackIconVisibility
            private void Update_FallbackIconVisibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    // global::Pritabex.App.MainPage
                    global::Pritabex.App.MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(iconBorder, obj);
                }
            }
            // Update_SiteIconVisibility
            private void Update_SiteIconVisibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    // global::Pritabex.App.MainPage
                    global::Pritabex.App.MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(siteIconBorder, obj);
                }
            }
            // Update_SiteIcon
            private void Update_SiteIcon(global::Microsoft.UI.Xaml.Media.ImageSource obj, int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    // global::Pritabex.App.MainPage
                    global::Pritabex.App.MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Image_Source(siteIconImage, obj, null);
                }
            }
            // Update_IconForeground
            private void Update_IconForeground(global::Microsoft.UI.Xaml.Media.Brush obj, int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    // global::Pritabex.App.MainPage
                    global::Pritabex.App.MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_IconElement_Foreground(typeIcon, obj, null);
                }
            }
            // Update_IconGlyph
            private void Update_IconGlyph(string obj, int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    // global::Pritabex.App.MainPage
                    global::Pritabex.App.MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_FontIcon_Glyph(typeIcon, obj, null);
                }
            }

        }
        

        [System.Diagnostics.DebuggerNonUserCode]
        [WinRTRuntimeClassName("Microsoft.UI.Xaml.IDataTemplateExtension")]
        [WinRTExposedType(typeof(WinRT.Pritabex_AppVtableClasses.MainPageTemplateBindingsWinRTTypeDetails))]
        private class VaultRowBindings: global::Microsoft.UI.Xaml.IDataTemplateExtension, global::Microsoft.UI.Xaml.Markup.IDataTemplateComponent, global::Microsoft.UI.Xaml.Markup.IComponentConnector, IMainPage_Bindings
        {
            private global::Pritabex.App.ViewModels.VaultPreviewItem dataRoot;
            private bool initialized = false;
            private const int NOT_PHASED = (1 << 31);      // 0x80000000
            private const int DATA_CHANGED = 0x40000000;
            private bool removedDataContextHandler = false;


            /// <summary>
            /// The root is held weakly, as for the card; every opacity write checks Target first.
            /// </summary>
            private global::System.WeakReference root;
            private global::Microsoft.UI.Xaml.Controls.TextBlock subtitleText;
            private global::Microsoft.UI.Xaml.Controls.TextBlock typeText;
            private global::Microsoft.UI.Xaml.Controls.TextBlock tagsText;
            private global::Microsoft.UI.Xaml.Controls.TextBlock updatedText;
            private global::Microsoft.UI.Xaml.Controls.TextBlock titleText;
            private global::Microsoft.UI.Xaml.Controls.FontIcon favoriteIcon;
            private global::Microsoft.UI.Xaml.Controls.FontIcon lockedIcon;
            private global::Microsoft.UI.Xaml.Controls.Button editButton;
            private global::Microsoft.UI.Xaml.Controls.Border iconBorder;
            private global::Microsoft.UI.Xaml.Controls.Border siteIconBorder;
            private global::Microsoft.UI.Xaml.Controls.Image siteIconImage;
            private global::Microsoft.UI.Xaml.Controls.FontIcon typeIcon;

            public VaultRowBindings()
            {
            }

            // IComponentConnector

            /// <summary>
            /// Connect
            /// </summary>
            public void Connect(int connectionId, object target)
            {
                // Cases 57 to 69 must match the ids CreateVaultRowBindings passes in.
                switch(connectionId)
                {
                    default:
                        break;
                    case 57:
                        this.root = new global::System.WeakReference(target.As<global::Microsoft.UI.Xaml.Controls.Border>());
                        break;
                    case 58:
                        this.subtitleText = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                        break;
                    case 59:
                        this.typeText = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                        break;
                    case 60:
                        this.tagsText = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                        break;
                    case 61:
                        this.updatedText = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                        break;
                    case 62:
                        this.titleText = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                        break;
                    case 63:
                        this.favoriteIcon = target.As<global::Microsoft.UI.Xaml.Controls.FontIcon>();
                        break;
                    case 64:
                        this.lockedIcon = target.As<global::Microsoft.UI.Xaml.Controls.FontIcon>();
                        break;
                    case 65:
                        this.editButton = target.As<global::Microsoft.UI.Xaml.Controls.Button>();
                        break;
                    case 66:
                        this.iconBorder = target.As<global::Microsoft.UI.Xaml.Controls.Border>();
                        break;
                    case 67:
                        this.siteIconBorder = target.As<global::Microsoft.UI.Xaml.Controls.Border>();
                        break;
                    case 68:
                        this.siteIconImage = target.As<global::Microsoft.UI.Xaml.Controls.Image>();
                        break;
                    case 69:
                        this.typeIcon = target.As<global::Microsoft.UI.Xaml.Controls.FontIcon>();
                        break;
                }
            }
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
            public global::Microsoft.UI.Xaml.Markup.IComponentConnector GetBindingConnector(int connectionId ,object target)
            {
                return null;
            }
            
            /// <summary>
            /// A null data context is ignored, and the row keeps its last values.
            /// </summary>
            public void DataContextChangedHandler(global::Microsoft.UI.Xaml.FrameworkElement sender, global::Microsoft.UI.Xaml.DataContextChangedEventArgs args)
            {
                if (SetDataRoot(args.NewValue))
                {
                    Update();
                }
            }

            // IDataTemplateComponent

            /// <summary>
            /// ProcessBinding
            /// </summary>
            public bool ProcessBinding(uint phase)
            {
                throw new global::System.NotSupportedException();
            }
            
            /// <summary>
            /// ProcessBindings
            /// </summary>
            public int ProcessBindings(global::Microsoft.UI.Xaml.Controls.ContainerContentChangingEventArgs args)
            {
                ProcessBindings(args.Item, args.ItemIndex, (int)(args.Phase), out var nextPhase);
                return nextPhase;
            }

            /// <summary>
            /// ResetTemplate
            /// </summary>
            public void ResetTemplate()
            {
                Recycle();
            }

            /// <summary>
            /// ProcessBindings
            /// </summary>
            public void ProcessBindings(global::System.Object item, int itemIndex, int phase, out int nextPhase)
            {
                nextPhase = -1;

                // Only phase 0 sets the data root and runs the one-time handler removal, as in the
                // card bindings.
                if (phase == 0)
                {
                    SetDataRoot(item);

                    if (!removedDataContextHandler)
                    {
                        removedDataContextHandler = true;
                        // A collected root leaves the flag set, so the removal is not retried.
                        if (this.root.Target is global::Microsoft.UI.Xaml.Controls.Border rootElement)
                        {
                            rootElement.DataContextChanged -= DataContextChangedHandler;
                        }
                    }
                    initialized = true;
                }
                // A null item writes nothing, and the row keeps the previous values.
                Update_(item.As<global::Pritabex.App.ViewModels.VaultPreviewItem>(), 1 << phase);
            }

            /// <summary>
            /// Recycle
            /// </summary>
            public void Recycle()
            {
            }

            /// <summary>
            /// Initialize
            /// </summary>
            public void Initialize()
            {
                if (!initialized)
                {
                    Update();
                }
            }
            
            /// <summary>
            /// Update
            /// </summary>
            public void Update()
            {
                this.Update_(dataRoot, NOT_PHASED);
                initialized = true;
            }
            

            /// <summary>
            /// StopTracking
            /// </summary>
            public void StopTracking()
            {
            }
            
            /// <summary>
            /// DisconnectUnloadedObject
            /// </summary>
            public void DisconnectUnloadedObject(int connectionId)
            {
                throw new global::System.ArgumentException("No unloadable elements to disconnect.");
            }

            /// <summary>
            /// SetDataRoot
            /// </summary>
            public bool SetDataRoot(object newDataRoot)
            {
                if (newDataRoot is not null)
                {
                    dataRoot = newDataRoot.As<global::Pritabex.App.ViewModels.VaultPreviewItem>();
                    return true;
                }
                return false;
            }
            
            /// <summary>
            /// Update_
            /// </summary>
            /// <param name="obj">Source object to be updated.</param>
            /// <param name="phase">Current update phase. If NOT_PHASED, then all phases are updated.</param>
            private void Update_(global::Pritabex.App.ViewModels.VaultPreviewItem obj, int phase)
            {
                // Same order and targets as the card, plus the tags line.
                if (obj != null)
                {
                    if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                    {
                        Update_CardOpacity(obj.CardOpacity, phase);
                    }
                    if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                    {
                        Update_Subtitle(obj.Subtitle, phase);
                    }
                    if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                    {
                        Update_Type(obj.Type, phase);
                    }
                    if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                    {
                        Update_TagsLabel(obj.TagsLabel, phase);
                    }
                    if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                    {
                        Update_UpdatedLabel(obj.UpdatedLabel, phase);
                    }
                    if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                    {
                        Update_Title(obj.Title, phase);
                    }
                    if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                    {
                        Update_FavoriteVisibility(obj.FavoriteVisibility, phase);
                    }
                    if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                    {
                        Update_LockedVisibility(obj.LockedVisibility, phase);
                    }
                    if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                    {
                        Update_Item(obj.Item, phase);
                    }
                    if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                    {
                        Update_EditVisibility(obj.EditVisibility, phase);
                    }
                    if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                    {
                        Update_IconBackground(obj.IconBackground, phase);
                    }
                    if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                    {
                        // Shares iconBorder with the background above; its visibility must agree
                        // with siteIconBorder below.
                        Update_FallbackIconVisibility(obj.FallbackIconVisibility, phase);
                    }
                    if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                    {
                        Update_SiteIconVisibility(obj.SiteIconVisibility, phase);
                    }
                    if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                    {
                        // A null icon clears the image, so a reused row drops the previous site's
                        // icon.
                        Update_SiteIcon(obj.SiteIcon, phase);
                    }
                    if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                    {
                        Update_IconForeground(obj.IconForeground, phase);
                    }
                    if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                    {
                        Update_IconGlyph(obj.IconGlyph, phase);
                    }
                }
            }
                
            // Update_CardOpacity
            private void Update_CardOpacity(double obj, int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    // Skips opacity once the root has been collected.
                    if (this.root.Target is null) return;
                    // global::Pritabex.App.MainPage
                    global::Pritabex.App.MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Opacity((global::Microsoft.UI.Xaml.Controls.Border)this.root.Target, obj);
                }
            }
            // Update_Subtitle
            private void Update_Subtitle(string obj, int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    // global::Pritabex.App.MainPage
                    global::Pritabex.App.MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(subtitleText, obj, null);
                }
            }
            // Update_Type
            private void Update_Type(string obj, int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    // global::Pritabex.App.MainPage
                    global::Pritabex.App.MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(typeText, obj, null);
                }
            }
            // Update_TagsLabel
            private void Update_TagsLabel(string obj, int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    // global::Pritabex.App.MainPage
                    global::Pritabex.App.MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(tagsText, obj, null);
                }
            }
            // Update_UpdatedLabel
            private void Update_UpdatedLabel(string obj, int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    // global::Pritabex.App.MainPage
                    global::Pritabex.App.MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(updatedText, obj, null);
                }
            }
            // Update_Title
            private void Update_Title(string obj, int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    // global::Pritabex.App.MainPage
                    global::Pritabex.App.MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(titleText, obj, null);
                }
            }
            // Update_FavoriteVisibility
            private void Update_FavoriteVisibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    // global::Pritabex.App.MainPage
                    global::Pritabex.App.MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(favoriteIcon, obj);
                }
            }
            // Update_LockedVisibility
            private void Update_LockedVisibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    // global::Pritabex.App.MainPage
                    global::Pritabex.App.MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(lockedIcon, obj);
                }
            }
            // Update_Item
            private void Update_Item(global::Pritabex.Domain.VaultItem obj, int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    // global::Pritabex.App.MainPage
                    global::Pritabex.App.MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_FrameworkElement_Tag(editButton, obj, null);
                }
            }
            // Update_EditVisibility
            private void Update_EditVisibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    // global::Pritabex.App.MainPage
                    global::Pritabex.App.MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(editButton, obj);
                }
            }
            // Update_IconBackground
            private void Update_IconBackground(global::Microsoft.UI.Xaml.Media.Brush obj, int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    // global::Pritabex.App.MainPage
                    global::Pritabex.App.MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Border_Background(iconBorder, obj, null);
                }
            }
            // Update_FallbackIconVisibility
            private void Update_FallbackIconVisibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    // global::Pritabex.App.MainPage
                    global::Pritabex.App.MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(iconBorder, obj);
                }
            }
            // Update_SiteIconVisibility
            private void Update_SiteIconVisibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    // global::Pritabex.App.MainPage
                    global::Pritabex.App.MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(siteIconBorder, obj);
                }
            }
            // Update_SiteIcon
            private void Update_SiteIcon(global::Microsoft.UI.Xaml.Media.ImageSource obj, int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    // global::Pritabex.App.MainPage
                    global::Pritabex.App.MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Image_Source(siteIconImage, obj, null);
                }
            }
            // Update_IconForeground
            private void Update_IconForeground(global::Microsoft.UI.Xaml.Media.Brush obj, int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    // global::Pritabex.App.MainPage
                    global::Pritabex.App.MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_IconElement_Foreground(typeIcon, obj, null);
                }
            }
            // Update_IconGlyph
            private void Update_IconGlyph(string obj, int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    // global::Pritabex.App.MainPage
                    global::Pritabex.App.MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_FontIcon_Glyph(typeIcon, obj, null);
                }
            }

        }
        


        [System.Diagnostics.DebuggerNonUserCode]
        [WinRTRuntimeClassName("Microsoft.UI.Xaml.IDataTemplateExtension")]
        private partial class FrequentLoginBindings: global::Microsoft.UI.Xaml.IDataTemplateExtension, global::Microsoft.UI.Xaml.Markup.IDataTemplateComponent, global::Microsoft.UI.Xaml.Markup.IComponentConnector, IMainPage_Bindings
        {
            private global::Pritabex.App.ViewModels.FrequentLoginPreview dataRoot;
            private bool initialized = false;
            private const int NOT_PHASED = (1 << 31);      // 0x80000000
            private const int DATA_CHANGED = 0x40000000;
            private bool removedDataContextHandler = false;


            private global::System.WeakReference root;
            private global::Microsoft.UI.Xaml.Controls.TextBlock titleText;
            private global::Microsoft.UI.Xaml.Controls.TextBlock subtitleText;
            private global::Microsoft.UI.Xaml.Controls.TextBlock usageText;
            private global::Microsoft.UI.Xaml.Controls.Border iconBorder;
            private global::Microsoft.UI.Xaml.Controls.Border siteIconBorder;
            private global::Microsoft.UI.Xaml.Controls.Image siteIconImage;
            private global::Microsoft.UI.Xaml.Controls.FontIcon typeIcon;

            public FrequentLoginBindings()
            {
            }

            // IComponentConnector

            /// <summary>
            /// Connect
            /// </summary>
            public void Connect(int connectionId, object target)
            {
                // Cases 152 to 159 must match the ids CreateFrequentLoginBindings passes in.
                switch(connectionId)
                {
                    default:
                        break;
                    case 152:
                        // The root here is a Button, not a Border; a collected root makes the
                        // handler removal below a no-op.
                        this.root = new global::System.WeakReference(target.As<global::Microsoft.UI.Xaml.Controls.Button>());
                        break;
                    case 153:
                        this.titleText = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                        break;
                    case 154:
                        this.subtitleText = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                        break;
                    case 155:
                        this.usageText = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                        break;
                    case 156:
                        this.iconBorder = target.As<global::Microsoft.UI.Xaml.Controls.Border>();
                        break;
                    case 157:
                        this.siteIconBorder = target.As<global::Microsoft.UI.Xaml.Controls.Border>();
                        break;
                    case 158:
                        this.siteIconImage = target.As<global::Microsoft.UI.Xaml.Controls.Image>();
                        break;
                    case 159:
                        this.typeIcon = target.As<global::Microsoft.UI.Xaml.Controls.FontIcon>();
                        break;
                }
            }
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
            public global::Microsoft.UI.Xaml.Markup.IComponentConnector GetBindingConnector(int connectionId ,object target)
            {
                return null;
            }
            
            public void DataContextChangedHandler(global::Microsoft.UI.Xaml.FrameworkElement sender, global::Microsoft.UI.Xaml.DataContextChangedEventArgs args)
            {
                if (SetDataRoot(args.NewValue))
                {
                    Update();
                }
            }

            // IDataTemplateComponent

            /// <summary>
            /// ProcessBinding
            /// </summary>
            public bool ProcessBinding(uint phase)
            {
                throw new global::System.NotSupportedException();
            }
            
            /// <summary>
            /// ProcessBindings
            /// </summary>
            public int ProcessBindings(global::Microsoft.UI.Xaml.Controls.ContainerContentChangingEventArgs args)
            {
                ProcessBindings(args.Item, args.ItemIndex, (int)(args.Phase), out var nextPhase);
                return nextPhase;
            }

            /// <summary>
            /// ResetTemplate
            /// </summary>
            public void ResetTemplate()
            {
                Recycle();
            }

            /// <summary>
            /// ProcessBindings
            /// </summary>
            public void ProcessBindings(global::System.Object item, int itemIndex, int phase, out int nextPhase)
            {
                nextPhase = -1;

                // Phase 0 sets the data root and runs the one-time handler removal; later phases
                // write nothing.
                if (phase == 0)
                {
                    SetDataRoot(item);

                    if (!removedDataContextHandler)
                    {
                        removedDataContextHandler = true;
                        if (this.root.Target is global::Microsoft.UI.Xaml.Controls.Button rootElement)
                        {
                            rootElement.DataContextChanged -= DataContextChangedHandler;
                        }
                    }
                    initialized = true;
                }
                // A null item writes nothing, so a reused row keeps the previous login's values.
                Update_(item.As<global::Pritabex.App.ViewModels.FrequentLoginPreview>(), 1 << phase);
            }

            /// <summary>
            /// Recycle
            /// </summary>
            public void Recycle()
            {
            }

            /// <summary>
            /// Initialize
            /// </summary>
            public void Initialize()
            {
                // Runs a full update only if no bind has happened yet.
                if (!initialized)
                {
                    Update();
                }
            }
            
            /// <summary>
            /// Update
            /// </summary>
            public void Update()
            {
                // NOT_PHASED makes Update_ write the preview values and the usage label together.
                this.Update_(dataRoot, NOT_PHASED);
                initialized = true;
            }
            
        }

        /// <summary>
        /// The lifecycle shared by the page's bindings and the template binding classes: first
        /// push, full update, release and on-demand disconnect.
        /// </summary>
        private interface IMainPage_Bindings
        {
            void Initialize();
            void Update();
            void StopTracking();
            void DisconnectUnloadedObject(int connectionId);
        }

        /// <summary>
        /// The setters the binding classes call. A null value takes targetNullValue when one is given.
        /// </summary>
        private static class XamlBindingSetters
        {
            /// <summary>
            /// A null value with no targetNullValue stays null, which clears the property. A given
            /// string is converted to T by XamlBindingHelper, and the cast throws if the result is
            /// not a T.
            /// </summary>
            private static T OrTargetNull<T>(T value, string targetNullValue) where T : class =>
                value ?? (targetNullValue is null ? null : (T)global::Microsoft.UI.Xaml.Markup.XamlBindingHelper.ConvertValue(typeof(T), targetNullValue));

            /// <summary>
            /// Value-type setters have no null path; they write the value as given.
            /// </summary>
            public static void Set_Microsoft_UI_Xaml_UIElement_Visibility(global::Microsoft.UI.Xaml.UIElement obj, global::Microsoft.UI.Xaml.Visibility value) => obj.Visibility = value;
            public static void Set_Microsoft_UI_Xaml_UIElement_Opacity(global::Microsoft.UI.Xaml.UIElement obj, double value) => obj.Opacity = value;
            /// <summary>
            /// Text never receives null: a null value falls back to targetNullValue, then to the
            /// empty string.
            /// </summary>
            public static void Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(global::Microsoft.UI.Xaml.Controls.TextBlock obj, string value, string targetNullValue) => obj.Text = value ?? targetNullValue ?? string.Empty;
            /// <summary>
            /// For object-typed targets the fallback string itself becomes the value with no
            /// conversion. With both values null, the property is set to null.
            /// </summary>
            public static void Set_Microsoft_UI_Xaml_Controls_ItemsControl_ItemsSource(global::Microsoft.UI.Xaml.Controls.ItemsControl obj, object value, string targetNullValue) => obj.ItemsSource = value ?? targetNullValue;
            public static void Set_Microsoft_UI_Xaml_Controls_Primitives_Selector_SelectedItem(global::Microsoft.UI.Xaml.Controls.Primitives.Selector obj, object value, string targetNullValue) => obj.SelectedItem = value ?? targetNullValue;
            public static void Set_Microsoft_UI_Xaml_Controls_ContentControl_Content(global::Microsoft.UI.Xaml.Controls.ContentControl obj, object value, string targetNullValue) => obj.Content = value ?? targetNullValue;
            public static void Set_Microsoft_UI_Xaml_Controls_Control_IsEnabled(global::Microsoft.UI.Xaml.Controls.Control obj, bool value) => obj.IsEnabled = value;
            public static void Set_Microsoft_UI_Xaml_Controls_ProgressRing_IsActive(global::Microsoft.UI.Xaml.Controls.ProgressRing obj, bool value) => obj.IsActive = value;
            public static void Set_Microsoft_UI_Xaml_FrameworkElement_Tag(global::Microsoft.UI.Xaml.FrameworkElement obj, object value, string targetNullValue) => obj.Tag = value ?? targetNullValue;
            public static void Set_Microsoft_UI_Xaml_Controls_Border_Background(global::Microsoft.UI.Xaml.Controls.Border obj, global::Microsoft.UI.Xaml.Media.Brush value, string targetNullValue) => obj.Background = OrTargetNull(value, targetNullValue);
            public static void Set_Microsoft_UI_Xaml_Controls_Image_Source(global::Microsoft.UI.Xaml.Controls.Image obj, global::Microsoft.UI.Xaml.Media.ImageSource value, string targetNullValue) => obj.Source = OrTargetNull(value, targetNullValue);
            public static void Set_Microsoft_UI_Xaml_Controls_IconElement_Foreground(global::Microsoft.UI.Xaml.Controls.IconElement obj, global::Microsoft.UI.Xaml.Media.Brush value, string targetNullValue) => obj.Foreground = OrTargetNull(value, targetNullValue);
            /// <summary>
            /// Glyph follows the same fallback as Text, so a null glyph clears the icon instead of
            /// keeping the last one.
            /// </summary>
            public static void Set_Microsoft_UI_Xaml_Controls_FontIcon_Glyph(global::Microsoft.UI.Xaml.Controls.FontIcon obj, string value, string targetNullValue) => obj.Glyph = value ?? targetNullValue ?? string.Empty;
            public static void Set_Microsoft_UI_Xaml_Controls_Primitives_RangeBase_Value(global::Microsoft.UI.Xaml.Controls.Primitives.RangeBase obj, double value) => obj.Value = value;
            // Written only on a change, so the echo of the user's own typing leaves the caret alone.
            public static void Set_Microsoft_UI_Xaml_Controls_AutoSuggestBox_Text(global::Microsoft.UI.Xaml.Controls.AutoSuggestBox obj, string value, string targetNullValue)
            {
                value ??= targetNullValue ?? string.Empty;
                // The null value is made empty first, so a null value and an empty box compare
                // equal and cause no write.
                if (obj.Text != value)
                {
                    obj.Text = value;
                }
            }
        }

        private partial class ServerGroupBindings
        {
            private global::Pritabex.App.ViewModels.ServerCategoryGroup dataRoot;
            private bool initialized = false;
            private const int NOT_PHASED = (1 << 31);      // 0x80000000
            private const int DATA_CHANGED = 0x40000000;
            private bool removedDataContextHandler = false;

            private global::System.WeakReference root;
            private global::Microsoft.UI.Xaml.Controls.GridView cards;
            private global::Microsoft.UI.Xaml.Controls.TextBlock nameText;
            private global::Microsoft.UI.Xaml.Controls.TextBlock itemCountText;

            public void Connect(int connectionId, object target)
            {
                // Cases 39 to 42 must match the ids CreateServerGroupBindings connects.
                switch (connectionId)
                {
                    default:
                        break;
                    case 39:
                        // The group root must be a StackPanel; the handler removal in
                        // ProcessBindings checks for that type.
                        this.root = new global::System.WeakReference(target.As<global::Microsoft.UI.Xaml.Controls.StackPanel>());
                        break;
                    case 40:
                        this.cards = target.As<global::Microsoft.UI.Xaml.Controls.GridView>();
                        break;
                    case 41:
                        this.nameText = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                        break;
                    case 42:
                        this.itemCountText = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                        break;
                }
            }

            public global::Microsoft.UI.Xaml.Markup.IComponentConnector GetBindingConnector(int connectionId, object target)
            {
                return null;
            }

            public void DataContextChangedHandler(global::Microsoft.UI.Xaml.FrameworkElement sender, global::Microsoft.UI.Xaml.DataContextChangedEventArgs args)
            {
                // A null data context is ignored, and the group keeps its last values.
                if (SetDataRoot(args.NewValue))
                {
                    Update();
                }
            }

            public bool ProcessBinding(uint phase)
            {
                throw new global::System.NotSupportedException();
            }

            public int ProcessBindings(global::Microsoft.UI.Xaml.Controls.ContainerContentChangingEventArgs args)
            {
                ProcessBindings(args.Item, args.ItemIndex, (int)(args.Phase), out var nextPhase);
                return nextPhase;
            }

            public void ResetTemplate()
            {
                Recycle();
            }

            public void ProcessBindings(global::System.Object item, int itemIndex, int phase, out int nextPhase)
            {
                nextPhase = -1;

                // Phase 0 sets the group as data root and runs the one-time handler removal.
                if (phase == 0)
                {
                    SetDataRoot(item);

                    if (!removedDataContextHandler)
                    {
                        removedDataContextHandler = true;
                        if (this.root.Target is global::Microsoft.UI.Xaml.Controls.StackPanel rootElement)
                        {
                            rootElement.DataContextChanged -= DataContextChangedHandler;
                        }
                    }
                    initialized = true;
                }
                // A null group writes nothing, so the grid keeps its previous cards.
                Update_(item.As<global::Pritabex.App.ViewModels.ServerCategoryGroup>(), 1 << phase);
            }

            /// <summary>
            /// Empty body: a recycled group keeps its cards until it is bound again.
            /// </summary>
            public void Recycle()
            {
            }
        }

        private partial class FrequentLoginBindings
        {
            public void StopTracking()
            {
            }

            public void DisconnectUnloadedObject(int connectionId)
            {
                throw new global::System.ArgumentException("No unloadable elements to disconnect.");
            }

            public bool SetDataRoot(object newDataRoot)
            {
                if (newDataRoot is not null)
                {
                    dataRoot = newDataRoot.As<global::Pritabex.App.ViewModels.FrequentLoginPreview>();
                    return true;
                }
                return false;
            }

            private void Update_(global::Pritabex.App.ViewModels.FrequentLoginPreview obj, int phase)
            {
                if (obj != null)
                {
                    // One phase test guards both calls, so the card values and the usage label are
                    // written together.
                    if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                    {
                        Update_Preview(obj.Preview, phase);
                        Update_UsageLabel(obj.UsageLabel, phase);
                    }
                }
            }

            // Update_Preview: the login's card values, shown as on the vault card (root).
            private void Update_Preview(global::Pritabex.App.ViewModels.VaultPreviewItem obj, int phase)
            {
                // A null Preview leaves the title, subtitle and icon unchanged, while the usage
                // label is still written.
                if (obj != null && (phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    global::Pritabex.App.MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(titleText, obj.Title, null);
                    global::Pritabex.App.MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(subtitleText, obj.Subtitle, null);
                    // Background and fallback visibility both go to iconBorder, as on the vault
                    // card.
                    global::Pritabex.App.MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Border_Background(iconBorder, obj.IconBackground, null);
                    global::Pritabex.App.MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(iconBorder, obj.FallbackIconVisibility);
                    global::Pritabex.App.MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(siteIconBorder, obj.SiteIconVisibility);
                    // A null icon clears the image, so a reused row does not show the previous
                    // site's icon.
                    global::Pritabex.App.MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Image_Source(siteIconImage, obj.SiteIcon, null);
                    global::Pritabex.App.MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_IconElement_Foreground(typeIcon, obj.IconForeground, null);
                    global::Pritabex.App.MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_FontIcon_Glyph(typeIcon, obj.IconGlyph, null);
                }
            }

            private void Update_UsageLabel(string obj, int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    global::Pritabex.App.MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(usageText, obj, null);
                }
            }
        }
}
