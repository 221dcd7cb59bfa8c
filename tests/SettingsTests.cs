/*
 * Exercises the settings surfaces. These are the e-mail tab with its Google connection and test
 * mail, the settings dialog's density and card colours, the dialog's fullscreen, sign-out and exit
 * actions, and the profile menu. Persistence is checked by building a fresh app with
 * MauiProgram.CreateMauiApp and reading the stored values back. Wall renders Home and waits for
 * the first cards; OpenSettings reaches the dialog through the second profile menu item.
 */
using ElriRia.SensorTerminal.Components.Pages.Home;
using ElriRia.SensorTerminal.Host;
using ElriRia.SensorTerminal.Models;
using ElriRia.SensorTerminal.Services;

namespace ElriRia.SensorTerminal.Tests;

/// <summary>
/// The e-mail settings tab, the settings dialog and the profile menu.
/// </summary>
[Collection("app")]
public class SettingsTests(AppFixture fixture)
{
    [Fact]
    public async Task Email_tab_saves_the_switch_connects_google_sends_a_test_mail_and_disconnects()
    {
        using var app = fixture.NewApp();
        var email = app.Services.GetRequiredService<EmailNotificationService>();
        var google = fixture.Store.Data.Google;
        // The client id and secret from the store's Google data are saved first, so the login
        // button can complete against the fixture's server.
        email.SaveSettings(new EmailAlertSettingsModel { GoogleClientId = google.ClientId, GoogleClientSecret = google.ClientSecret });
        using var ctx = AppFixture.Context(app);
        var cut = ctx.Render<_EmailSettingsTab>();

        // No settings sections are shown while alerts are off; the switch then turns them on and
        // persists IsEnabled.
        Assert.Empty(cut.FindAll(".settings-section"));
        await cut.Find(".toggle-switch input").ChangeAsync(new() { Value = true });
        Assert.True(email.LoadSettings().IsEnabled);

        await cut.Find(".btn-google-login").ClickAsync(new());
        cut.WaitForAssertion(() => Assert.Equal(google.Account, cut.Find(".google-email-address").TextContent), Wall.Timeout);
        Assert.Equal(google.Account, email.LoadSettings().GoogleUserEmail);

        // No recipient is set yet, so the test mail stops with an error toast.
        await cut.Find(".btn-test-email").ClickAsync(new());
        cut.WaitForAssertion(() => Assert.Contains("at least one valid recipient", cut.Find(".email-test-toast.error").TextContent));

        // A unique address makes the SentMails lookup match only this run's mail.
        var to = $"ops-{Guid.NewGuid():N}@example.com";
        await cut.Find("input.settings-form-input").ChangeAsync(new() { Value = to });
        await cut.Find(".btn-test-email").ClickAsync(new());
        cut.WaitForAssertion(() => Assert.Contains(to, cut.Find(".email-test-toast.success").TextContent), Wall.Timeout);
        lock (fixture.Store) Assert.Contains(fixture.Store.SentMails, m => m.To!.Contains(to) && m.Subject!.Contains("[TEST]"));

        // Disconnecting clears the access token and the connected flag but keeps the client id.
        await cut.Find(".btn-google-disconnect").ClickAsync(new());
        Assert.NotNull(cut.Find(".btn-google-login"));
        var stored = email.LoadSettings();
        Assert.False(stored.IsGoogleConnected);
        Assert.Equal("", stored.GoogleAccessToken);
        Assert.Equal(google.ClientId, stored.GoogleClientId);
    }

    [Fact]
    public async Task Settings_dialog_density_and_card_colours_are_kept_and_reset()
    {
        using var app = await fixture.SignedInAppAsync();
        using var ctx = AppFixture.Context(app);
        var cut = Wall.Render(ctx);
        await Wall.OpenSettings(cut);

        // The second segment selects compact, stored under "grid_density".
        await cut.FindAll(".density-segment")[1].ClickAsync(new());
        Assert.Contains("density-compact", cut.Find(".elriria-grid").ClassName);
        Assert.Equal("compact", Preferences.Get("grid_density", ""));

        await cut.FindAll("input.color-input")[0].ChangeAsync(new() { Value = "#123456" });
        cut.WaitForAssertion(() => Assert.Contains("--custom-card-normal-bg: #123456", cut.Find("style").TextContent));
        // A fresh app reads the card colour back from storage.
        using (var restarted = MauiProgram.CreateMauiApp())
            Assert.Equal("#123456", restarted.Services.GetRequiredService<StatusCardThemeService>().NormalBackground);

        await cut.Find(".settings-reset-colors-link").ClickAsync(new());
        // Reset restores #ffffff both on screen and in storage.
        Assert.Equal("#ffffff", cut.FindAll("input.color-input")[0].GetAttribute("value"));
        using (var restarted = MauiProgram.CreateMauiApp())
            Assert.Equal("#ffffff", restarted.Services.GetRequiredService<StatusCardThemeService>().NormalBackground);
    }

    [Fact]
    public async Task Settings_dialog_syncs_toggles_fullscreen_and_signs_out()
    {
        using var app = await fixture.SignedInAppAsync();
        using var ctx = AppFixture.Context(app);
        var nav = ctx.Services.GetRequiredService<NavigationManager>();
        var cut = Wall.Render(ctx);

        await Wall.OpenSettings(cut);
        // In this row, button 1 toggles fullscreen, button 0 closes the dialog and button 2 signs
        // out.
        await cut.FindAll(".settings-group-row button")[1].ClickAsync(new());
        ctx.JSInterop.VerifyInvoke("toggleFullScreen");
        await cut.FindAll(".settings-group-row button")[0].ClickAsync(new());
        cut.WaitForAssertion(() => Assert.Empty(cut.FindAll(".settings-modal-dialog")), Wall.Timeout);

        await Wall.OpenSettings(cut);
        await cut.FindAll(".settings-group-row button")[2].ClickAsync(new());
        Assert.False(app.Services.GetRequiredService<AuthService>().IsLoggedIn);
        Assert.EndsWith("/login", nav.Uri);
    }

    [Fact]
    public async Task Exit_app_asks_the_application_handler_to_terminate()
    {
        using var app = fixture.NewApp();
        var application = (Microsoft.Maui.Controls.Application)app.Services.GetRequiredService<IApplication>();
        var terminated = false;
        // The replacement handler records the terminate request instead of ending the process.
        application.Handler = new HeadApplicationHandler(new MauiContext(app.Services), () => terminated = true);
        try
        {
            using var ctx = AppFixture.Context(app);
            // The modal is rendered on its own with IsVisible true; button 3 is exit.
            var cut = ctx.Render<_SettingsModal>(p => p.Add(x => x.IsVisible, true));
            await cut.FindAll(".settings-group-row button")[3].ClickAsync(new());
            Assert.True(terminated);
        }
        finally
        {
            // Clears the static Application.Current so the handler set here does not reach later
            // tests in the collection.
            Microsoft.Maui.Controls.Application.Current = null;
        }
    }

    [Fact]
    public async Task Profile_menu_shows_user_and_server_switches_language_and_signs_out()
    {
        using var app = await fixture.SignedInAppAsync();
        using var ctx = AppFixture.Context(app);
        var nav = ctx.Services.GetRequiredService<NavigationManager>();
        var cut = Wall.Render(ctx);

        await cut.Find(".profile-avatar-btn").ClickAsync(new());
        Assert.Equal(AppFixture.User, cut.Find(".profile-user-name").TextContent);
        Assert.Equal(fixture.ServerUrl, cut.Find(".profile-user-server").TextContent);

        // The first language button stores th-TH and shows the Thai label; the second switches
        // back to English.
        await cut.FindAll(".profile-dropdown .lang-btn")[0].ClickAsync(new());
        Assert.Equal("th-TH", Preferences.Get("App_Language", ""));
        Assert.Contains("ภาษา", cut.Find(".profile-dropdown").TextContent);
        await cut.FindAll(".profile-dropdown .lang-btn")[1].ClickAsync(new());
        Assert.Contains("Language", cut.Find(".profile-dropdown").TextContent);

        // The danger item signs out and goes to /login.
        await cut.Find(".profile-dropdown-item.item-danger").ClickAsync(new());
        Assert.False(app.Services.GetRequiredService<AuthService>().IsLoggedIn);
        Assert.EndsWith("/login", nav.Uri);
    }
}

/// <summary>
/// The sensor wall (Home) rendered with its first load from the telemetry stand-in done.
/// </summary>
internal static class Wall
{
    /// <summary>
    /// Shared wait limit for these tests' WaitForAssertion calls.
    /// </summary>
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

    public static IRenderedComponent<Home> Render(BunitContext ctx)
    {
        var cut = ctx.Render<Home>();
        // At least one card present means the first load has finished.
        cut.WaitForAssertion(() => Assert.NotEmpty(cut.FindAll(".elriria-card")), Timeout);
        return cut;
    }

    public static async Task OpenSettings(IRenderedComponent<Home> cut)
    {
        await cut.Find(".profile-avatar-btn").ClickAsync(new());
        // The second dropdown item opens the settings dialog.
        await cut.FindAll(".profile-dropdown-item")[1].ClickAsync(new());
        Assert.NotNull(cut.Find(".settings-modal-dialog"));
    }
}
