using Microsoft.UI.Xaml.Controls;

namespace Pritabex.App;

/// <summary>Strana za prikaz greške pri pokretanju — učitava se preko frame-a.</summary>
public sealed partial class StartupErrorPage : Page
{
    public StartupErrorPage()
    {
        InitializeComponent();
    }

    protected override void OnNavigatedTo(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        // A missing, non-string or blank parameter leaves ErrorText unchanged.
        if (e.Parameter is string msg && !string.IsNullOrWhiteSpace(msg))
            ErrorText.Text = msg;
    }
}
