using ElriRia.SensorTerminal.Services;

namespace ElriRia.SensorTerminal;

/// <summary>
/// Builds the app shared by every head: the Blazor WebView, localization and one instance of each
/// service the components inject.
/// </summary>
public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();
        builder.UseMauiApp<App>();

        builder.Services.AddMauiBlazorWebView();
        builder.Services.AddLocalization();

        builder.Services.AddSingleton(_ => new HttpClient());
        builder.Services.AddSingleton<AuthService>();
        builder.Services.AddSingleton<TerminalDeviceService>();
        builder.Services.AddSingleton<SensorService>();
        builder.Services.AddSingleton<NotificationService>();
        builder.Services.AddSingleton<LanguageService>();
        builder.Services.AddSingleton<StatusCardThemeService>();
        builder.Services.AddSingleton<WindowService>();
        builder.Services.AddSingleton<GoogleAuthService>();
        builder.Services.AddSingleton<EmailNotificationService>();

        var app = builder.Build();

        // The saved language and e-mail settings apply from the start, before any page that
        // changes them is opened.
        app.Services.GetRequiredService<LanguageService>();
        app.Services.GetRequiredService<EmailNotificationService>().LoadSettings();
        return app;
    }
}
