// Stand-in for Microsoft.AspNetCore.Components.WebView.Maui (MAUI's BlazorWebView control) on a
// system MAUI does not support: the control only describes what to host; WebViewHost serves it.
using Microsoft.AspNetCore.Components.WebView;

namespace Microsoft.AspNetCore.Components.WebView.Maui
{
    public class BlazorWebView : Microsoft.Maui.Controls.View
    {
        /// <summary>Path of the host page relative to the app; its folder is the app's base.</summary>
        public string? HostPage { get; set; }

        public IList<RootComponent> RootComponents { get; } = new List<RootComponent>();
    }

    public class RootComponent
    {
        public string? Selector { get; set; }
        public Type? ComponentType { get; set; }
        public IDictionary<string, object?>? Parameters { get; set; }
    }
}

namespace Microsoft.Extensions.DependencyInjection
{
    public static class BlazorWebViewServiceCollectionExtensions
    {
        public static IServiceCollection AddMauiBlazorWebView(this IServiceCollection services)
            => services.AddBlazorWebView();
    }
}
