// Stand-in for MAUI's platform layer (the app's start) on a system MAUI does not support: builds the
// shared MauiApp, creates its window and serves the window's BlazorWebView to a browser on loopback.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Components.WebView.Maui;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.Controls;

namespace ElriRia.SensorTerminal.Host;

public static class Program
{
    public static async Task Main(string[] args)
    {
        var urls = "http://127.0.0.1:5000";
        var preferencesPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ElriRia.SensorTerminal", "preferences.json");
        var preferences = new List<string>();
        for (var i = 0; i < args.Length - 1; i++)
        {
            switch (args[i])
            {
                case "--urls": urls = args[++i]; break;
                case "--prefs": preferencesPath = args[++i]; break;
                case "--pref": preferences.Add(args[++i]); break;
            }
        }

        Essentials.Install(preferencesPath);
        Console.WriteLine($"Preferences: {Path.GetFullPath(preferencesPath)}");
        foreach (var pair in preferences)
        {
            var at = pair.IndexOf('=');
            Preferences.Set(pair[..at], pair[(at + 1)..]);
        }

        var mauiApp = MauiProgram.CreateMauiApp();
        var app = mauiApp.Services.GetRequiredService<IApplication>();

        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseUrls(urls);
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        var server = builder.Build();
        app.Handler = new HeadApplicationHandler(new MauiContext(mauiApp.Services), server.Lifetime.StopApplication);

        var window = (Window)app.CreateWindow(new ActivationState(new MauiContext(mauiApp.Services)));
        var view = (window.Page as ContentPage)?.Content as BlazorWebView
            ?? throw new InvalidOperationException("The app's window shows no BlazorWebView.");

        var baseUri = new Uri(urls.Split(';')[0].TrimEnd('/') + "/");
        var host = WebViewHost.Create(mauiApp.Services, baseUri, view);
        server.UseWebSockets();
        server.Use((HttpContext context, RequestDelegate _) => host.ServeAsync(context, server.Lifetime.ApplicationStopping));

        await server.StartAsync();
        Console.WriteLine($"Open the app: chromium --app={baseUri}");
        await server.WaitForShutdownAsync();
        await host.DisposeAsync();
    }
}
