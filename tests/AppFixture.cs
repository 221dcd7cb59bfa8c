using ElriRia.SensorTerminal.Host;
using ElriRia.SensorTerminal.Services;
using ElriRia.SensorTerminal.StandIns;
using Microsoft.AspNetCore.Builder;

namespace ElriRia.SensorTerminal.Tests;

/// <summary>
/// One per test run: the Essentials stand-ins on a temporary preferences file and the stand-in
/// servers in-process on a free loopback port. Every test builds its own app from MauiProgram on
/// cleared preferences that point the pairing and Google addresses at the stand-ins.
/// </summary>
public sealed class AppFixture : IAsyncLifetime
{
    public const string User = "operator", Password = "operator123";
    public static readonly Guid HighSensor = Guid.Parse("5e000000-0000-4000-8000-000000000006");
    public static readonly Guid NormalSensor = Guid.Parse("5e000000-0000-4000-8000-000000000001");
    public static readonly Guid NoMapSensor = Guid.Parse("5e000000-0000-4000-8000-000000000008");

    private readonly string prefsPath = Path.Combine(Path.GetTempPath(), $"esensors-tests-{Guid.NewGuid():N}.json");
    public WebApplication Servers { get; private set; } = null!;
    public string ServerUrl { get; private set; } = "";
    public StandInStore Store => Servers.Services.GetRequiredService<StandInStore>();

    public async Task InitializeAsync()
    {
        Essentials.Install(prefsPath);
        var data = Path.Combine(RepoRoot(), "stubs", "Servers", "sample-data.json");
        Servers = StandInServers.Build(["--urls", "http://127.0.0.1:0", "--data", data]);
        await Servers.StartAsync();
        ServerUrl = Servers.Urls.First().TrimEnd('/');
    }

    public async Task DisposeAsync()
    {
        await Servers.StopAsync();
        File.Delete(prefsPath);
    }

    /// <summary>
    /// A fresh app with cleared preferences, as on a new kiosk pointed at the stand-ins.
    /// </summary>
    public MauiApp NewApp()
    {
        Preferences.Clear();
        Preferences.Set("ETerminal_ServerUrl", ServerUrl);
        Preferences.Set("Google_ServerUrl", ServerUrl);
        return MauiProgram.CreateMauiApp();
    }

    /// <summary>
    /// A fresh app signed in to the telemetry stand-in.
    /// </summary>
    public async Task<MauiApp> SignedInAppAsync(string user = User, string password = Password)
    {
        var app = NewApp();
        var auth = app.Services.GetRequiredService<AuthService>();
        auth.ServerUrl = ServerUrl;
        var (ok, message) = await auth.LoginAsync(user, password);
        Assert.True(ok, message);
        return app;
    }

    /// <summary>
    /// A bUnit context whose services fall back to the app's own, as the head joins them.
    /// </summary>
    public static BunitContext Context(MauiApp app)
    {
        var ctx = new BunitContext();
        ctx.Services.AddFallbackServiceProvider(app.Services);
        ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        return ctx;
    }

    private static string RepoRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir!.FullName, "README.md"))) dir = dir.Parent;
        return dir.FullName;
    }
}

[CollectionDefinition("app")]
public class AppCollection : ICollectionFixture<AppFixture> { }
