/*
 * Exercises the sign-in page, the sensor wall, its filters and the notification panel by rendering
 * the app's components against a running server at fixture.ServerUrl and driving them through
 * their markup. Each test builds an app from the shared fixture, wraps it in a render context,
 * renders Routes, Login or Home, then clicks, types and asserts on markup, the navigation path and
 * values in Preferences. The private helpers at the end find inputs, filter options and cards by
 * CSS class. The fixture, Preferences and the server's stored readings are shared across tests, so
 * the notification test restores a normal reading before it finishes.
 */
using System.Net.Http.Json;
using IElement = AngleSharp.Dom.IElement;
using ElriRia.SensorTerminal.Components;
using ElriRia.SensorTerminal.Components.Pages.Auth;
using ElriRia.SensorTerminal.Components.Pages.Home;

namespace ElriRia.SensorTerminal.Tests;

/// <summary>
/// Sign-in, the sensor wall, its filters and the notifications, through the pages.
/// </summary>
[Collection("app")]
public class SignInAndWallTests(AppFixture fixture)
{
    /// <summary>
    /// Upper bound for every WaitForAssertion here, which retries its check until it passes or this
    /// time runs out.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

    [Fact]
    public async Task Sign_in_opens_the_wall_and_the_cached_enterprise_logo_shows_after_sign_out()
    {
        using var app = fixture.NewApp();
        using var ctx = AppFixture.Context(app);
        var nav = ctx.Services.GetRequiredService<NavigationManager>();
        nav.NavigateTo("/login");
        var cut = ctx.Render<Routes>();
        // No server logo is expected before sign-in, so the logo that appears after sign-out can
        // only have come from the sign-in.
        Assert.Empty(cut.FindAll("img.login-server-logo"));

        SignIn(cut, fixture.ServerUrl, AppFixture.Password);

        // Nine cards is the expected size of the wall for the server's sensors. They arrive
        // asynchronously, hence the wait.
        cut.WaitForAssertion(() => Assert.Equal(9, cut.FindAll(".elriria-card").Count), Wait);
        Assert.Equal("/", Path(nav));
        // The empty default makes the next StartsWith fail if sign-in stored no logo.
        var logo = Preferences.Get("CachedCustomLogo", "");
        Assert.StartsWith("data:image/png;base64,", logo);

        await cut.Find(".profile-avatar-btn").ClickAsync(new());
        // The danger item in the profile menu signs out and returns to the login page.
        await cut.Find(".profile-dropdown-item.item-danger").ClickAsync(new());
        // The login page must now show the cached data URI exactly, not a newly fetched image.
        cut.WaitForAssertion(() => Assert.Equal(logo, cut.Find("img.login-server-logo").GetAttribute("src")), Wait);
        Assert.Equal("/login", Path(nav));
    }

    [Fact]
    public void Wrong_password_shows_the_servers_refusal()
    {
        using var app = fixture.NewApp();
        using var ctx = AppFixture.Context(app);
        var cut = ctx.Render<Login>();

        SignIn(cut, fixture.ServerUrl, "not-the-password");

        cut.WaitForAssertion(() => Assert.Contains("Invalid username or password.", cut.Find(".login-alert-banner").TextContent), Wait);
        // The banner alone is not enough; the auth service must also report that no one is signed
        // in.
        Assert.False(app.Services.GetRequiredService<Services.AuthService>().IsLoggedIn);
    }

    [Fact]
    public async Task Wall_shows_each_sensor_with_status_badge_card_colour_sparkline_and_last_seen()
    {
        using var app = await fixture.SignedInAppAsync();
        using var ctx = AppFixture.Context(app);
        var cut = ctx.Render<Home>();

        var cards = WaitForCards(cut);

        Assert.Contains("badge-alert", Badge(cards["Kitchen Hot Zone"]));
        Assert.Contains("status-hightemp", cards["Kitchen Hot Zone"].ClassName);
        Assert.Contains("badge-offline", Badge(cards["Loading Dock"]));
        Assert.Contains("badge-normal", Badge(cards["Server Room Rack A"]));
        // A line drawn from the history starts "M 0.0,"; the decorative fallback starts "M0,".
        Assert.StartsWith("M 0.0,", cards["Server Room Rack A"].QuerySelector("svg.sparkline-svg path")!.GetAttribute("d"));
        // A recently seen sensor shows seconds, e.g. "12s". Loading Dock must show 30 to 39
        // minutes, e.g. "34m", to match its offline badge.
        Assert.Matches(@"^\d+s$", LastSeen(cards["Server Room Rack A"]));
        Assert.Matches(@"^3\dm$", LastSeen(cards["Loading Dock"]));
    }

    [Theory]
    [InlineData(false, "/login")]
    [InlineData(true, "/pending-approval")]
    public async Task Wall_sends_a_signed_out_or_blocked_terminal_away(bool blocked, string expected)
    {
        using var app = blocked ? await fixture.SignedInAppAsync() : fixture.NewApp();
        // Signs in first, then overwrites the stored terminal status, so the wall sees a signed-in
        // but blocked terminal.
        if (blocked) Preferences.Set("ETerminal_Status", "Blocked");
        using var ctx = AppFixture.Context(app);

        ctx.Render<Home>();

        // Read right after rendering with no wait, so the redirect must happen during the first
        // render.
        Assert.Equal(expected, Path(ctx.Services.GetRequiredService<NavigationManager>()));
    }

    [Fact]
    public async Task Search_status_and_my_filters_narrow_the_wall_and_reset_restores_it()
    {
        using var app = await fixture.SignedInAppAsync();
        using var ctx = AppFixture.Context(app);
        var cut = ctx.Render<Home>();
        WaitForCards(cut);

        // The lower-case query must match "Cold Room" titles, so the search has to ignore case.
        await cut.Find(".wall-search-input").InputAsync(new() { Value = "cold room" });
        Assert.Equal(["Cold Room 1 (Vaccines)", "Cold Room 2 (Produce)"], Names(cut));
        // Cleared so that the following counts depend only on the popover filters.
        await cut.Find(".wall-search-input").InputAsync(new() { Value = "" });

        await cut.Find(".more-filter-btn").ClickAsync(new());
        await PickAsync(cut, select: 2, option: 2); // status: alert
        Assert.Equal(["Cold Room 2 (Produce)", "Kitchen Hot Zone"], Names(cut));
        await PickAsync(cut, select: 0, option: 1); // assignment: my
        // The filters combine, so only a sensor that is both in alert and assigned to this user
        // remains.
        Assert.Equal(["Kitchen Hot Zone"], Names(cut));

        await cut.Find(".popover-reset-btn").ClickAsync(new());
        // Reset must clear both popover filters and bring back all nine cards.
        Assert.Equal(9, Names(cut).Count);
    }

    [Fact]
    public async Task A_reading_above_the_limit_raises_a_notification_that_is_read_cleared_and_opens_the_sensor()
    {
        var lobby = AppFixture.NoMapSensor; // Lobby Display, max 30 °C
        using var app = await fixture.SignedInAppAsync();
        using var ctx = AppFixture.Context(app);
        var nav = ctx.Services.GetRequiredService<NavigationManager>();
        var cut = ctx.Render<Home>();
        WaitForCards(cut);
        // The badge may already count alerts from the seed data, so later checks are relative to
        // this number.
        int before = int.Parse(cut.Find(".notification-badge").TextContent); // first-seen alerts

        await PostTemperatureAsync(lobby, 45);
        try
        {
            // Sync now in the settings dialog, opened from the profile menu.
            await cut.Find(".profile-avatar-btn").ClickAsync(new());
            await cut.FindAll(".profile-dropdown-item")[1].ClickAsync(new());
            // The sync action makes the wall fetch the new reading now.
            await cut.Find(".settings-group-row .settings-pill-action").ClickAsync(new());

            cut.WaitForAssertion(() => Assert.Contains("badge-alert", Badge(Cards(cut)["Lobby Display"])), Wait);
            Assert.Equal($"{before + 1}", cut.Find(".notification-badge").TextContent);

            await cut.Find(".notification-bell").ClickAsync(new());
            // Find returns the first item, which must be the newest notification.
            var newest = cut.Find(".noti-item");
            Assert.Equal("Lobby Display", newest.QuerySelector(".noti-item-title")!.TextContent);
            await newest.ClickAsync(new());
            Assert.Equal($"/sensor/{lobby}", Path(nav));
            // Opening the notification marks it read, so the badge drops back to its earlier
            // count.
            Assert.Equal($"{before}", cut.Find(".notification-badge").TextContent);

            await cut.Find(".notification-bell").ClickAsync(new());
            await cut.FindAll(".noti-action-btn")[0].ClickAsync(new()); // mark all read
            // When nothing is unread, the badge element is removed rather than showing zero.
            Assert.Empty(cut.FindAll(".notification-badge, .noti-item.unread"));
            await cut.FindAll(".noti-action-btn")[1].ClickAsync(new()); // clear
            Assert.Empty(cut.FindAll(".noti-item"));
            Assert.NotNull(cut.Find(".noti-empty"));
            // The server records the notification with the sensor id and its type. That happens
            // asynchronously, so the test waits for it.
            cut.WaitForAssertion(() => Assert.Contains(fixture.Store.Notifications,
                n => n.Contains(lobby.ToString()) && n.Contains("HighTempWarning")), Wait);
        }
        finally
        {
            // A later second, so the normal reading is the newest again for the next tests.
            await Task.Delay(1100);
            // Runs in finally so a failed assertion does not leave 45 °C as the newest reading for
            // other tests.
            await PostTemperatureAsync(lobby, 25.5);
        }
    }

    private async Task PostTemperatureAsync(Guid sensor, double value)
    {
        using var http = new HttpClient();
        // The anonymous object is serialized to JSON with the properties metricKey and value.
        using var response = await http.PostAsJsonAsync($"{fixture.ServerUrl}/API/Telemetry/Sensors/{sensor}/Readings",
            new { metricKey = "Temperature", value });
        // Throws on a non-success status, so a rejected post fails the test instead of passing
        // silently.
        response.EnsureSuccessStatusCode();
    }

    private static void SignIn<T>(IRenderedComponent<T> cut, string server, string password) where T : IComponent
    {
        string[] values = [server, AppFixture.User, password];
        // Relies on the three login inputs appearing in the order server URL, username, password.
        for (int i = 0; i < values.Length; i++) cut.FindAll("input.login-input")[i].Change(values[i]);
        cut.Find("form").Submit();
    }

    private static async Task PickAsync(IRenderedComponent<Home> cut, int select, int option)
    {
        await cut.FindAll(".filter-popover-menu .searchable-select-input")[select].ClickAsync(new());
        // The option index runs over every item in the popover. It counts within the opened list
        // only if the closed lists render no items.
        await cut.FindAll(".filter-popover-menu .searchable-select-item")[option].ClickAsync(new());
    }

    private static Dictionary<string, IElement> WaitForCards(IRenderedComponent<Home> cut)
    {
        cut.WaitForAssertion(() => Assert.Equal(9, cut.FindAll(".elriria-card").Count), Wait);
        return Cards(cut);
    }

    private static Dictionary<string, IElement> Cards(IRenderedComponent<Home> cut) =>
        cut.FindAll(".elriria-card").ToDictionary(c => c.QuerySelector(".sensor-name-title")!.TextContent);

    private static List<string> Names(IRenderedComponent<Home> cut) => Cards(cut).Keys.ToList();

    private static string Badge(IElement card) => card.QuerySelector(".capsule-badge")!.ClassName!;

    private static string LastSeen(IElement card) => card.QuerySelector(".footer-val-right span")!.TextContent;

    /// <summary>
    /// Strips the base URI and adds a leading slash, e.g. ".../login" becomes "/login" and the root
    /// becomes "/".
    /// </summary>
    private static string Path(NavigationManager nav) => "/" + nav.ToBaseRelativePath(nav.Uri);
}
