/*
 * Keeps one shared HTTP client for icon requests and a record pairing an attachment's data with
 * the border that shows it.
 */
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Threading;
using ZXing;
using ZXing.QrCode;
using Pritabex.App.Controls;
using Pritabex.App.Services;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Pritabex.App;

public sealed partial class VaultItemEditorDialog : ContentDialog
{
    /// <summary>
    /// Redirects aren't followed, so a 3xx reply comes back as is; no cookies are kept, and
    /// compressed bodies are decoded.
    /// </summary>
    private static readonly HttpClient IconHttpClient = new(new SocketsHttpHandler
    {
        AllowAutoRedirect = false,
        AutomaticDecompression = DecompressionMethods.All,
        UseCookies = false
    })
    {
        // A request running past 12 seconds is cancelled with an exception.
        Timeout = TimeSpan.FromSeconds(12)
    };

    /// <summary>
    /// Content holds the full file bytes.
    /// </summary>
    private sealed record AttachmentEditor(
        Guid Id,
        string FileName,
        string? MediaType,
        byte[] Content,
        DateTimeOffset CreatedAt,
        Border Container);

}
