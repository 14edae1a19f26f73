/*
 * Holds the icon-handling and item-mapping half of the vault item editor dialog. A custom icon is
 * downloaded over HTTPS, checked as a size-bounded raster image and kept as bytes in a private
 * buffer next to a catalog icon key. ApplySelectedItemIcon is the one place that pushes that state
 * into the preview glyph, the preview image and the icon grid, so each path in this file that
 * changes the icon state ends by calling it. Populate copies an existing item's shared fields,
 * icon, attachments and type-specific fields into the editor controls, and BuildItem reads the
 * controls back into a new or updated VaultItem of the selected type. In this file the icon buffer
 * is filled and handed out only as copies and is zeroed before being dropped.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Pritabex.App.Localization;
using Pritabex.App.Models;
using Pritabex.Application.Branding;
using Pritabex.Application.Vaults;
using Pritabex.Domain;
using Windows.Storage.Streams;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace Pritabex.App;

public sealed partial class VaultItemEditorDialog : ContentDialog, IComponentConnector
{
    /// <summary>
    /// Async click handler that downloads the icon at the address in IconUrlBox and installs it as
    /// the custom icon. Only HttpRequestException, IOException, InvalidDataException and
    /// TaskCanceledException are turned into a status message here. InvalidDataException covers the
    /// size limit, an empty body, a non-HTTPS redirect and a failed image check. Any other
    /// exception type is not caught by this handler.
    /// </summary>
    private async void DownloadIconButton_OnClick(
        object sender,
        RoutedEventArgs e)
    {
        // The trimmed text must parse as an absolute URI whose scheme is https, compared
        // case-insensitively. A relative path or a plain http address fails here, and the handler
        // returns before the button is disabled.
        if (!Uri.TryCreate(
                IconUrlBox.Text.Trim(),
                UriKind.Absolute,
                out Uri? iconUri) ||
            !string.Equals(
                iconUri.Scheme,
                Uri.UriSchemeHttps,
                StringComparison.OrdinalIgnoreCase))
        {
            IconPickerStatusText.Text = LanguageManager.Text(
                "Unesite potpunu HTTPS adresu slike.");
            return;
        }

        // Disabling the button keeps a second click from starting another download while this one
        // is awaited. The finally block turns it back on on every exit path.
        DownloadIconButton.IsEnabled = false;
        IconPickerStatusText.Text =
            LanguageManager.Text("Preuzimanje ikone…");
        try
        {
            // SetCustomIcon runs only after the whole body has been read. If it throws, the
            // previous icon state is untouched, because the old buffer is cleared only after
            // validation succeeds.
            SetCustomIcon(await DownloadIconAsync(iconUri));
            IconPickerStatusText.Text = LanguageManager.Text(
                "Ikona je preuzeta i spremljena lokalno u šifriranoj stavci.");
        }
        catch (Exception exception)
            when (exception is HttpRequestException or
                  IOException or
                  InvalidDataException or
                  TaskCanceledException)
        {
            // The status message embeds the exception's own message. For InvalidDataException that
            // is the localized text thrown by this file's checks.
            IconPickerStatusText.Text = LanguageManager.Format(
                "Ikona nije učitana: {0}",
                exception.Message);
        }
        finally
        {
            DownloadIconButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Returns the item to the catalog default icon for the currently selected type. Clearing the
    /// buffer first zeroes any custom image bytes and nulls the media type, so
    /// ApplySelectedItemIcon falls back to the glyph and reselects the default tile.
    /// </summary>
    private void ResetItemIconButton_OnClick(object sender, RoutedEventArgs e)
    {
        ClearIconBuffer();
        _selectedIconKey = VaultItemIconCatalog.DefaultKey(_selectedType);
        _iconManuallySelected = false;
        ApplySelectedItemIcon();
        IconPickerStatusText.Text = LanguageManager.Text(
            "Vraćena je zadana ikona za ovu vrstu stavke.");
    }

    /// <summary>
    /// Renders the current icon state. The glyph is always resolved from the key and type, even
    /// when a custom image hides it, so the glyph is ready whenever the image goes away. A
    /// non-empty custom image takes precedence: it is shown and the glyph is collapsed, otherwise
    /// the reverse.
    /// </summary>
    private void ApplySelectedItemIcon()
    {
        SelectedItemIcon.Glyph = VaultItemIconCatalog.ResolveGlyph(
            _selectedIconKey,
            _selectedType);
        if (_selectedIconImageData is { Length: > 0 })
        {
            SelectedItemIconImage.Source = CreateBitmapImage(
                _selectedIconImageData);
            SelectedItemIconImage.Visibility = Visibility.Visible;
            SelectedItemIcon.Visibility = Visibility.Collapsed;
        }
        else
        {
            SelectedItemIconImage.Source = null;
            SelectedItemIconImage.Visibility = Visibility.Collapsed;
            SelectedItemIcon.Visibility = Visibility.Visible;
        }
        // The flag is raised only for the duration of the programmatic assignment below. Code that
        // reacts to the grid's selection can use it to tell this change apart from a pick made by
        // the user.
        _syncingIconSelection = true;
        // With a custom image the grid selection is cleared, so no catalog tile looks chosen.
        // Otherwise the tile whose key matches case-insensitively is selected, or none if the key
        // is not among IconChoices.
        ItemIconGrid.SelectedItem = _selectedIconImageData == null
            ? IconChoices.FirstOrDefault(
                  option => string.Equals(
                      option.Key,
                      _selectedIconKey,
                      StringComparison.OrdinalIgnoreCase))
            : null;
        _syncingIconSelection = false;
    }

    /// <summary>
    /// Validates and installs raw image bytes as the custom icon in two stages.
    /// RasterImageValidator checks the bytes against the dimension and pixel-count limits and
    /// yields the media type. A trial decode then catches data the validator accepts but the
    /// platform decoder rejects.
    /// </summary>
    private void SetCustomIcon(byte[] data)
    {
        if (!RasterImageValidator.TryValidate(
                data,
                VaultItemIconLimits.MaximumDimension,
                VaultItemIconLimits.MaximumPixelCount,
                out RasterImageInfo imageInfo))
        {
            throw new InvalidDataException(LanguageManager.Text(
                "Odabrana datoteka nije podržana rasterska slika."));
        }

        try
        {
            // The decoded image is discarded; this call exists only to surface decoder failures.
            // ArgumentException and COMException are rethrown as InvalidDataException so the
            // download handler's filter reports them as a status message.
            CreateBitmapImage(data);
        }
        catch (Exception exception)
            when (exception is ArgumentException or COMException)
        {
            throw new InvalidDataException(LanguageManager.Text(
                "Odabrana datoteka nije podržana rasterska slika."));
        }

        // Only after both checks pass is the old buffer zeroed and replaced. A copy is stored, so
        // later zeroing of the buffer cannot alter the caller's array.
        ClearIconBuffer();
        _selectedIconImageData = data.ToArray();
        _selectedIconImageMediaType = imageInfo.MediaType;
        _iconManuallySelected = true;
        ApplySelectedItemIcon();
    }

    /// <summary>
    /// Wraps the bytes in a read-only MemoryStream adapted to a WinRT random-access stream and
    /// loads it into a new BitmapImage. Both streams are disposed when the method returns, after
    /// SetSource has been called.
    /// </summary>
    private static BitmapImage CreateBitmapImage(byte[] data)
    {
        using MemoryStream stream = new(data, writable: false);
        using IRandomAccessStream randomAccessStream =
            stream.AsRandomAccessStream();
        BitmapImage image = new();
        image.SetSource(randomAccessStream);
        return image;
    }

    /// <summary>
    /// Sends GET requests and follows redirects in this loop, so the scheme of each hop can be
    /// checked. The loop allows four responses: the first request plus three redirects. If the
    /// fourth response is still a redirect, the counter reaches 4 and the method throws
    /// HttpRequestException.
    /// </summary>
    private static async Task<byte[]> DownloadIconAsync(Uri initialUri)
    {
        Uri currentUri = initialUri;
        for (int redirect = 0; redirect <= 3; redirect++)
        {
            using HttpRequestMessage request = new(HttpMethod.Get, currentUri);
            request.Headers.UserAgent.ParseAdd("PRITABEX/1.0");
            using HttpResponseMessage response = await IconHttpClient
                .SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
            int statusCode = (int)response.StatusCode;
            // A 3xx response counts as a redirect only when it carries a Location header. A 3xx
            // without one falls through to EnsureSuccessStatusCode, which throws
            // HttpRequestException for any non-2xx status.
            if (statusCode is >= 300 and < 400 &&
                response.Headers.Location is { } location)
            {
                // A relative Location is resolved against the URI just requested. For example,
                // "/img/b.png" keeps that URI's scheme and host and replaces only its path.
                currentUri = location.IsAbsoluteUri
                    ? location
                    : new Uri(currentUri, location);
                // Every hop is rechecked, so an HTTPS address that redirects to plain http is
                // refused even though the first address passed the click handler's check.
                if (!string.Equals(
                        currentUri.Scheme,
                        Uri.UriSchemeHttps,
                        StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException(LanguageManager.Text(
                        "Preusmjerenje ikone mora koristiti HTTPS."));
                }
                continue;
            }

            response.EnsureSuccessStatusCode();
            // A declared length over the limit is rejected early. A response with no
            // Content-Length does not match the pattern and passes, leaving ReadBoundedIconAsync
            // to enforce the limit while reading.
            if (response.Content.Headers.ContentLength is > VaultItemIconLimits.MaximumImageBytes)
            {
                throw new InvalidDataException(LanguageManager.Text(
                    "Slika ikone može imati najviše 1 MiB."));
            }
            await using Stream source = await response.Content.ReadAsStreamAsync();
            // No cancellation token is passed, so a stalled read ends only through the HTTP
            // client's own behaviour.
            return await ReadBoundedIconAsync(
                source,
                CancellationToken.None);
        }
        throw new HttpRequestException(LanguageManager.Text(
            "Previše HTTP preusmjerenja."));
    }

    /// <summary>
    /// Copies the stream into memory in 16 KiB chunks and refuses to grow past
    /// VaultItemIconLimits.MaximumImageBytes. The check happens before each write, so the buffer
    /// never exceeds the limit, and a body of exactly the limit is accepted.
    /// </summary>
    private static async Task<byte[]> ReadBoundedIconAsync(
        Stream source,
        CancellationToken cancellationToken)
    {
        using MemoryStream target = new();
        byte[] buffer = new byte[16 * 1024];
        while (true)
        {
            int read = await source.ReadAsync(buffer, cancellationToken);
            if (read == 0)
            {
                break;
            }
            // Worked example with a 20 KiB limit: the first 16 KiB chunk is written, then the next
            // 16 KiB read would make 32 KiB, so the method throws before writing it.
            if (target.Length + read > VaultItemIconLimits.MaximumImageBytes)
            {
                throw new InvalidDataException(LanguageManager.Text(
                    "Slika ikone može imati najviše 1 MiB."));
            }
            target.Write(buffer, 0, read);
        }
        // The length is never negative, so this catches only an empty body. That way a zero-length
        // response is reported as empty instead of reaching image validation.
        if (target.Length <= 0)
        {
            throw new InvalidDataException(LanguageManager.Text(
                "Slika ikone je prazna."));
        }
        return target.ToArray();
    }

    /// <summary>
    /// Zeroes the array in place, so anyone else holding the same reference also sees zeros. This
    /// is why the buffer is only ever filled with copies (SetCustomIcon, Populate, the constructor)
    /// and why BuildItem hands out a copy.
    /// </summary>
    private void ClearIconBuffer()
    {
        // Empty or null buffers skip the zeroing. Both icon fields are nulled in every case, so
        // after this call no custom image is selected.
        if (_selectedIconImageData is { Length: > 0 })
        {
            CryptographicOperations.ZeroMemory(_selectedIconImageData);
        }
        _selectedIconImageData = null;
        _selectedIconImageMediaType = null;
    }

    /// <summary>
    /// Builds the item to save from the editor's controls. When editing, the identity fields (Id,
    /// Revision, CreatedAt) come from _existingItem, so the update keeps them. For a new item a
    /// fresh Guid, revision 0 and the current UTC time are used. The Required helpers receive the
    /// localized message to use when a mandatory value is missing.
    /// </summary>
    private VaultItem BuildItem()
    {
        string title = Required(TitleBox.Text, "Naziv stavke je obavezan.");
        HashSet<string> tags =
            VaultItemEditorInputPolicy.ParseTags(TagsBox.Text);
        Guid id = _existingItem?.Id ?? Guid.NewGuid();
        long revision = _existingItem?.Revision ?? 0;
        DateTimeOffset createdAt =
            _existingItem?.CreatedAt ?? DateTimeOffset.UtcNow;
        Guid bucketId = SelectedBucketId();
        Guid? categoryId = SelectedCategoryId();
        // Chooses the concrete record from _selectedType. SshKey and ApiCredential both produce
        // SecretKeyItem, told apart by SelectedKeyKind. Passkey is accepted only when an existing
        // PasskeyItem is being edited: it is copied with `with`, so only its title, tags, bucket,
        // category and favourite flag change. Passkey with no existing passkey, like any unlisted
        // type, reaches the default arm and throws ArgumentException.
        VaultItem item = _selectedType switch
        {
            VaultItemType.Login => new LoginItem
            {
                Id = id,
                Revision = revision,
                CreatedAt = createdAt,
                Title = title,
                Tags = tags,
                BucketId = bucketId,
                CategoryId = categoryId,
                IsFavorite = FavoriteBox.IsChecked == true,
                Username = Required(
                    LoginUsernameBox.Text,
                    "Korisničko ime je obavezno."),
                Password = SecretValuePolicy.Required(
                    LoginPasswordBox.Value,
                    "Lozinka je obavezna."),
                // The box edits only the first address; the item's further addresses are kept.
                Websites = [.. VaultItemEditorInputPolicy.ParseWebsite(
                    LoginWebsiteBox.Text), .. (_existingItem as LoginItem)?.Websites.Skip(1) ?? []],
                TotpSecret = ParseOptionalTotpSecret(LoginTotpBox.Value),
                Notes = NullIfWhiteSpace(LoginNotesBox.Text)
            },
            VaultItemType.SoftwareLicense => new SoftwareLicenseItem
            {
                Id = id,
                Revision = revision,
                CreatedAt = createdAt,
                Title = title,
                Tags = tags,
                BucketId = bucketId,
                CategoryId = categoryId,
                IsFavorite = FavoriteBox.IsChecked == true,
                ProductName = Required(
                    LicenseProductBox.Text,
                    "Naziv proizvoda je obavezan."),
                Vendor = NullIfWhiteSpace(LicenseVendorBox.Text),
                LicenseKey = SecretValuePolicy.Required(
                    LicenseKeyBox.Value,
                    "Licencni ključ je obavezan."),
                LicensedTo = NullIfWhiteSpace(LicenseOwnerBox.Text),
                AccountEmail = NullIfWhiteSpace(LicenseEmailBox.Text),
                OrderReference = NullIfWhiteSpace(LicenseOrderBox.Text),
                PurchasedOn = ToDateOnly(LicensePurchasedBox.Date),
                ExpiresOn = ToDateOnly(LicenseExpiresBox.Date),
                Notes = NullIfWhiteSpace(LicenseNotesBox.Text)
            },
            VaultItemType.SecureNote => new SecureNoteItem
            {
                Id = id,
                Revision = revision,
                CreatedAt = createdAt,
                Title = title,
                Tags = tags,
                BucketId = bucketId,
                CategoryId = categoryId,
                IsFavorite = FavoriteBox.IsChecked == true,
                Content = Required(
                    NoteContentBox.Value,
                    "Sadržaj bilješke je obavezan.")
            },
            VaultItemType.Identity => new IdentityItem
            {
                Id = id,
                Revision = revision,
                CreatedAt = createdAt,
                Title = title,
                Tags = tags,
                BucketId = bucketId,
                CategoryId = categoryId,
                IsFavorite = FavoriteBox.IsChecked == true,
                FullName = Required(
                    IdentityNameBox.Text,
                    "Ime i prezime su obavezni."),
                Email = NullIfWhiteSpace(IdentityEmailBox.Text),
                Phone = NullIfWhiteSpace(IdentityPhoneBox.Text),
                AddressLine = NullIfWhiteSpace(IdentityAddressBox.Text),
                City = NullIfWhiteSpace(IdentityCityBox.Text),
                PostalCode = NullIfWhiteSpace(IdentityPostalBox.Text),
                Country = NullIfWhiteSpace(IdentityCountryBox.Text),
                Notes = NullIfWhiteSpace(IdentityNotesBox.Text)
            },
            VaultItemType.PaymentCard => new PaymentCardItem
            {
                Id = id,
                Revision = revision,
                CreatedAt = createdAt,
                Title = title,
                Tags = tags,
                BucketId = bucketId,
                CategoryId = categoryId,
                IsFavorite = FavoriteBox.IsChecked == true,
                CardholderName = Required(
                    CardholderBox.Text,
                    "Ime vlasnika kartice je obavezno."),
                CardNumber = SecretValuePolicy.Required(
                    CardNumberBox.Value,
                    "Broj kartice je obavezan."),
                ExpirationMonth = NullIfWhiteSpace(CardMonthBox.Text),
                ExpirationYear = NullIfWhiteSpace(CardYearBox.Text),
                SecurityCode = SecretValuePolicy.Optional(CardCvvBox.Value),
                BillingAddress = NullIfWhiteSpace(CardBillingBox.Text),
                Notes = NullIfWhiteSpace(CardNotesBox.Text)
            },
            VaultItemType.BankAccount => new BankAccountItem
            {
                Id = id,
                Revision = revision,
                CreatedAt = createdAt,
                Title = title,
                Tags = tags,
                BucketId = bucketId,
                CategoryId = categoryId,
                IsFavorite = FavoriteBox.IsChecked == true,
                AccountHolder = Required(
                    BankHolderBox.Text,
                    "Vlasnik računa je obavezan."),
                BankName = NullIfWhiteSpace(BankNameBox.Text),
                Iban = NullIfWhiteSpace(BankIbanBox.Text),
                AccountNumber = NullIfWhiteSpace(BankAccountBox.Text),
                SwiftBic = NullIfWhiteSpace(BankSwiftBox.Text),
                RoutingNumber = NullIfWhiteSpace(BankRoutingBox.Text),
                Notes = NullIfWhiteSpace(BankNotesBox.Text)
            },
            VaultItemType.Server => new ServerItem
            {
                Id = id,
                Revision = revision,
                CreatedAt = createdAt,
                Title = title,
                Tags = tags,
                BucketId = bucketId,
                CategoryId = categoryId,
                IsFavorite = FavoriteBox.IsChecked == true,
                Host = Required(
                    ServerHostBox.Text,
                    "Host ili IP adresa su obavezni."),
                Port = VaultItemEditorInputPolicy.ParsePort(ServerPortBox.Text),
                Protocol = NullIfWhiteSpace(ServerProtocolBox.Text),
                Username = NullIfWhiteSpace(ServerUsernameBox.Text),
                Password = SecretValuePolicy.Optional(
                    ServerPasswordBox.Value),
                Environment = NullIfWhiteSpace(ServerEnvironmentBox.Text),
                Notes = NullIfWhiteSpace(ServerNotesBox.Text)
            },
            VaultItemType.SshKey or VaultItemType.ApiCredential => new SecretKeyItem
            {
                Id = id,
                Revision = revision,
                CreatedAt = createdAt,
                Title = title,
                Tags = tags,
                BucketId = bucketId,
                CategoryId = categoryId,
                IsFavorite = FavoriteBox.IsChecked == true,
                KeyKind = SelectedKeyKind(),
                Secret = SecretValuePolicy.Required(
                    KeySecretBox.Value,
                    "Tajna vrijednost ključa je obavezna."),
                PublicIdentifier = NullIfWhiteSpace(KeyPublicIdBox.Text),
                Passphrase = SecretValuePolicy.Optional(KeyPassphraseBox.Value),
                Notes = NullIfWhiteSpace(KeyNotesBox.Text)
            },
            VaultItemType.Passkey when _existingItem is PasskeyItem passkey =>
                passkey with
                {
                    Title = title,
                    Tags = tags,
                    BucketId = bucketId,
                    CategoryId = categoryId,
                    IsFavorite = FavoriteBox.IsChecked == true
                },
            VaultItemType.Custom => new CustomVaultItem
            {
                Id = id,
                Revision = revision,
                CreatedAt = createdAt,
                Title = title,
                Tags = tags,
                BucketId = bucketId,
                CategoryId = categoryId,
                IsFavorite = FavoriteBox.IsChecked == true,
                Fields = BuildCustomFields()
            },
            _ => throw new ArgumentException(
                "Odabrana vrsta stavke još nije podržana.")
        };
        // Applies attachments and icon state to whichever record the switch produced, so these
        // four properties are set in one place for every type, including the copied passkey. The
        // image is passed as a copy, and a null buffer gives a null IconImageData.
        return item with
        {
            Attachments = BuildAttachments(),
            IconKey = _selectedIconKey,
            IconImageData = _selectedIconImageData?.ToArray(),
            IconImageMediaType = _selectedIconImageMediaType
        };
    }

    /// <summary>
    /// Loads an existing item into the editor. The icon state goes first: a missing IconKey falls
    /// back to the type's default key and the image bytes are copied before being rendered. Fields
    /// with no value in the item are shown as empty strings.
    /// </summary>
    private void Populate(VaultItem item)
    {
        _selectedIconKey =
            item.IconKey ?? VaultItemIconCatalog.DefaultKey(item.Type);
        _selectedIconImageMediaType = item.IconImageMediaType;
        _selectedIconImageData = item.IconImageData?.ToArray();
        ApplySelectedItemIcon();
        TitleBox.Text = item.Title;
        TagsBox.Text = string.Join(", ", item.Tags);
        FavoriteBox.IsChecked = item.IsFavorite;
        // The bucket is resolved in order: the item's own BucketId, then the bucket of its
        // category in _categories, then the default bucket for the item's type. For example, an
        // item with no bucket but a category whose BucketId is B opens in bucket B.
        SelectBucket(item.BucketId ??
                     _categories.FirstOrDefault(
                         category => category.Id == item.CategoryId)?
                         .BucketId ??
                     DefaultVaultBuckets.ForType(item.Type));
        SelectCategory(item.CategoryId);
        // Each attachment is cloned with its own copy of Content, so anything the attachment
        // editors do to those bytes does not reach the arrays of the item passed in.
        foreach (VaultAttachment attachment in item.Attachments)
        {
            AddAttachmentEditor(attachment with
            {
                Content = attachment.Content.ToArray()
            });
        }

        // Fills the type-specific controls by matching the item's runtime type. A type with no
        // case here leaves those controls as they were.
        switch (item)
        {
            case LoginItem login:
                LoginUsernameBox.Text = login.Username;
                LoginPasswordBox.Value = login.Password;
                // Only the first stored website is shown. BuildItem puts the edited first address
                // back in front of the item's remaining addresses.
                LoginWebsiteBox.Text = login.Websites.FirstOrDefault()
                    ?.ToString() ?? string.Empty;
                LoginTotpBox.Value = login.TotpSecret ?? string.Empty;
                LoginNotesBox.Text = login.Notes ?? string.Empty;
                break;
            case SoftwareLicenseItem license:
                LicenseProductBox.Text = license.ProductName;
                LicenseVendorBox.Text = license.Vendor ?? string.Empty;
                LicenseKeyBox.Value = license.LicenseKey;
                LicenseOwnerBox.Text = license.LicensedTo ?? string.Empty;
                LicenseEmailBox.Text = license.AccountEmail ?? string.Empty;
                LicenseOrderBox.Text = license.OrderReference ?? string.Empty;
                LicensePurchasedBox.Date =
                    ToDateTimeOffset(license.PurchasedOn);
                LicenseExpiresBox.Date = ToDateTimeOffset(license.ExpiresOn);
                LicenseNotesBox.Text = license.Notes ?? string.Empty;
                break;
            case SecureNoteItem note:
                NoteContentBox.Value = note.Content;
                break;
            case IdentityItem identity:
                IdentityNameBox.Text = identity.FullName;
                IdentityEmailBox.Text = identity.Email ?? string.Empty;
                IdentityPhoneBox.Text = identity.Phone ?? string.Empty;
                IdentityAddressBox.Text = identity.AddressLine ?? string.Empty;
                IdentityCityBox.Text = identity.City ?? string.Empty;
                IdentityPostalBox.Text = identity.PostalCode ?? string.Empty;
                IdentityCountryBox.Text = identity.Country ?? string.Empty;
                IdentityNotesBox.Text = identity.Notes ?? string.Empty;
                break;
            case PaymentCardItem card:
                CardholderBox.Text = card.CardholderName;
                CardNumberBox.Value = card.CardNumber;
                CardMonthBox.Text = card.ExpirationMonth ?? string.Empty;
                CardYearBox.Text = card.ExpirationYear ?? string.Empty;
                CardCvvBox.Value = card.SecurityCode ?? string.Empty;
                CardBillingBox.Text = card.BillingAddress ?? string.Empty;
                CardNotesBox.Text = card.Notes ?? string.Empty;
                break;
            case BankAccountItem bank:
                BankHolderBox.Text = bank.AccountHolder;
                BankNameBox.Text = bank.BankName ?? string.Empty;
                BankIbanBox.Text = bank.Iban ?? string.Empty;
                BankAccountBox.Text = bank.AccountNumber ?? string.Empty;
                BankSwiftBox.Text = bank.SwiftBic ?? string.Empty;
                BankRoutingBox.Text = bank.RoutingNumber ?? string.Empty;
                BankNotesBox.Text = bank.Notes ?? string.Empty;
                break;
            case ServerItem server:
                ServerHostBox.Text = server.Host;
                ServerPortBox.Text = server.Port?.ToString() ?? string.Empty;
                ServerProtocolBox.Text = server.Protocol ?? string.Empty;
                ServerUsernameBox.Text = server.Username ?? string.Empty;
                ServerPasswordBox.Value = server.Password ?? string.Empty;
                ServerEnvironmentBox.Text = server.Environment ?? string.Empty;
                ServerNotesBox.Text = server.Notes ?? string.Empty;
                break;
            case SecretKeyItem key:
                SelectKeyKind(key.KeyKind);
                KeyPublicIdBox.Text = key.PublicIdentifier ?? string.Empty;
                KeySecretBox.Value = key.Secret;
                KeyPassphraseBox.Value = key.Passphrase ?? string.Empty;
                KeyNotesBox.Text = key.Notes ?? string.Empty;
                break;
            case PasskeyItem passkey:
                PasskeyRpIdBox.Text = passkey.RelyingPartyName is null
                    ? passkey.RelyingPartyId
                    : passkey.RelyingPartyName + " (" +
                      passkey.RelyingPartyId + ")";
                PasskeyUserNameBox.Text = passkey.UserName;
                PasskeyUserDisplayNameBox.Text =
                    passkey.UserDisplayName ?? "—";
                // The credential identifier is displayed only through MaskIdentifier. The passkey
                // fields here are read-only views, since BuildItem copies passkey data from the
                // existing item rather than from these boxes.
                PasskeyCredentialIdBox.Text =
                    MaskIdentifier(passkey.CredentialId);
                // Both timestamps are converted to local time and formatted day-first with a
                // 24-hour clock. A passkey never used gets a fixed localized text in place of
                // LastUsedAt.
                PasskeyCreatedBox.Text = item.CreatedAt.ToLocalTime()
                    .ToString("dd.MM.yyyy. HH:mm");
                PasskeyLastUsedBox.Text = passkey.LastUsedAt?.ToLocalTime()
                    .ToString("dd.MM.yyyy. HH:mm") ?? "Još nije korišten";
                PasskeyCounterBox.Text =
                    passkey.SignatureCount.ToString();
                break;
            case CustomVaultItem custom:
                // One editor is added per stored field, in stored order, passing the field's type
                // so a matching editor can be created.
                foreach (CustomItemField field in custom.Fields)
                {
                    AddCustomFieldEditor(field.FieldType, field);
                }
                break;
        }
    }

    /// <summary>
    /// Selects the ItemTypeBox entry whose Tag text equals the enum name, compared exactly and
    /// case-sensitively. If none matches, the current selection is left as is, and UpdatePanels is
    /// called in either case.
    /// </summary>
    private void SelectType(VaultItemType type)
    {
        foreach (ComboBoxItem candidate in ItemTypeBox.Items
                     .OfType<ComboBoxItem>())
        {
            if (string.Equals(
                    candidate.Tag?.ToString(),
                    type.ToString(),
                    StringComparison.Ordinal))
            {
                ItemTypeBox.SelectedItem = candidate;
                break;
            }
        }
        UpdatePanels();
    }
}
