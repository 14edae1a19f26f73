/*
 * Builds a read-only detail view of one vault item and keeps a live one-time code up to date for
 * login items. The constructor fills the header, then matches the item's runtime type and adds one
 * card per non-blank field through AddField. Secret fields start masked and get their own reveal
 * toggle, and every card's copy button passes the real value to SensitiveClipboardService.
 * OnOpened sizes the scroll area from the window and starts the one-second timer only if
 * PopulateLogin made the TOTP panel visible, so population must come first. The Open Website and
 * Autofill buttons only record RequestedAction and hide the dialog, leaving the actual work to the
 * caller.
 */
using System.Diagnostics.CodeAnalysis;
using Pritabex.Domain;
using Pritabex.App.Localization;
using Pritabex.App.Services;
using Pritabex.App.ViewModels;
using Pritabex.Security;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;

namespace Pritabex.App;

/// <summary>
/// Displays complete vault item details in a scrollable content dialog and
/// records an optional action (Open Website or Autofill).
/// </summary>
[SuppressMessage(
    "Maintainability",
    "CA1506:Avoid excessive class coupling",
    Justification = "This partial class is generated from VaultItemDetailDialog.xaml.")]
public sealed partial class VaultItemDetailDialog : ContentDialog
{
    /// <summary>
    /// Replaces every secret value until it is revealed, and its fixed length hides how long the
    /// secret is.
    /// </summary>
    private const string MaskedValue = "••••••••••••";
    /// <summary>
    /// Subtracted from the root width in OnOpened before the details width is clamped between the
    /// two bounds below.
    /// </summary>
    private const double DialogHorizontalChrome = 96;
    private const double MaximumDetailsWidth = 496;
    private const double MinimumDetailsWidth = 280;

    /// <summary>
    /// Kept so UpdateTotpCode can reread the TOTP secret on every tick.
    /// </summary>
    private readonly VaultItem _item;
    /// <summary>
    /// Runs only between OnOpened and OnClosed, and stops early if the secret cannot be parsed.
    /// </summary>
    private readonly DispatcherTimer _totpTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    private readonly TotpService _totpService = new TotpService();
    /// <summary>
    /// Null before the first code, after closing and after a parse failure, which makes
    /// CopyTotpButton_OnClick do nothing.
    /// </summary>
    private string? _currentTotpCode;

    /// <summary>
    /// Initializes a new instance of the <see cref="VaultItemDetailDialog"/> class.
    /// </summary>
    /// <param name="item">The vault item whose details are displayed.</param>
    public VaultItemDetailDialog(VaultItem item)
    {
        ArgumentNullException.ThrowIfNull(item);

        InitializeComponent();
        _item = item;
        // Runs before the Opened handler is attached, so TotpPanel's visibility is already set
        // when OnOpened checks it.
        Populate(item);

        Opened += OnOpened;
        Closed += OnClosed;
        // Subscribed once here, so later Start and Stop calls only switch ticking on and off
        // without adding handlers.
        _totpTimer.Tick += TotpTimer_OnTick;
    }

    /// <summary>
    /// Gets the action selected by the user before the dialog is closed.
    /// </summary>
    public VaultItemDetailAction RequestedAction { get; private set; } = VaultItemDetailAction.None;

    private void OnOpened(ContentDialog sender, ContentDialogOpenedEventArgs args)
    {
        // Without a XamlRoot the scroll viewer keeps the sizes given in XAML.
        if (XamlRoot is not null)
        {
            // For a 1000-wide root, 1000 - 96 = 904 is clamped down to 496, and for a 300-wide
            // root, 204 is raised to 280.
            DetailsScrollViewer.Width = Math.Clamp(
                XamlRoot.Size.Width - DialogHorizontalChrome,
                MinimumDetailsWidth,
                MaximumDetailsWidth);
            // For a root 1000 high, 820 is capped at 660, and for one 400 high, 220 is raised to
            // 300.
            DetailsScrollViewer.MaxHeight = Math.Clamp(
                XamlRoot.Size.Height - 180,
                300,
                660);
        }

        if (TotpPanel.Visibility == Visibility.Visible)
        {
            // Updating the code before starting the timer shows it at once instead of one second
            // later.
            UpdateTotpCode();
            _totpTimer.Start();
        }
    }

    private void OnClosed(ContentDialog sender, ContentDialogClosedEventArgs args)
    {
        // Hide from the action buttons also raises Closed, so the timer stops on every way out of
        // the dialog.
        _totpTimer.Stop();
        _currentTotpCode = null;
    }

    private void Populate(VaultItem item)
    {
        ItemTitleText.Text = item.Title;
        ItemTypeText.Text = VaultPreviewItem.FromItem(item).Type;
        ItemMetadataText.Text = LanguageManager.Format(
            "Kreirano {0:g} · izmijenjeno {1:g}",
            item.CreatedAt.ToLocalTime(),
            item.UpdatedAt.ToLocalTime());
        // Tags are sorted without regard to case, so "beta" and "Alpha" are shown as "Alpha ·
        // beta".
        ItemTagsText.Text = item.Tags.Count == 0
            ? LanguageManager.Text("Bez oznaka")
            : LanguageManager.Format("Oznake: {0}", string.Join(" · ", item.Tags.OrderBy(tag => tag, StringComparer.OrdinalIgnoreCase)));

        // Only the first matching case runs, and a type that matches none gets only the header,
        // tags and attachments.
        switch (item)
        {
            case LoginItem login:
                PopulateLogin(login);
                break;

            case SoftwareLicenseItem license:
                AddField("Proizvod", license.ProductName);
                AddField("Proizvođač", license.Vendor);
                AddField("Licencni ključ", license.LicenseKey, isSecret: true);
                AddField("Licencirano na", license.LicensedTo);
                AddField("E-mail računa", license.AccountEmail);
                AddField("Referenca narudžbe", license.OrderReference);
                AddField("Datum kupovine", FormatDate(license.PurchasedOn));
                AddField("Datum isteka", FormatDate(license.ExpiresOn));
                AddField("Napomena", license.Notes, multiline: true);
                break;

            case ServerItem server:
                AddField("Host", server.Host);
                // A null port becomes a null string, and AddField skips it.
                AddField("Port", server.Port?.ToString(System.Globalization.CultureInfo.InvariantCulture));
                AddField("Protokol", server.Protocol);
                AddField("Korisničko ime", server.Username);
                AddField("Lozinka", server.Password, isSecret: true);
                AddField("Okruženje", server.Environment);
                AddField("Napomena", server.Notes, multiline: true);
                break;

            case SecureNoteItem secureNote:
                AddField("Sadržaj sigurne bilješke", secureNote.Content, isSecret: true, multiline: true);
                break;

            case SecretKeyItem secretKey:
                AddField("Vrsta tajne", FormatSecretKind(secretKey.KeyKind));
                AddField("Javni identifikator", secretKey.PublicIdentifier);
                // Only SSH private keys wrap over several lines, while other secret kinds stay on
                // one line.
                AddField("Tajna", secretKey.Secret, isSecret: true, multiline: secretKey.KeyKind == SecretKeyKind.SshPrivateKey);
                AddField("Pristupna fraza", secretKey.Passphrase, isSecret: true);
                AddField("Napomena", secretKey.Notes, multiline: true);
                break;

            case IdentityItem identity:
                AddField("Ime i prezime", identity.FullName);
                AddField("E-mail", identity.Email);
                AddField("Telefon", identity.Phone);
                AddField("Adresa", identity.AddressLine);
                AddField("Grad", identity.City);
                AddField("Poštanski broj", identity.PostalCode);
                AddField("Država", identity.Country);
                AddField("Napomena", identity.Notes, multiline: true);
                break;

            case PaymentCardItem card:
                AddField("Vlasnik kartice", card.CardholderName);
                AddField("Broj kartice", card.CardNumber, isSecret: true);
                AddField("Mjesec isteka", card.ExpirationMonth);
                AddField("Godina isteka", card.ExpirationYear);
                AddField("Sigurnosni kod", card.SecurityCode, isSecret: true);
                AddField("Adresa za naplatu", card.BillingAddress, multiline: true);
                AddField("Napomena", card.Notes, multiline: true);
                break;

            case BankAccountItem account:
                AddField("Vlasnik računa", account.AccountHolder);
                AddField("Banka", account.BankName);
                AddField("IBAN", account.Iban, isSecret: true);
                AddField("Broj računa", account.AccountNumber, isSecret: true);
                AddField("SWIFT/BIC", account.SwiftBic);
                AddField("Routing broj", account.RoutingNumber);
                AddField("Napomena", account.Notes, multiline: true);
                break;

            case PasskeyItem passkey:
                AddField("Web-lokacija", passkey.RelyingPartyName);
                AddField("Relying party ID", passkey.RelyingPartyId);
                AddField("Korisničko ime", passkey.UserName);
                AddField("Prikazano ime", passkey.UserDisplayName);
                AddField("Algoritam", passkey.CoseAlgorithm.ToString(System.Globalization.CultureInfo.InvariantCulture));
                // When LastUsedAt is null the value is null and no card is added.
                AddField("Posljednje korištenje", passkey.LastUsedAt?.ToLocalTime().ToString("g", System.Globalization.CultureInfo.CurrentCulture));
                break;

            case CustomVaultItem custom:
                foreach (var field in custom.Fields)
                {
                    // Password fields are masked and MultilineText fields wrap, and all other
                    // field types show as plain single-line text.
                    AddField(field.Label, field.Value, field.FieldType == CustomFieldType.Password, field.FieldType == CustomFieldType.MultilineText);
                }
                break;
        }

        if (item.Attachments.Count > 0)
        {
            // Only file names are listed, one per line.
            var attachmentNames = string.Join(Environment.NewLine, item.Attachments.Select(attachment => attachment.FileName));
            AddField("Prilozi", attachmentNames, multiline: true);
        }
    }

    private void PopulateLogin(LoginItem login)
    {
        AddField("Korisničko ime", login.Username);
        AddField("Lozinka", login.Password, isSecret: true);

        if (login.Websites.Count > 0)
        {
            // A single address stays on one line, and two or more are joined with newlines into a
            // wrapping box.
            AddField("Web adresa", string.Join(Environment.NewLine, login.Websites), multiline: login.Websites.Count > 1);
        }

        AddField("Napomena", login.Notes, multiline: true);

        // The action buttons appear only if at least one address passes
        // BrowserPageAddressPolicy.IsAllowedPage. The TOTP panel appears only for a non-blank
        // secret, so a whitespace-only secret never starts the timer.
        var hasSafeWebsite = login.Websites.Any(BrowserPageAddressPolicy.IsAllowedPage);
        LoginActionsGrid.Visibility = hasSafeWebsite ? Visibility.Visible : Visibility.Collapsed;
        if (!string.IsNullOrWhiteSpace(login.TotpSecret))
        {
            TotpPanel.Visibility = Visibility.Visible;
        }
    }

    private void AddField(string label, string? value, bool isSecret = false, bool multiline = false)
    {
        // Null, empty or whitespace values add no card at all, so absent optional fields leave no
        // gaps.
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        var localizedLabel = LanguageManager.Text(label);
        // A masked box is neither hit-testable nor a tab stop, so the placeholder text cannot be
        // selected or focused.
        var valueBox = new TextBox
        {
            AcceptsReturn = multiline,
            IsHitTestVisible = !isSecret,
            IsReadOnly = true,
            IsTabStop = !isSecret,
            Text = isSecret ? MaskedValue : value,
            TextWrapping = multiline ? TextWrapping.Wrap : TextWrapping.NoWrap,
            MaxHeight = multiline ? 180 : double.PositiveInfinity,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        AutomationProperties.SetName(valueBox, localizedLabel);

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center
        };

        if (isSecret)
        {
            // Each call captures its own flag, so every secret field toggles on its own.
            var revealed = false;
            var revealButton = new Button { Content = LanguageManager.Text("Prikaži") };
            AutomationProperties.SetName(revealButton, LanguageManager.Format("Prikaži {0}", localizedLabel));
            revealButton.Click += (_, _) =>
            {
                revealed = !revealed;
                // Switches the box between the captured real value and the mask.
                valueBox.Text = revealed ? value : MaskedValue;
                revealButton.Content = LanguageManager.Text(revealed ? "Sakrij" : "Prikaži");
            };
            actions.Children.Add(revealButton);
        }

        var copyButton = new Button { Content = LanguageManager.Text("Kopiraj") };
        AutomationProperties.SetName(copyButton, LanguageManager.Format("Kopiraj {0}", localizedLabel));
        // Copies the captured original value even while the box shows the mask.
        copyButton.Click += (_, _) => CopyValue(localizedLabel, value);
        actions.Children.Add(copyButton);

        // The label spans both columns of the first row, and the second row puts the value in the
        // stretching column and the buttons in the auto-sized one.
        var row = new Grid
        {
            ColumnSpacing = 10,
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                new ColumnDefinition { Width = GridLength.Auto }
            },
            RowDefinitions =
            {
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = GridLength.Auto }
            }
        };

        var labelText = new TextBlock
        {
            Text = localizedLabel,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold
        };
        Grid.SetColumnSpan(labelText, 2);
        Grid.SetRow(valueBox, 1);
        Grid.SetRow(actions, 1);
        Grid.SetColumn(actions, 1);
        row.Children.Add(labelText);
        row.Children.Add(valueBox);
        row.Children.Add(actions);

        var card = new Border
        {
            Padding = new Thickness(12),
            Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["DashboardGlassCardStyle"],
            Child = row
        };
        // Cards appear in the order AddField is called, which fixes the on-screen field order per
        // item type.
        DetailFieldsPanel.Children.Add(card);
    }

    private void CopyValue(string label, string value)
    {
        // The clear delay is read from the current preferences at each copy, so a changed setting
        // applies to the next copy.
        SensitiveClipboardService.Copy(value, AppServices.Current.Preferences.ClipboardClearSeconds);
        CopyStatusText.Text = LanguageManager.Format("{0} je kopirano. Međuspremnik će se automatski očistiti.", label);
    }

    private void OpenWebsiteButton_OnClick(object sender, RoutedEventArgs e)
    {
        // Set before Hide so the caller sees the choice once the dialog has closed, and it stays
        // None if the dialog is dismissed any other way.
        RequestedAction = VaultItemDetailAction.OpenWebsite;
        Hide();
    }

    private void AutofillButton_OnClick(object sender, RoutedEventArgs e)
    {
        RequestedAction = VaultItemDetailAction.Autofill;
        Hide();
    }

    private void CopyTotpButton_OnClick(object sender, RoutedEventArgs e)
    {
        // Guards against copying while no valid code has been generated.
        if (!string.IsNullOrEmpty(_currentTotpCode))
        {
            CopyValue(LanguageManager.Text("TOTP kod"), _currentTotpCode);
        }
    }

    private void TotpTimer_OnTick(object? sender, object e)
    {
        UpdateTotpCode();
    }

    private void UpdateTotpCode()
    {
        // Also covers non-login items and empty secrets, so a stray tick does nothing.
        if (_item is not LoginItem { TotpSecret.Length: > 0 } login)
        {
            return;
        }

        try
        {
            _currentTotpCode = _totpService.GenerateCode(login.TotpSecret);
            TotpCodeBox.Text = _currentTotpCode;
            CopyTotpButton.IsEnabled = true;
            // Counts the seconds left in the current period; for a 30-second period at Unix time
            // 95, 95 % 30 = 5 and 30 - 5 = 25 is shown.
            var secondsRemaining = TotpService.DefaultPeriodSeconds - DateTimeOffset.UtcNow.ToUnixTimeSeconds() % TotpService.DefaultPeriodSeconds;
            TotpCountdownText.Text = LanguageManager.Format("Novi kod za {0} s", secondsRemaining);
        }
        catch (FormatException)
        {
            // Only a FormatException is handled here; stopping the timer keeps the error text from
            // being retried every second. Any other exception propagates.
            _currentTotpCode = null;
            TotpCodeBox.Text = LanguageManager.Text("Neispravna TOTP tajna");
            TotpCountdownText.Text = LanguageManager.Text("Uredite stavku i provjerite TOTP tajnu.");
            CopyTotpButton.IsEnabled = false;
            _totpTimer.Stop();
        }
    }

    /// <summary>
    /// A null date gives null, so AddField skips the field.
    /// </summary>
    private static string? FormatDate(DateOnly? value) =>
        value?.ToString("d", System.Globalization.CultureInfo.CurrentCulture);

    /// <summary>
    /// Any kind not listed, including values added later, falls back to the generic label.
    /// </summary>
    private static string FormatSecretKind(SecretKeyKind kind) => kind switch
    {
        SecretKeyKind.SshPrivateKey => LanguageManager.Text("SSH privatni ključ"),
        SecretKeyKind.ApiToken => LanguageManager.Text("API token"),
        SecretKeyKind.ClientSecret => LanguageManager.Text("Client secret"),
        SecretKeyKind.Certificate => LanguageManager.Text("Certifikat"),
        SecretKeyKind.RecoveryCode => LanguageManager.Text("Recovery kod"),
        _ => LanguageManager.Text("Druga tajna")
    };
}
