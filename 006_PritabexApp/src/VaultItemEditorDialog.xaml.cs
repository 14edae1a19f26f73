using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media.Imaging;
using Pritabex.App.Controls;
using Pritabex.Application;
using Pritabex.Domain;
using Pritabex.Security;
using QRCoder;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage.Pickers;

namespace Pritabex.App;

public sealed partial class VaultItemEditorDialog
{
    private readonly List<AttachmentEditor> _attachmentEditors;
    private readonly List<CustomFieldEditor> _customFieldEditors;
    private CustomFieldEditor? _draggedCustomField;
    /// <summary>
    /// Static, so one client and its connection pool serve every editor dialog rather than one
    /// client being created per dialog opened.
    /// </summary>
    private static readonly HttpClient IconHttpClient = CreateIconHttpClient();
    private string _selectedIconKey = VaultItemIconException.InferCategoryIconKey("");
    private string? _selectedIconImageMediaType;
    private byte[]? _selectedIconImageData;
    private bool _iconManuallySelected;
    private bool _syncingIconSelection;
    private readonly TotpService _totpService;
    private readonly DispatcherTimer _totpTimer;
    private string?_currentLoginTotpCode;

    private async void AddAttachmentButton_OnClick(object sender, RoutedEventArgs e)
    {
        var absolutePath = await ShellInterop.OpenFileAsync("*", XamlWindow!);
        // A null, empty or whitespace path returns before the attachment list is touched, so no
        // row is added.
        if (string.IsNullOrWhiteSpace(absolutePath))
        {
            return;
        }

        AddAttachmentRow(VaultFileAttachment.FromPath(absolutePath));
    }
    
    private VaultItemType _selectedType;
    private readonly VaultItem _existingItem;
    private readonly IReadOnlyList<VaultCategory> _buckets;
    private readonly IReadOnlyList<VaultCategory> _categories;
}
