// Stand-in for MAUI Essentials' platform layer on a system MAUI does not support: on plain net10.0
// Preferences, DeviceInfo, AppInfo, Clipboard and Browser throw until these are installed.
using System.Reflection;
using Microsoft.Maui.ApplicationModel.DataTransfer;

namespace ElriRia.SensorTerminal.Host;

public static class Essentials
{
    /// <summary>
    /// Installs the stand-ins through MAUI's internal setters, preferences kept in the given JSON file.
    /// </summary>
    public static void Install(string preferencesPath)
    {
        SetInternal(typeof(Preferences), "SetDefault", new JsonPreferences(preferencesPath));
        SetInternal(typeof(DeviceInfo), "SetCurrent", new HeadDeviceInfo());
        SetInternal(typeof(AppInfo), "SetCurrent", new HeadAppInfo());
        SetInternal(typeof(Clipboard), "SetDefault", new HeadClipboard());
        SetInternal(typeof(Browser), "SetDefault", new HeadBrowser());
    }

    private static void SetInternal(Type type, string setter, object implementation)
        => type.GetMethod(setter, BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, [implementation]);
}

internal class HeadDeviceInfo : IDeviceInfo
{
    public string Model => "Linux head";
    public string Manufacturer => "Linux";
    public string Name => Environment.MachineName;
    public string VersionString => Environment.OSVersion.VersionString;
    public Version Version => Environment.OSVersion.Version;
    public DevicePlatform Platform => DevicePlatform.Create("Linux");
    public DeviceIdiom Idiom => DeviceIdiom.Desktop;
    public DeviceType DeviceType => DeviceType.Physical;
}

internal class HeadAppInfo : IAppInfo
{
    private static readonly AssemblyName App = typeof(MauiProgram).Assembly.GetName();

    public string PackageName => App.Name!;
    public string Name => App.Name!;
    public string VersionString => Version.ToString(3);
    public Version Version => App.Version!;
    public string BuildString => Version.Revision.ToString();
    public void ShowSettingsUI() { }
    public AppTheme RequestedTheme => AppTheme.Light;
    public AppPackagingModel PackagingModel => AppPackagingModel.Unpackaged;
    public LayoutDirection RequestedLayoutDirection => LayoutDirection.LeftToRight;
}

internal class HeadClipboard : IClipboard
{
    private string? _text;

    public bool HasText => !string.IsNullOrEmpty(_text);
    public event EventHandler<EventArgs>? ClipboardContentChanged;

    public Task SetTextAsync(string? text)
    {
        _text = text;
        ClipboardContentChanged?.Invoke(this, EventArgs.Empty);
        return Task.CompletedTask;
    }

    public Task<string?> GetTextAsync() => Task.FromResult(_text);
}

/// <summary>
/// Plays the user's browser: requests the page and follows its redirects (a consent page that
/// redirects back to the app's loopback listener completes the round trip). Like a launched
/// browser it returns at once, so the caller can go on to listen for the redirect.
/// </summary>
internal class HeadBrowser : IBrowser
{
    private static readonly HttpClient Http = new(new HttpClientHandler { AllowAutoRedirect = true });

    public Task<bool> OpenAsync(Uri uri, BrowserLaunchOptions options)
    {
        Console.WriteLine($"Browser: opening {uri}");
        _ = Task.Run(async () =>
        {
            try { using var _ = await Http.GetAsync(uri); }
            catch (HttpRequestException e) { Console.WriteLine($"Browser: {e.Message}"); }
        });
        return Task.FromResult(true);
    }
}
