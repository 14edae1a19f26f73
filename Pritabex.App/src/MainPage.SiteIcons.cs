using Microsoft.UI.Xaml.Controls;
using Pritabex.Application.Branding;

namespace Pritabex.App;

public sealed partial class MainPage : Page
{
    private sealed record SiteIconTarget(Uri Website, IReadOnlyList<Guid> ItemIds);

    /// <summary>
    /// Keeps the loaded image together with the target it was requested for.
    /// </summary>
    private sealed record SiteIconLoadResult(SiteIconTarget Target, SiteIconImage Image);
}
