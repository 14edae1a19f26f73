/*
 * Wires the page's overview controls to view-model properties in code rather than in markup.
 * BindOverviewControls passes each control, its dependency property and a view-model property name
 * to SetViewModelBinding, which builds one binding per pair. Filter, sort and mode selections and
 * the search text are two-way so user input reaches the view model, while totals, score, titles,
 * password text and button state only display view-model values.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Pritabex.App.ViewModels;

namespace Pritabex.App;

public sealed partial class MainPage : Page
{
    private void BindOverviewControls(
        ComboBox bucketCategoryComboBox,
        ComboBox viewModeComboBox,
        ComboBox sortComboBox,
        ComboBox typeFilterComboBox,
        ComboBox securityFilterComboBox,
        TextBlock totalItemsText,
        ProgressBar securityScoreBar,
        TextBlock sectionTitleText,
        TextBlock sectionDescriptionText,
        AutoSuggestBox searchBox,
        Button winScpImportButton,
        Button licenseButton,
        TextBlock generatedPasswordText)
    {
        // TwoWay lets a user's pick write back into the view model, and a change made by the view
        // model moves the selection shown.
        SetViewModelBinding(bucketCategoryComboBox, Selector.SelectedItemProperty, nameof(MainPageViewModel.SelectedBucketCategory), BindingMode.TwoWay);
        SetViewModelBinding(viewModeComboBox, Selector.SelectedItemProperty, nameof(MainPageViewModel.SelectedViewMode), BindingMode.TwoWay);
        SetViewModelBinding(sortComboBox, Selector.SelectedItemProperty, nameof(MainPageViewModel.SelectedSort), BindingMode.TwoWay);
        SetViewModelBinding(typeFilterComboBox, Selector.SelectedItemProperty, nameof(MainPageViewModel.SelectedTypeFilter), BindingMode.TwoWay);
        SetViewModelBinding(securityFilterComboBox, Selector.SelectedItemProperty, nameof(MainPageViewModel.SelectedSecurityFilter), BindingMode.TwoWay);

        SetViewModelBinding(totalItemsText, TextBlock.TextProperty, nameof(MainPageViewModel.TotalItems), BindingMode.OneWay);
        SetViewModelBinding(securityScoreBar, RangeBase.ValueProperty, nameof(MainPageViewModel.SecurityScore), BindingMode.OneWay);
        SetViewModelBinding(sectionTitleText, TextBlock.TextProperty, nameof(MainPageViewModel.SectionTitle), BindingMode.OneWay);
        SetViewModelBinding(sectionDescriptionText, TextBlock.TextProperty, nameof(MainPageViewModel.SectionDescription), BindingMode.OneWay);
        SetViewModelBinding(searchBox, AutoSuggestBox.TextProperty, nameof(MainPageViewModel.SearchText), BindingMode.TwoWay);
        // The same button takes two bindings, enabled state and visibility, each fed by its own
        // view-model property.
        SetViewModelBinding(winScpImportButton, Control.IsEnabledProperty, nameof(MainPageViewModel.WinScpImportIsEnabled), BindingMode.OneWay);
        SetViewModelBinding(winScpImportButton, UIElement.VisibilityProperty, nameof(MainPageViewModel.WinScpImportVisibility), BindingMode.OneWay);
        SetViewModelBinding(licenseButton, UIElement.VisibilityProperty, nameof(MainPageViewModel.LicenseButtonVisibility), BindingMode.OneWay);
        SetViewModelBinding(generatedPasswordText, TextBlock.TextProperty, nameof(MainPageViewModel.GeneratedPassword), BindingMode.OneWay);
    }

    private void SetViewModelBinding(FrameworkElement target, DependencyProperty property, string viewModelProperty, BindingMode mode)
    {
        // Source is the page itself, so the path runs through its ViewModel property; for example,
        // "SelectedSort" gives the path "ViewModel.SelectedSort". The PropertyChanged trigger
        // makes two-way targets such as the search box write back on every change.
        target.SetBinding(property, new Binding
        {
            Source = this,
            Path = new PropertyPath("ViewModel." + viewModelProperty),
            Mode = mode,
            UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
        });
    }
}
