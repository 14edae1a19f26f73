/*
 * Handles the main page's shell actions: dashboard shortcuts, tag filtering, locking, sidebar
 * bucket entries, Android download QR codes, paired-device revocation, the password generator
 * flyout and the security-finding dialogs. Every generator control funnels into
 * GeneratePasswordFromSelectedOptions, which reads the current control values, asks the view model
 * for a password and repaints the strength card. Two flags, _isSynchronizingGeneratorLength and
 * _isUpdatingGeneratorCounts, keep the length box, length slider and count sliders from
 * re-entering each other's handlers while one of them writes to another. A compromised-password
 * scan owns the shared _securityScanCancellation source, which a newer scan or locking the vault
 * cancels. Finding clicks resolve the vault item through ViewModel.FindActiveItem and open a
 * ContentDialog whose primary button depends on the finding's lifecycle.
 */
using System.Collections.Concurrent;
using Pritabex.App.Localization;
using Pritabex.App.Services;
using Pritabex.App.ViewModels;
using Pritabex.Domain;
using Pritabex.Security;
using Pritabex.Storage;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.ApplicationModel.DataTransfer;

namespace Pritabex.App;

/// <summary>Windows shell with local search, secure generation, and details editing.</summary>
public sealed partial class MainPage : Page
{
    /// <summary>
    /// Routes a dashboard shortcut by the button's string Tag, using ordinal comparisons. Settings,
    /// generator, browser-extension and security-guide get special handling, and any other tag is
    /// matched against the navigation menu items' tags.
    /// </summary>
    private async void DashboardShortcutButton_OnClick(object sender, RoutedEventArgs e)
    {
        // A sender that is not a Button with a string Tag makes the shortcut do nothing.
        if (sender is not Button { Tag: string destination })
        {
            return;
        }

        if (string.Equals(destination, "settings", StringComparison.Ordinal))
        {
            ((MainWindow)App.Window).NavigateToSettings();
        }
        else if (string.Equals(destination, "generator", StringComparison.Ordinal))
        {
            // Generates first so the flyout opens showing a password for the current options
            // rather than an earlier one.
            GeneratePasswordFromSelectedOptions();
            PasswordGeneratorFlyout.ShowAt(PasswordGeneratorButton);
        }
        else if (string.Equals(destination, "browser-extension", StringComparison.Ordinal))
        {
            // A null result means no supported browser is installed, so a warning is shown and the
            // setup dialog is never opened.
            var preferredBrowser = BrowserIntegrationService.GetPreferredInstalledBrowser();
            if (preferredBrowser is null)
            {
                ShowStatus(
                    "Podržani preglednik nije pronađen",
                    "Instalirajte Chrome, Edge, Brave, Firefox ili Operu pa pokušajte ponovo.",
                    InfoBarSeverity.Warning);
                return;
            }

            // The dialog returns false when it could not open the browser or the bundled extension
            // package, and only that case reports an error.
            var opened = await BrowserExtensionSetupDialog.ShowAsync(
                XamlRoot,
                preferredBrowser.Value);
            if (!opened)
            {
                ShowStatus(
                    "Proširenje nije moguće otvoriti",
                    "Nije moguće otvoriti preglednik ili ugrađeni paket proširenja.",
                    InfoBarSeverity.Error);
            }
        }
        else if (string.Equals(destination, "security-guide", StringComparison.Ordinal) &&
                 AppServices.Current.Session is { IsDisposed: false } unlockedSession)
        {
            // The checklist needs a live session. Because the session test is part of the same
            // condition, a "security-guide" tag without a live session falls through to the
            // menu-item lookup below.
            await ShowFirstRunChecklistAsync(unlockedSession);
        }
        else
        {
            // The first menu item whose Tag string equals the destination is selected. If nothing
            // matches, the current selection is left unchanged.
            var item = ShellNavigation.MenuItems
                .OfType<NavigationViewItem>()
                .FirstOrDefault(navigation => string.Equals(
                    navigation.Tag?.ToString(),
                    destination,
                    StringComparison.Ordinal));
            if (item is not null)
            {
                ShellNavigation.SelectedItem = item;
            }
        }
    }

    private void TagFilterBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Only the first newly added item is used. A pure deselection, or an added item that is
        // not a TagFilterChoice, leaves the view model's tag filter as it was.
        if (e.AddedItems.FirstOrDefault() is TagFilterChoice choice)
        {
            ViewModel.SelectTag(choice.Tag);
        }
    }

    private void LockButton_OnClick(object sender, RoutedEventArgs e)
    {
        // Signals any running compromised-password scan to stop before the window locks the vault.
        _securityScanCancellation?.Cancel();
        ((MainWindow)App.Window).LockVault();
    }

    private void SettingsButton_OnClick(object sender, RoutedEventArgs e)
    {
        ((MainWindow)App.Window).NavigateToSettings();
    }

    private void LicenseButton_OnClick(object sender, RoutedEventArgs e)
    {
        ((MainWindow)App.Window).NavigateToSettings("license");
    }

    /// <summary>
    /// Rebuilds the sidebar's bucket entries. It removes every menu item whose Tag starts with
    /// "bucket:" and then inserts one entry per shown bucket just before BucketManagementSeparator.
    /// </summary>
    private void RefreshBucketNavigation()
    {
        // Walks backwards so that RemoveAt never shifts the index of an item that has not been
        // checked yet.
        for (var i = ShellNavigation.MenuItems.Count - 1; i >= 0; i--)
        {
            if (ShellNavigation.MenuItems[i] is NavigationViewItem
                {
                    Tag: string tag,
                } &&
                tag.StartsWith("bucket:", StringComparison.Ordinal))
            {
                ShellNavigation.MenuItems.RemoveAt(i);
            }
        }

        // The separator's index is read after removal, so it reflects the trimmed list.
        // Post-incrementing insertIndex keeps the buckets in ViewModel.Buckets order. For example,
        // with the separator at 3, the buckets land at 3 and 4 and the separator moves to 5.
        var insertIndex = ShellNavigation.MenuItems.IndexOf(
            BucketManagementSeparator);
        // Buckets not marked visible in the sidebar are skipped. Buckets whose default item type
        // is Passkey appear only when ProductFeatures.PasskeysEnabled is on.
        foreach (var bucket in ViewModel.Buckets.Where(
                     bucket => bucket.IsVisibleInSidebar
                         && (ProductFeatures.PasskeysEnabled
                             || bucket.DefaultItemType
                             != VaultItemType.Passkey)))
        {
            // Buckets with a SystemKey have their Name localized, while user buckets show the Name
            // as stored. The Tag "bucket:" plus the Guid in D format is the prefix the removal
            // loop above looks for.
            ShellNavigation.MenuItems.Insert(
                insertIndex++,
                new NavigationViewItem
                {
                    Content = string.IsNullOrWhiteSpace(bucket.SystemKey)
                        ? bucket.Name
                        : LanguageManager.Text(bucket.Name),
                    Tag = $"bucket:{bucket.Id:D}",
                    Icon = new FontIcon
                    {
                        FontFamily = (FontFamily)Microsoft.UI.Xaml.Application.Current.Resources[
                            "SymbolThemeFontFamily"],
                        Glyph = BucketGlyph(bucket.Icon),
                    },
                });
        }
    }

    /// <summary>
    /// Maps a bucket's icon name to a glyph from the symbol font. Names not listed fall to the
    /// last, default glyph.
    /// </summary>
    private static string BucketGlyph(string icon) => icon switch
    {
        "Password" => "\uE8D7",
        "Passkey" => "\uE928",
        "Key" => "\uF760",
        "License" => "\uE8EF",
        "Note" => "\uE70B",
        "Identity" => "\uE77B",
        "Payment" => "\uE8C7",
        "Server" => "\uE950",
        "Folder" => "\uE8B7",
        _ => "\uE8FD",
    };

    private async void AndroidDownloadButton_OnClick(
        object sender,
        RoutedEventArgs e)
    {
        // Disabling the button stops a second click from starting overlapping QR loads and
        // dialogs. The finally block re-enables it whether loading or the dialog succeeds or
        // fails.
        AndroidDownloadButton.IsEnabled = false;
        try
        {
            // Both QR images are assigned before the dialog appears, so it never opens with empty
            // images.
            await LoadAndroidDownloadQrCodesAsync();
            await AndroidDownloadDialog.ShowAsync();
        }
        catch (InvalidOperationException exception)
        {
            // A failed QR render is shown here rather than escaping the async void handler.
            ShowStatus("Preuzmi Android aplikaciju", exception.Message, InfoBarSeverity.Error);
        }
        finally
        {
            AndroidDownloadButton.IsEnabled = true;
        }
    }

    private async Task LoadAndroidDownloadQrCodesAsync()
    {
        // Both renders are started before anything is awaited, so they run concurrently. If either
        // fails, awaiting WhenAll rethrows the failure and neither image source is assigned.
        var googlePlayQrTask = CreateQrBitmapAsync(GooglePlayDownloadUrl);
        var appHubQrTask = CreateQrBitmapAsync(AppHubDownloadUrl);
        await Task.WhenAll(googlePlayQrTask, appHubQrTask);

        // Reading Result does not block here, because WhenAll has already completed both tasks.
        GooglePlayQrImage.Source = googlePlayQrTask.Result;
        AppHubQrImage.Source = appHubQrTask.Result;
    }

    /// <summary>
    /// Revokes the paired device whose Guid is in the button's Tag, after the user confirms. The
    /// device list changes only when the sync service call succeeds.
    /// </summary>
    private async void RevokeDeviceButton_OnClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: Guid deviceId } revokeButton)
        {
            return;
        }

        var session = AppServices.Current.Session;
        if (session is null || session.IsDisposed)
        {
            return;
        }

        // The device can be missing from the local list. The message then uses a generic fallback
        // name, and revocation still proceeds with the id.
        var device = ViewModel.PairedDevices.FirstOrDefault(device => device.Id == deviceId);
        var confirmed = await BucketManagementDialog.ConfirmDeleteAsync(
            XamlRoot,
            LanguageManager.Text("Osvoji uređaj"),
            LanguageManager.Format(
                "Uređaj „{0}“ više neće moći šifrirati sinkronizacijske pakete. Takav uređaj morat ćete ponovo uparivati.",
                device?.Name ?? LanguageManager.Text("odabrani uređaj")));
        if (!confirmed)
        {
            return;
        }

        // The button stays disabled during the service call so the same device cannot be revoked
        // twice at once.
        revokeButton.IsEnabled = false;
        ViewModel.ClearStatus();
        try
        {
            await AppServices.Current.DeviceSyncService.RevokeDeviceAsync(
                session,
                deviceId,
                CancellationToken.None);
            // Runs only after RevokeDeviceAsync returns. On failure the local list keeps the
            // device and the error text is reported instead.
            ViewModel.RemovePairedDevice(deviceId);
            ViewModel.ReportStatus("Uređaj je osvojen.", InfoBarSeverity.Success);
        }
        catch (Exception exception) when (
            exception is not OutOfMemoryException &&
            exception is not StackOverflowException &&
            exception is not AccessViolationException)
        {
            // The exception filter lets OutOfMemory, StackOverflow and AccessViolation exceptions
            // propagate, and every other failure becomes an error status.
            ViewModel.ReportStatus(exception.Message, InfoBarSeverity.Error);
        }
        finally
        {
            revokeButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Fetches the paired devices from the sync service into the view model. Without a live session
    /// it returns and leaves the existing list untouched.
    /// </summary>
    private async Task LoadPairedDevicesAsync()
    {
        var session = AppServices.Current.Session;
        if (session is null || session.IsDisposed)
        {
            return;
        }

        var devices = await AppServices.Current.DeviceSyncService
            .GetDevicesAsync(session, CancellationToken.None);
        ViewModel.SetPairedDevices(devices);
    }

    /// <summary>
    /// Turns any QR creation failure, other than the three excluded exception types, into an
    /// InvalidOperationException with a localized message and the original as inner exception.
    /// AndroidDownloadButton_OnClick catches that exception type.
    /// </summary>
    private static async Task<BitmapImage> CreateQrBitmapAsync(string value)
    {
        try
        {
            return await CreateQrCodeImageAsync(value);
        }
        catch (Exception exception) when (
            exception is not OutOfMemoryException &&
            exception is not StackOverflowException &&
            exception is not AccessViolationException)
        {
            throw new InvalidOperationException(
                LanguageManager.Text(
                    "QR slika nije valjana ili premašuje OCR kapacitet."),
                exception);
        }
    }

    private void CopyGeneratedPasswordButton_OnClick(object sender, RoutedEventArgs e)
    {
        // The clear delay comes from the user's preferences. The status text tells the user the
        // clipboard will be cleared.
        SensitiveClipboardService.Copy(
            ViewModel.GeneratedPassword,
            AppServices.Current.Preferences.ClipboardClearSeconds);
        ShowStatus(
            "Lozinka je kopirana",
            "Međuspremnik će se automatski očistiti.",
            InfoBarSeverity.Success);
    }

    private void GeneratePasswordButton_OnClick(
        object sender,
        RoutedEventArgs e)
    {
        GeneratePasswordFromSelectedOptions();
    }

    private void ClosePasswordGeneratorButton_OnClick(
        object sender,
        RoutedEventArgs e)
    {
        PasswordGeneratorFlyout.Hide();
    }

    private void GeneratorOption_OnChanged(
        object sender,
        RoutedEventArgs e)
    {
        // Enables only the count sliders whose groups are checked, then regenerates with the new
        // set of groups.
        UpdateGeneratorCountControls();
        GeneratePasswordFromSelectedOptions();
    }

    private void GeneratorLengthBox_OnValueChanged(
        NumberBox sender,
        NumberBoxValueChangedEventArgs args)
    {
        // The flag is set while this handler writes to the slider, whose handler would otherwise
        // write back to the box and generate a second time. NaN means the box was cleared, and
        // IsLoaded filters out events raised during page initialization.
        if (_isSynchronizingGeneratorLength || !IsLoaded ||
            double.IsNaN(sender.Value))
        {
            return;
        }

        _isSynchronizingGeneratorLength = true;
        // The slider gets the rounded value, so a typed 17.6 becomes 18 there and in the count
        // maximums.
        GeneratorLengthSlider.Value = Math.Round(sender.Value);
        UpdateGeneratorCountMaximums((int)Math.Round(sender.Value));
        // The flag is cleared before generating so that later user edits are handled normally.
        _isSynchronizingGeneratorLength = false;
        GeneratePasswordFromSelectedOptions();
    }

    private void GeneratorLengthSlider_OnValueChanged(
        object sender,
        RangeBaseValueChangedEventArgs e)
    {
        if (_isSynchronizingGeneratorLength || !IsLoaded)
        {
            return;
        }

        _isSynchronizingGeneratorLength = true;
        // Mirrors the length box handler: the flag stops the box's handler from echoing the value
        // back.
        GeneratorLengthBox.Value = Math.Round(e.NewValue);
        UpdateGeneratorCountMaximums((int)Math.Round(e.NewValue));
        _isSynchronizingGeneratorLength = false;
        GeneratePasswordFromSelectedOptions();
    }

    private void GeneratorCountModeButton_OnClick(
        object sender,
        RoutedEventArgs e)
    {
        // The Tag is parsed as a PasswordCharacterCountMode name, and an unparsable tag leaves the
        // mode unchanged. Both toggles are re-synced afterwards, so clicking the already checked
        // toggle, which unchecks itself, gets it checked again.
        if (sender is ToggleButton { Tag: string mode } &&
            Enum.TryParse<PasswordCharacterCountMode>(mode, out var parsedMode))
        {
            _generatorCharacterCountMode = parsedMode;
        }

        GeneratorMinimumModeButton.IsChecked =
            _generatorCharacterCountMode == PasswordCharacterCountMode.Minimum;
        GeneratorExactModeButton.IsChecked =
            _generatorCharacterCountMode == PasswordCharacterCountMode.Exact;
        GeneratePasswordFromSelectedOptions();
    }

    private void GeneratorCountSlider_OnValueChanged(
        object sender,
        RangeBaseValueChangedEventArgs e)
    {
        // _isUpdatingGeneratorCounts is set while UpdateGeneratorCountMaximums clamps slider
        // values. Those clamps therefore do not trigger a regeneration per slider, and the length
        // handler regenerates once afterwards.
        if (_isUpdatingGeneratorCounts || !IsLoaded ||
            sender is not Slider { Tag: string kind })
        {
            return;
        }

        // The value is rounded for the label. A Tag outside the three known kinds skips the label
        // but still regenerates.
        var value = ((int)Math.Round(e.NewValue)).ToString();
        switch (kind)
        {
            case "uppercase":
                GeneratorUppercaseCountText.Text = value;
                break;
            case "digits":
                GeneratorDigitCountText.Text = value;
                break;
            case "symbols":
                GeneratorSymbolCountText.Text = value;
                break;
        }

        GeneratePasswordFromSelectedOptions();
    }

    /// <summary>
    /// Does nothing until the page is loaded. Otherwise it builds options from the controls, has
    /// the view model generate a password and scores the options, then hides the error bar and
    /// enables copying.
    /// </summary>
    private void GeneratePasswordFromSelectedOptions()
    {
        if (!IsLoaded)
        {
            return;
        }

        try
        {
            var options = GetGeneratorOptions();
            ViewModel.GeneratePasswordWithOptions(options);
            // Strength is evaluated from the options, not from the generated string, so the card
            // describes the configuration.
            UpdateGeneratorStrengthCard(
                PasswordStrengthEvaluator.Evaluate(options));
            GeneratorErrorInfoBar.IsOpen = false;
            CopyGeneratedPasswordButton.IsEnabled = true;
        }
        catch (ArgumentException)
        {
            // An ArgumentException means the options are invalid. If any group is checked the
            // message blames the counts, otherwise it asks for at least one group. Copying stays
            // disabled until the options are valid again.
            GeneratorErrorInfoBar.Message = GeneratorLowercaseBox.IsChecked == true ||
                                            GeneratorUppercaseBox.IsChecked == true ||
                                            GeneratorDigitsBox.IsChecked == true ||
                                            GeneratorSymbolsBox.IsChecked == true
                ? LanguageManager.Text(
                    "Odabrane količine nisu usklađene s ukupnim brojem znakova.")
                : LanguageManager.Text(
                    "Uključite najmanje jednu grupu znakova.");
            GeneratorErrorInfoBar.IsOpen = true;
            CopyGeneratedPasswordButton.IsEnabled = false;
        }
    }

    private PasswordGenerationOptions GetGeneratorOptions()
    {
        // An empty length box (NaN) falls back to 24, and any other value is rounded. The three
        // counts are read from their sliders even when their groups are unchecked.
        var length = double.IsNaN(GeneratorLengthBox.Value)
            ? 24
            : (int)Math.Round(GeneratorLengthBox.Value);

        return new PasswordGenerationOptions
        {
            Length = length,
            IncludeLowercase = GeneratorLowercaseBox.IsChecked == true,
            IncludeUppercase = GeneratorUppercaseBox.IsChecked == true,
            IncludeDigits = GeneratorDigitsBox.IsChecked == true,
            IncludeSymbols = GeneratorSymbolsBox.IsChecked == true,
            CharacterCountMode = _generatorCharacterCountMode,
            UppercaseCount = (int)Math.Round(GeneratorUppercaseCountSlider.Value),
            DigitCount = (int)Math.Round(GeneratorDigitCountSlider.Value),
            SymbolCount = (int)Math.Round(GeneratorSymbolCountSlider.Value),
        };
    }

    /// <summary>
    /// A slider is enabled only while its group's checkbox is checked, and the count labels of
    /// disabled sliders are dimmed to 0.45 opacity.
    /// </summary>
    private void UpdateGeneratorCountControls()
    {
        GeneratorUppercaseCountSlider.IsEnabled = GeneratorUppercaseBox.IsChecked == true;
        GeneratorDigitCountSlider.IsEnabled = GeneratorDigitsBox.IsChecked == true;
        GeneratorSymbolCountSlider.IsEnabled = GeneratorSymbolsBox.IsChecked == true;
        GeneratorUppercaseCountText.Opacity =
            GeneratorUppercaseCountSlider.IsEnabled ? 1 : .45;
        GeneratorDigitCountText.Opacity =
            GeneratorDigitCountSlider.IsEnabled ? 1 : .45;
        GeneratorSymbolCountText.Opacity =
            GeneratorSymbolCountSlider.IsEnabled ? 1 : .45;
    }

    /// <summary>
    /// Caps every count slider at the password length, with a floor of 1 so the range stays valid
    /// for length 0. For example, length 8 with the digit slider at 12 gives maximum 8, value 8 and
    /// label "8".
    /// </summary>
    private void UpdateGeneratorCountMaximums(int length)
    {
        _isUpdatingGeneratorCounts = true;
        try
        {
            foreach (var slider in new[]
            {
                GeneratorUppercaseCountSlider,
                GeneratorDigitCountSlider,
                GeneratorSymbolCountSlider,
            })
            {
                slider.Maximum = Math.Max(1, length);
                slider.Value = Math.Min(slider.Value, slider.Maximum);
            }

            // The count labels are refreshed here because the suppressed slider handler does not
            // update them during clamping.
            GeneratorUppercaseCountText.Text =
                ((int)Math.Round(GeneratorUppercaseCountSlider.Value)).ToString();
            GeneratorDigitCountText.Text =
                ((int)Math.Round(GeneratorDigitCountSlider.Value)).ToString();
            GeneratorSymbolCountText.Text =
                ((int)Math.Round(GeneratorSymbolCountSlider.Value)).ToString();
        }
        finally
        {
            // Clearing the flag in finally keeps the count sliders responsive even if an update
            // throws.
            _isUpdatingGeneratorCounts = false;
        }
    }

    private void UpdateGeneratorStrengthCard(
        PasswordStrengthResult strength)
    {
        // Maps the strength level to a label and a fully opaque color. Any level not listed falls
        // to the last arm.
        var (label, color) = strength.Level switch
        {
            PasswordStrengthLevel.VeryWeak => (
                "Vrlo slaba lozinka",
                Windows.UI.Color.FromArgb(255, 198, 52, 65)),
            PasswordStrengthLevel.Weak => (
                "Slaba lozinka",
                Windows.UI.Color.FromArgb(255, 218, 99, 42)),
            PasswordStrengthLevel.Fair => (
                "Osrednja lozinka",
                Windows.UI.Color.FromArgb(255, 176, 120, 0)),
            PasswordStrengthLevel.Strong => (
                "Jaka lozinka",
                Windows.UI.Color.FromArgb(255, 42, 122, 184)),
            _ => (
                "Vrlo jaka lozinka",
                Windows.UI.Color.FromArgb(255, 35, 139, 78)),
        };

        GeneratorStrengthLabel.Text = LanguageManager.Text(
            label);
        GeneratorStrengthCard.Background =
            new SolidColorBrush(color);
        // The tooltip shows the estimated entropy in whole bits with group separators, per the N0
        // format.
        ToolTipService.SetToolTip(
            GeneratorStrengthCard,
            LanguageManager.Format(
                "Procijenjena entropija: {0:N0} bita",
                strength.EstimatedEntropyBits));
    }

    /// <summary>
    /// Starts a compromised-password scan with a fresh cancellation source. Any previous source is
    /// cancelled and disposed, and the new one is published in _securityScanCancellation so that
    /// the cancel button and locking can reach it.
    /// </summary>
    private async void CompromisedPasswordScanButton_OnClick(
        object sender,
        RoutedEventArgs e)
    {
        var session = AppServices.Current.Session;
        if (session is null || session.IsDisposed)
        {
            return;
        }

        var scanCancellation = new CancellationTokenSource();
        _securityScanCancellation?.Cancel();
        _securityScanCancellation?.Dispose();
        _securityScanCancellation = scanCancellation;
        CompromisedPasswordScanButton.IsEnabled = false;
        CompromisedPasswordScanButton.Content = LanguageManager.Text(
            "Traženje");
        CancelSecurityScanButton.Visibility = Visibility.Visible;
        try
        {
            await ViewModel.FindCompromisedPasswordsAsync(
                session,
                AppServices.Current.CompromisedPasswordService,
                scanCancellation.Token);
        }
        finally
        {
            // The shared field is cleared only if it still holds this scan's source, so a newer
            // scan's source is never dropped.
            if (ReferenceEquals(_securityScanCancellation, scanCancellation))
            {
                _securityScanCancellation = null;
            }

            CancelSecurityScanButton.Visibility = Visibility.Collapsed;
            CompromisedPasswordScanButton.IsEnabled = true;
            CompromisedPasswordScanButton.Content = LanguageManager.Text(
                "Traži u upućenim oknima");
            // The source is disposed only after the shared field no longer points to it.
            scanCancellation.Dispose();
        }
    }

    private async void CompromisedPasswordList_OnItemClick(
        object sender,
        ItemClickEventArgs e)
    {
        // Ignores clicks on anything other than a CompromisedPasswordPreview, and clicks on
        // findings whose item is no longer active.
        if (e.ClickedItem is not CompromisedPasswordPreview finding ||
            ViewModel.FindActiveItem(finding.ItemId) is not { } item)
        {
            return;
        }

        await ShowCompromisedPasswordDetailsAsync(finding, item);
    }

    private async void WeakPasswordList_OnItemClick(
        object sender,
        ItemClickEventArgs e)
    {
        await OpenLocalSecurityFindingAsync(
            e.ClickedItem as SecurityFindingPreview,
            "Slaba lozinka");
    }

    private async void ReusedPasswordList_OnItemClick(
        object sender,
        ItemClickEventArgs e)
    {
        await OpenLocalSecurityFindingAsync(
            e.ClickedItem as SecurityFindingPreview,
            "Ponovljena lozinka");
    }

    /// <summary>
    /// Shows where a weak or reused password is stored: the item title, the localized field label
    /// and the risk level. The risk level is replaced by a "reopened" text when the lifecycle is
    /// Reopened.
    /// </summary>
    private async Task OpenLocalSecurityFindingAsync(
        SecurityFindingPreview? finding,
        string title)
    {
        if (finding is null ||
            ViewModel.FindActiveItem(finding.ItemId) is not { } item)
        {
            return;
        }

        var grid = new Grid
        {
            ColumnSpacing = 12,
            RowSpacing = 12,
        };
        // An auto-sized label column and a star-sized value column; each AddLocationRow call fills
        // one row.
        grid.ColumnDefinitions.Add(
            new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(
            new ColumnDefinition { Width = Star });

        AddLocationRow(
            grid,
            row: 0,
            LanguageManager.Text("Stavka"),
            item.Title);
        AddLocationRow(
            grid,
            row: 1,
            LanguageManager.Text("Polje"),
            SecurityFindingLocalization.FieldLabel(finding.FieldLabel));
        AddLocationRow(
            grid,
            row: 2,
            LanguageManager.Text("Razina rizika"),
            finding.Lifecycle == SecurityFindingLifecycle.Reopened
                ? LanguageManager.Text("Ponovno otvoreno")
                : finding.Severity);

        var primaryButton = "Popravi ovo mjesto";
        var secondaryButton = "Zatvori";
        // The defaults are passed by ref, and the view model may replace them. A null primary text
        // means the finding offers no action.
        ViewModel.UpdateSecurityFindingDetailChoices(
            finding,
            ref primaryButton,
            ref secondaryButton);

        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = LanguageManager.Text(title),
            Content = grid,
            PrimaryButtonText = primaryButton is null
                ? null
                : LanguageManager.Text(primaryButton),
            SecondaryButtonText = LanguageManager.Text(secondaryButton),
            DefaultButton = ContentDialogButton.Close,
        };

        // The short-circuit skips ShowAsync entirely when there is no primary text, so a finding
        // without an action opens no dialog. Choosing the primary button opens the item's details.
        if (dialog.PrimaryButtonText is not null &&
            await dialog.ShowAsync() == ContentDialogResult.Primary)
        {
            await ShowItemDetailsAsync(item);
        }
    }

    private async Task ShowCompromisedPasswordDetailsAsync(
        CompromisedPasswordPreview finding,
        VaultItem item)
    {
        var grid = new Grid
        {
            ColumnSpacing = 12,
            RowSpacing = 12,
        };
        grid.ColumnDefinitions.Add(
            new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(
            new ColumnDefinition { Width = Star });

        AddLocationRow(grid, row: 0, LanguageManager.Text("Stavka"), item.Title);
        AddLocationRow(
            grid,
            row: 1,
            LanguageManager.Text("Polje"),
            SecurityFindingLocalization.FieldLabel(finding.FieldLabel));
        AddLocationRow(
            grid,
            row: 2,
            LanguageManager.Text("Razina rizika"),
            finding.Severity);

        // Rotation is the default action and is replaced below for other lifecycles.
        var primaryButton = "Rotiraj";
        var secondaryButton = "Zatvori";
        // The action depends on the lifecycle. Resolved findings offer no action, and Ignored ones
        // can be made active again. A key in _rotatedCompromisedPasswordKeys offers a
        // retry, and anything else offers rotation.
        if (finding.Lifecycle == SecurityFindingLifecycle.Resolved)
        {
            primaryButton = null;
            secondaryButton = "Zatvori";
        }
        else if (finding.Lifecycle == SecurityFindingLifecycle.Ignored)
        {
            primaryButton = "Ukloni iz preskočenih";
            secondaryButton = "Zatvori";
        }
        else if (_rotatedCompromisedPasswordKeys.Contains(finding.CredentialKey))
        {
            primaryButton = "Pokušaj ponovo";
        }

        // Focus defaults to the primary action when there is one, and to Close otherwise.
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = LanguageManager.Text("Procurjela lozinka"),
            Content = grid,
            PrimaryButtonText = primaryButton is null
                ? null
                : LanguageManager.Text(primaryButton),
            SecondaryButtonText = LanguageManager.Text(secondaryButton),
            DefaultButton = primaryButton is null
                ? ContentDialogButton.Close
                : ContentDialogButton.Primary,
        };

        // As for local findings, a finding without a primary action shows no dialog, and any
        // result other than Primary ends here.
        if (dialog.PrimaryButtonText is null ||
            await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            return;
        }

        if (finding.Lifecycle == SecurityFindingLifecycle.Resolved)
        {
            return;
        }

        // The lifecycle branches repeat the choices made for the button text, so the action taken
        // always matches the label the user clicked.
        if (finding.Lifecycle == SecurityFindingLifecycle.Ignored)
        {
            await ViewModel.SetCompromisedPasswordLifecycleAsync(
                finding,
                SecurityFindingLifecycle.Active,
                item.Id);
        }
        else if (_rotatedCompromisedPasswordKeys.Contains(finding.CredentialKey))
        {
            await RetryCompromisedPasswordCheckAsync(finding, item);
        }
        else
        {
            await RotateSelectedCompromisedPasswordAsync(item);
        }
    }

    /// <summary>
    /// Builds multi-line text describing where a secret lives. It always includes the item title
    /// and localized field label, plus type-specific lines for logins, servers and secret keys,
    /// joined with Environment.NewLine.
    /// </summary>
    private static string BuildVaultLocationDescription(
        VaultItem item,
        string fieldLabel)
    {
        var lines = new List<string>
        {
            LanguageManager.Format("Stavka: {0}", item.Title),
            LanguageManager.Format(
                "Polje: {0}",
                SecurityFindingLocalization.FieldLabel(fieldLabel)),
        };
        switch (item)
        {
            case LoginItem login:
                if (!string.IsNullOrWhiteSpace(login.Username))
                {
                    lines.Add(LanguageManager.Format(
                        "Korisnički identitet: {0}",
                        login.Username));
                }

                var websites = login.Websites
                    .Where(uri => uri.IsAbsoluteUri &&
                        !string.IsNullOrWhiteSpace(uri.IdnHost))
                    .Select(uri => uri.GetComponents(
                        UriComponents.SchemeAndServer,
                        UriFormat.SafeUnescaped))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Take(4)
                    .ToArray();
                if (websites.Length > 0)
                {
                    lines.Add(LanguageManager.Format(
                        "Web lokacija: {0}",
                        string.Join(", ", websites)));
                }

                break;
            case ServerItem server:
                // Appends the port only when one is set; for example, host "db01" with port 5432
                // gives "Server: db01:5432".
                lines.Add(server.Port is { } port
                    ? LanguageManager.Format(
                        "Server: {0}:{1}",
                        server.Host,
                        port)
                    : LanguageManager.Format(
                        "Server: {0}",
                        server.Host));
                if (!string.IsNullOrWhiteSpace(server.Username))
                {
                    lines.Add(LanguageManager.Format(
                        "Korisničko ime: {0}",
                        server.Username));
                }

                break;
            // Secret keys add the identifier only when it is non-blank. Item types without a case
            // here get just the title and field lines.
            case SecretKeyItem key:
                if (!string.IsNullOrWhiteSpace(key.PublicIdentifier))
                {
                    lines.Add(LanguageManager.Format(
                        "Identifikator: {0}",
                        key.PublicIdentifier));
                }

                break;
        }

        return string.Join(Environment.NewLine, lines);
    }
}
