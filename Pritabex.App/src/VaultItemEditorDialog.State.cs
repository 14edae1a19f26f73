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
using Pritabex.App.Services;
using Pritabex.Application;
using Pritabex.Application.IO;
using Pritabex.Domain;
using Pritabex.Security;
using QRCoder;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage.Pickers;

namespace Pritabex.App;

public sealed partial class VaultItemEditorDialog
{
    private CustomFieldEditor? _draggedCustomField;
    private string _selectedIconKey;
    private string? _selectedIconImageMediaType;
    private byte[]? _selectedIconImageData;
    private bool _iconManuallySelected;
    private bool _syncingIconSelection;

    /// <summary>
    /// async void event handler: nothing here catches exceptions from the picker or the bounded
    /// read.
    /// </summary>
    private async void AddAttachmentButton_OnClick(object sender, RoutedEventArgs e)
    {
        var absolutePath = await ShellInterop.OpenFileAsync("*", App.Window!);
        // A null, empty or whitespace path returns before the attachment list is touched, so no
        // row is added.
        if (string.IsNullOrWhiteSpace(absolutePath))
        {
            return;
        }

        // The name comes from the path. The media type is always the generic octet-stream whatever
        // the extension, and the content is read up to VaultAttachmentLimits.MaximumFileBytes.
        AddAttachmentEditor(new VaultAttachment
        {
            FileName = Path.GetFileName(absolutePath),
            MediaType = "application/octet-stream",
            Content = await BoundedFileReader.ReadAllBytesAsync(absolutePath, VaultAttachmentLimits.MaximumFileBytes)
        });
    }
    
    private VaultItemType _selectedType;
    private readonly VaultItem? _existingItem;
    private readonly IReadOnlyList<VaultCategory> _buckets;
    private readonly IReadOnlyList<VaultCategory> _categories;
}
