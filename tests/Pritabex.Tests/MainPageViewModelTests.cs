using Microsoft.UI.Xaml;
using Pritabex.App.ViewModels;
using Pritabex.Domain;

namespace Pritabex.Tests;

// Brushes can't be made off Windows, so these drive the view model only along paths that show no
// item card (VaultPreviewItem and CategoryPreviewItem build brushes).
public class MainPageViewModelTests
{
    [Fact]
    public void Trash_NewButtonEmptiesTheTrash_OnlyWhenItHoldsItems()
    {
        var vm = new MainPageViewModel();
        vm.SetLicenseAccess(new HashSet<Guid>(), hasUnlimitedItems: false);
        vm.SelectSection("trash");

        Assert.Equal("Isprazni kantu", vm.NewItemButtonText);
        Assert.Equal(Visibility.Visible, vm.ItemsVisibility);
        Assert.Equal(Visibility.Collapsed, vm.NewItemVisibility);

        // A search matching no deleted item keeps the list empty.
        vm.SearchText = "nema-takve-stavke";
        vm.SetDeletedItems([new LoginItem { Title = "Banka", Username = "ana", Password = "x", IsDeleted = true }]);

        Assert.Equal(Visibility.Visible, vm.NewItemVisibility);
        Assert.True(vm.NewItemIsEnabled);
        Assert.Equal("Nema rezultata", vm.EmptyStateTitle);
        Assert.Equal("0 stavki", vm.ItemsCountLabel);
        Assert.Empty(vm.VisibleItems);
    }

    [Theory]
    [InlineData("buckets", "Novi buket", true)]
    [InlineData("categories", "Nova kategorija", true)]
    [InlineData("all", "Nova stavka", true)]
    [InlineData("security", "Nova stavka", false)]
    public void Section_SetsWhatTheNewButtonDoes(string section, string label, bool visible)
    {
        var vm = new MainPageViewModel();
        vm.SelectSection(section);

        Assert.Equal(section, vm.SelectedSection);
        Assert.Equal(label, vm.NewItemButtonText);
        Assert.Equal(visible ? Visibility.Visible : Visibility.Collapsed, vm.NewItemVisibility);
    }
}
