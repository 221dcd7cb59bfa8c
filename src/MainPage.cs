using Microsoft.AspNetCore.Components.WebView.Maui;

using Microsoft.Maui.Controls;

namespace ElriRia.SensorTerminal;

/// <summary>
/// The single page of the app: a BlazorWebView that hosts the Razor components.
/// </summary>
public class MainPage : ContentPage
{
    public MainPage()
    {
        var blazorWebView = new BlazorWebView { HostPage = "wwwroot/index.html" };
        blazorWebView.RootComponents.Add(new RootComponent { Selector = "#app", ComponentType = typeof(Components.Routes) });
        Content = blazorWebView;
    }
}
