namespace Pritabex.App
{
    public sealed partial class MainPage : global::Microsoft.UI.Xaml.Controls.Page
    {
        private sealed record SiteIconTarget(global::System.Uri Website, global::System.Collections.Generic.IReadOnlyList<global::System.Guid> ItemIds);

        private sealed record SiteIconLoadResult(global::Pritabex.App.MainPage.SiteIconTarget Target, global::Pritabex.Application.Branding.SiteIconImage Image);
    }
}
