using Pritabex.App.Localization;
using Pritabex.App.Services;
using Pritabex.App.Controls;
using Pritabex.Security;
using Pritabex.Application.Accounts;
using Pritabex.Application.Onboarding;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Pritabex.App;

public sealed partial class MainPage
{
    private bool _firstRunChecklistIsOpen;

    private const string GooglePlayDownloadUrl =
        "https://play.google.com/store/apps/details?id=com.example.passwordvault";

    private const string AppHubDownloadUrl =
        "https://downloads.example/android/universal";

    private bool _isSynchronizingGeneratorLength;
    private bool _isUpdatingGeneratorCounts;
    private PasswordCharacterCountMode _generatorCharacterCountMode = PasswordCharacterCountMode.Minimum;

    private CancellationTokenSource? _securityScanCancellation;
    private CancellationTokenSource? _siteIconCancellation;

    private const int OemCommaVirtualKeyCode = 188;
    private readonly DispatcherTimer _browserVaultRefreshTimer;
    private bool _browserVaultRefreshInProgress;
    private bool _browserVaultRefreshRequested;
    private CancellationTokenSource? _updateCheckCancellation;
    private string? _requestedSection;

    private async Task OfferFirstRunChecklistAsync(Pritabex.Application.Accounts.LocalAccountSession session)
    {
        // Returns without loading or showing anything while a checklist is already open, so a
        // second call cannot stack another one.
        if (_firstRunChecklistIsOpen)
        {
            return;
        }

        var state = await LoadDetectedFirstRunStateAsync(session);
        // The checklist is offered automatically only until the store records it as shown for this
        // account.
        if (!state.HasBeenShown)
        {
            await ShowFirstRunChecklistAsync(session, state);
        }
    }

    private async Task<Pritabex.Application.Onboarding.FirstRunChecklistState> LoadDetectedFirstRunStateAsync(
        Pritabex.Application.Accounts.LocalAccountSession session)
    {
        var state = await Pritabex.App.Services.AppServices.Current.FirstRunChecklistStore.LoadAsync(session.AccountId, default);
        // Only IO, data-format and cryptography failures while querying Windows Hello are
        // swallowed, leaving the stored status in place. Any other exception propagates to the
        // caller.
        try
        {
            var windowsHello = await Pritabex.App.Services.AppServices.Current.AccountService.GetWindowsHelloStatusAsync(default);
            // Detection only promotes a step to Completed. A disabled Windows Hello leaves
            // whatever status was stored rather than reopening it.
            if (windowsHello.IsEnabled)
            {
                state = state with { WindowsHello = Pritabex.Application.Onboarding.FirstRunChecklistStepStatus.Completed };
            }
        }
        catch (Exception exception) when (
            exception is IOException or InvalidDataException or System.Security.Cryptography.CryptographicException)
        {
        }

        // A count of zero keeps the stored pairing status, so a step the user skipped stays
        // skipped.
        if (ViewModel.PairedDeviceCount > 0)
        {
            state = state with { AndroidPairing = Pritabex.Application.Onboarding.FirstRunChecklistStepStatus.Completed };
        }

        return state;
    }

    private static Microsoft.UI.Xaml.Controls.CheckBox CreateChecklistCheckBox(
        string label,
        Pritabex.Application.Onboarding.FirstRunChecklistStepStatus status)
    {
        var localizedLabel = Pritabex.App.Localization.LanguageManager.Text(label);
        var checkBox = new Microsoft.UI.Xaml.Controls.CheckBox
        {
            IsChecked = status == Pritabex.Application.Onboarding.FirstRunChecklistStepStatus.Completed,
            VerticalAlignment = VerticalAlignment.Top
        };
        // The checkbox has no visible content. This name is its accessible label and also the
        // title that CreateChecklistRow displays.
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(checkBox, localizedLabel);
        return checkBox;
    }

    private static Microsoft.UI.Xaml.Controls.Border CreateChecklistRow(
        Microsoft.UI.Xaml.Controls.CheckBox checkBox,
        string description,
        string actionLabel,
        Action action)
    {
        // The row title is read back from the checkbox's automation name, so the checkbox must
        // come from CreateChecklistCheckBox, which sets that name to the localized label.
        var label = Microsoft.UI.Xaml.Automation.AutomationProperties.GetName(checkBox);
        var actionButton = new Microsoft.UI.Xaml.Controls.Button
        {
            Content = Pritabex.App.Localization.LanguageManager.Text(actionLabel),
            MinWidth = 154,
            HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Left,
            VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Bottom
        };
        actionButton.Click += (_, _) => action();
        var text = new Microsoft.UI.Xaml.Controls.StackPanel { Spacing = 3 };
        text.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock
        {
            Text = label,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            TextWrapping = Microsoft.UI.Xaml.TextWrapping.WrapWholeWords
        });
        text.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock
        {
            Text = Pritabex.App.Localization.LanguageManager.Text(description),
            Foreground = (Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources["TextFillColorSecondaryBrush"],
            TextWrapping = Microsoft.UI.Xaml.TextWrapping.WrapWholeWords
        });

        // The checkbox sits alone in the auto-width column 0. The text takes row 0 and the action
        // button row 1 of the star-width column 1, so the button sits under the description.
        var layout = new Microsoft.UI.Xaml.Controls.Grid { ColumnSpacing = 12, RowSpacing = 10 };
        layout.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition { Width = Microsoft.UI.Xaml.GridLength.Auto });
        layout.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition { Width = new Microsoft.UI.Xaml.GridLength(1, Microsoft.UI.Xaml.GridUnitType.Star) });
        layout.RowDefinitions.Add(new Microsoft.UI.Xaml.Controls.RowDefinition { Height = Microsoft.UI.Xaml.GridLength.Auto });
        layout.RowDefinitions.Add(new Microsoft.UI.Xaml.Controls.RowDefinition { Height = Microsoft.UI.Xaml.GridLength.Auto });
        Microsoft.UI.Xaml.Controls.Grid.SetColumn(checkBox, 0);
        Microsoft.UI.Xaml.Controls.Grid.SetColumn(text, 1);
        Microsoft.UI.Xaml.Controls.Grid.SetColumn(actionButton, 1);
        Microsoft.UI.Xaml.Controls.Grid.SetRow(actionButton, 1);
        layout.Children.Add(checkBox);
        layout.Children.Add(text);
        layout.Children.Add(actionButton);
        return new Microsoft.UI.Xaml.Controls.Border
        {
            Padding = new Microsoft.UI.Xaml.Thickness(14),
            CornerRadius = new Microsoft.UI.Xaml.CornerRadius(10),
            BorderThickness = new Microsoft.UI.Xaml.Thickness(1),
            BorderBrush = (Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources["CardStrokeColorDefaultBrush"],
            Background = (Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources["CardBackgroundFillColorDefaultBrush"],
            Child = layout
        };
    }

    private static Pritabex.Application.Onboarding.FirstRunChecklistStepStatus StatusFrom(
        Microsoft.UI.Xaml.Controls.CheckBox checkBox,
        Pritabex.Application.Onboarding.FirstRunChecklistStepStatus currentStatus)
    {
        // An unticked box never downgrades a step: Open becomes Skipped, and any other stored
        // status (Skipped or Completed) is returned unchanged. A ticked box always yields
        // Completed.
        if (checkBox.IsChecked != true)
        {
            return currentStatus != Pritabex.Application.Onboarding.FirstRunChecklistStepStatus.Open
                ? currentStatus
                : Pritabex.Application.Onboarding.FirstRunChecklistStepStatus.Skipped;
        }

        return Pritabex.Application.Onboarding.FirstRunChecklistStepStatus.Completed;
    }

    private async Task OpenFirstRunChecklistActionAsync(FirstRunChecklistAction action)
    {
        switch (action)
        {
            case FirstRunChecklistAction.Backup:
                ((MainWindow)App.Window).NavigateToSettings("backup");
                break;
            case FirstRunChecklistAction.WindowsHello:
                ((MainWindow)App.Window).NavigateToSettings("security");
                break;
            case FirstRunChecklistAction.BrowserExtension:
                var preferredBrowser = BrowserIntegrationService.GetPreferredInstalledBrowser();
                // A warning is shown both when no supported browser is installed and when the
                // setup dialog reports failure.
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
                var devicesItem = ShellNavigation.MenuItems
                    .OfType<Microsoft.UI.Xaml.Controls.NavigationViewItem>()
                    .FirstOrDefault(static item => string.Equals(item.Tag?.ToString(), "devices", StringComparison.Ordinal));
                // If no menu item is tagged "devices", the action does nothing and shows no
                // message.
                if (devicesItem is not null)
                {
                    ShellNavigation.SelectedItem = devicesItem;
                }

                break;
        }
    }
}
