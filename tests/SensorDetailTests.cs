/*
 * Renders SensorDetail for fixed sensor ids served by the fixture and drives its tabs. It covers
 * the metric sidebar and chart presets, a route metric key in another case, CSV export, the floor
 * map over JS interop, the caretakers list, and notes with ownership rules. Open waits until the
 * loading text is gone, so each test starts after the first fetch. Script calls are checked
 * through the arguments bUnit's JSInterop records. Notes are checked both in the markup and in
 * fixture.Store, which is read under a lock on the store.
 */
using System.Text.RegularExpressions;
using ElriRia.SensorTerminal.Components.Pages.SensorDetail;
using ElriRia.SensorTerminal.Models;
using ElriRia.SensorTerminal.Services;
using ElriRia.SensorTerminal.StandIns;

namespace ElriRia.SensorTerminal.Tests;

/// <summary>
/// The sensor detail page and its tabs, against the telemetry stand-in.
/// </summary>
[Collection("app")]
public class SensorDetailTests(AppFixture fixture)
{
    private static readonly Guid ColdRoom = Guid.Parse("5e000000-0000-4000-8000-000000000002");   // 30 days of history
    private static readonly Guid LoadingDock = Guid.Parse("5e000000-0000-4000-8000-000000000007"); // silent: fixed history
    private static readonly Guid MeetingRoom = Guid.Parse("5e000000-0000-4000-8000-000000000005"); // air quality: CO₂ among others
    private static readonly Guid Storeroom = Guid.Parse("5e000000-0000-4000-8000-000000000009");   // no reading yet

    /// <summary>
    /// Waits until "Fetching" leaves the markup, failing after Wall.Timeout.
    /// </summary>
    private static IRenderedComponent<SensorDetail> Open(BunitContext ctx, Guid id)
    {
        var cut = ctx.Render<SensorDetail>(p => p.Add(x => x.SensorId, id));
        cut.WaitForAssertion(() => Assert.DoesNotContain("Fetching", cut.Markup), Wall.Timeout);
        return cut;
    }

    /// <summary>
    /// Retries up to 201 times with 50 ms pauses, about 10 s. Once tries reaches 200 the filter no
    /// longer catches, so the last failure propagates. It serves checks on script calls made after
    /// a render, which WaitForAssertion, retrying on renders, may not see.
    /// </summary>
    private static async Task Eventually(Action assertion)
    {
        for (var tries = 0; ; tries++)
        {
            try { assertion(); return; }
            catch (Exception) when (tries < 200) { await Task.Delay(50); }
        }
    }

    /// <summary>
    /// Takes the first number in the text: "5.3 °C" gives 5.3 and "-1.2" gives -1.2. Text with no
    /// digits makes double.Parse throw.
    /// </summary>
    private static double Number(string text) => double.Parse(Regex.Match(text, @"-?\d+(\.\d+)?").Value);

    [Fact]
    public async Task Detail_lists_metrics_loads_presets_and_metrics_from_the_server_and_goes_back()
    {
        using var app = await fixture.SignedInAppAsync();
        using var ctx = AppFixture.Context(app);
        var nav = ctx.Services.GetRequiredService<NavigationManager>();
        var cut = Open(ctx, ColdRoom);

        Assert.Equal(["Temperature", "Humidity", "Battery"], cut.FindAll(".sidebar-metric-card .metric-name").Select(e => e.TextContent));
        Assert.Contains("Lowest (24 Hours)", cut.Find(".detail-summary-grid").TextContent);

        await cut.FindAll(".preset-pill-btn").Single(b => b.TextContent == "7d").ClickAsync(new());
        cut.WaitForAssertion(() => Assert.Equal(7, cut.FindAll(".chart-hitbox").Count), Wall.Timeout);
        Assert.Contains("Lowest (7 Days)", cut.Find(".detail-summary-grid").TextContent);
        var cards = cut.FindAll(".summary-card-value").Select(e => Number(e.TextContent)).ToList();
        // The ranges treat cards 1 and 2 as lowest and highest, at least 0.5 apart, and card 3 as
        // lying between them.
        Assert.InRange(cards[1], 4, 6);                  // the series: 5 ± 1 °C
        Assert.InRange(cards[2], cards[1] + 0.5, 6);
        Assert.InRange(cards[3], cards[1], cards[2]);

        // The second sidebar card switches the chart to Humidity, rewrites the route and reloads
        // values into the 65–75 range.
        await cut.FindAll(".sidebar-metric-card")[1].ClickAsync(new());
        cut.WaitForAssertion(() => Assert.Equal("Humidity Telemetry Trend", cut.Find(".chart-box-title").TextContent), Wall.Timeout);
        Assert.EndsWith($"/sensor/{ColdRoom}/Humidity", nav.Uri);
        cut.WaitForAssertion(() => Assert.InRange(Number(cut.FindAll(".summary-card-value")[1].TextContent), 65, 75), Wall.Timeout);

        await cut.Find(".back-icon-btn").ClickAsync(new());
        Assert.Equal(nav.BaseUri, nav.Uri);
    }

    [Fact]
    public async Task Unknown_sensor_shows_not_found_with_a_way_back()
    {
        using var app = await fixture.SignedInAppAsync();
        using var ctx = AppFixture.Context(app);
        var nav = ctx.Services.GetRequiredService<NavigationManager>();
        // A fresh Guid matches no sensor, so the page shows its not-found state.
        var cut = Open(ctx, Guid.NewGuid());

        Assert.Contains("Sensor not found", cut.Markup);
        await cut.Find(".touch-btn.btn-primary").ClickAsync(new());
        Assert.Equal(nav.BaseUri, nav.Uri);
    }

    [Fact]
    public async Task A_sensor_without_readings_opens_its_page_with_the_empty_chart()
    {
        using var app = await fixture.SignedInAppAsync();
        using var ctx = AppFixture.Context(app);
        var cut = Open(ctx, Storeroom);

        // A sensor with no readings still renders its name, with no metric cards and the empty
        // chart message.
        Assert.Contains("Storeroom (new)", cut.Markup);
        Assert.Empty(cut.FindAll(".sidebar-metric-card"));
        Assert.Contains("records available for selected period", cut.Find(".chart-empty-state").TextContent);
    }

    [Fact]
    public async Task A_route_metric_key_in_other_case_opens_that_metric()
    {
        using var app = await fixture.SignedInAppAsync();
        using var ctx = AppFixture.Context(app);
        // The route key "co2" selects the metric regardless of case, shown as CO₂ in both the
        // title and the active card.
        var cut = ctx.Render<SensorDetail>(p => p.Add(x => x.SensorId, MeetingRoom).Add(x => x.MetricKey, "co2"));

        cut.WaitForAssertion(() => Assert.Equal("CO₂ Telemetry Trend", cut.Find(".chart-box-title").TextContent), Wall.Timeout);
        Assert.Equal("CO₂", cut.Find(".sidebar-metric-card.active .metric-name").TextContent);
        cut.WaitForAssertion(() => Assert.NotEmpty(cut.FindAll(".chart-hitbox")), Wall.Timeout);
    }

    [Fact]
    public async Task Csv_export_downloads_the_loaded_readings()
    {
        using var app = await fixture.SignedInAppAsync();
        using var ctx = AppFixture.Context(app);
        var cut = Open(ctx, LoadingDock);
        await cut.FindAll(".preset-pill-btn").Single(b => b.TextContent == "7d").ClickAsync(new());
        cut.WaitForAssertion(() => Assert.NotEmpty(cut.FindAll(".chart-hitbox")), Wall.Timeout);

        await cut.Find(".export-btn").ClickAsync(new());
        var call = ctx.JSInterop.VerifyInvoke("downloadCsvFile");

        // Fetches the range the 7d preset asks for, from midnight six days ago to 23:59:59 today,
        // which is seven calendar days. The row count and the first row are compared against this.
        var loaded = await app.Services.GetRequiredService<SensorService>().FetchSensorHistoryRangeAsync(
            LoadingDock, "Temperature", DateTime.Today.AddDays(-6), DateTime.Today.AddDays(1).AddSeconds(-1));
        // The file name follows "{name}_{metric}_{from}_to_{to}.csv" with yyyyMMdd dates.
        Assert.Equal($"Loading Dock_Temperature_{DateTime.Today.AddDays(-6):yyyyMMdd}_to_{DateTime.Today:yyyyMMdd}.csv", call.Arguments[0]);
        // TrimEnd drops the trailing line break, so every remaining line is the header or a
        // record.
        var lines = ((string)call.Arguments[1]!).TrimEnd().Split(Environment.NewLine);
        Assert.Equal("Timestamp,Sensor Name,Location,MAC Address,Metric,Value,Unit", lines[0]);
        Assert.Equal(loaded.Count, lines.Length - 1);
        var first = loaded[0];
        // Text fields are quoted with inner quotes doubled, as in "Warehouse ""Cold Chain""". The
        // value is unquoted with two decimals, so 5 becomes 5.00.
        Assert.Equal($"\"{first.FormattedTime:yyyy-MM-dd HH:mm:ss}\",\"Loading Dock\",\"Warehouse \"\"Cold Chain\"\"\",\"A4:C1:38:10:00:07\",\"Temperature\",{first.Value:F2},\"°C\"", lines[1]);
    }

    [Fact]
    public async Task Floor_map_tab_draws_the_servers_map_or_says_there_is_none()
    {
        using var app = await fixture.SignedInAppAsync();
        using var ctx = AppFixture.Context(app);

        var cut = Open(ctx, AppFixture.NormalSensor);
        // The second segment button opens the floor map.
        await cut.FindAll(".view-mode-seg-btn")[1].ClickAsync(new());
        await Eventually(() => ctx.JSInterop.VerifyInvoke("Sensor3DMap.init"));   // called after the map's render
        var init = ctx.JSInterop.VerifyInvoke("Sensor3DMap.init");
        // The init arguments are the container element id, the map model and the sensor, in that
        // order.
        var map = Assert.IsType<SensorLocationMapModel>(init.Arguments[1]);
        Assert.StartsWith("data:image/png;base64,", map.MapImageUrl);
        Assert.Equal(("HQ Floor 1", 27.5, 4.0), (map.LocationName, map.PositionX, map.PositionY));
        Assert.Contains("\"rooms\"", map.BuildingConfigJson);
        Assert.NotNull(cut.Find($"#{init.Arguments[0]}"));
        Assert.Equal(AppFixture.NormalSensor, Assert.IsType<SensorModel>(init.Arguments[2]).Id);

        // Turning the switch off sends toggle3D with false as its second argument.
        await cut.Find(".drawer-switch input").ChangeAsync(new() { Value = false });
        Assert.Equal(false, ctx.JSInterop.VerifyInvoke("Sensor3DMap.toggle3D").Arguments[1]);

        // Refresh inits the map once more, after the render that brings its container back.
        await cut.Find("[title='Refresh Map']").ClickAsync(new());
        await Eventually(() => Assert.Equal(2, ctx.JSInterop.Invocations["Sensor3DMap.init"].Count));
        // Waits past the 100 ms deferred init, so a stray third call would make the count check
        // below fail.
        await Task.Delay(300);   // an init after the render waits 100 ms
        ctx.JSInterop.VerifyInvoke("Sensor3DMap.init", 2);
        Assert.NotNull(cut.Find($"#{init.Arguments[0]}"));

        // Rendered in the same context, so the init count carries over and must stay at 2.
        var none = Open(ctx, AppFixture.NoMapSensor);
        await none.FindAll(".view-mode-seg-btn")[1].ClickAsync(new());
        none.WaitForAssertion(() => Assert.Contains("No 3D floor map assigned for this location.", none.Markup), Wall.Timeout);
        Assert.Contains("Location: HQ Lobby", none.Find(".sensor-mac-text").TextContent);
        await Task.Delay(300);
        ctx.JSInterop.VerifyInvoke("Sensor3DMap.init", 2);   // none for a location without a map
    }

    [Fact]
    public async Task Caretakers_tab_lists_the_responsible_users()
    {
        using var app = await fixture.SignedInAppAsync();
        using var ctx = AppFixture.Context(app);

        var cut = Open(ctx, AppFixture.NormalSensor);
        // The third segment lists caretakers; this sensor has two, matching the count badge.
        await cut.FindAll(".view-mode-seg-btn")[2].ClickAsync(new());
        cut.WaitForAssertion(() => Assert.Equal(2, cut.FindAll(".responsible-user-card").Count), Wall.Timeout);
        Assert.Equal(["Somchai Jaidee", "Kanya Srisuk"], cut.FindAll(".user-card-fullname").Select(e => e.TextContent));
        Assert.Contains("somchai.j@example.com", cut.Find(".responsible-user-card").TextContent);
        Assert.Equal("2 Persons", cut.Find(".responsible-count-badge").TextContent.Trim());

        // This sensor has no caretakers as well as no map.
        var none = Open(ctx, AppFixture.NoMapSensor);
        await none.FindAll(".view-mode-seg-btn")[2].ClickAsync(new());
        none.WaitForAssertion(() => Assert.Contains("No Caretakers Assigned", none.Markup), Wall.Timeout);
    }

    [Fact]
    public async Task Notes_tab_adds_edits_and_deletes_own_notes_only()
    {
        using var app = await fixture.SignedInAppAsync();
        using var ctx = AppFixture.Context(app);
        var cut = Open(ctx, AppFixture.HighSensor);
        // The last segment holds the notes.
        await cut.Find(".view-mode-seg-btn:last-child").ClickAsync(new());
        cut.WaitForAssertion(() => Assert.NotEmpty(cut.FindAll(".note-row")), Wall.Timeout);

        var others = cut.FindAll(".note-row-other");
        Assert.Contains(others, r => r.TextContent.Contains("Exhaust fan"));
        // Notes by other users show neither an edit nor a delete button.
        Assert.All(others, r => Assert.Empty(r.QuerySelectorAll(".note-edit-btn, .note-delete-btn")));

        // A unique title keeps runs apart in the shared store. StartsWith still finds the note
        // after " twice" is appended.
        var title = $"Probe cleaned {Guid.NewGuid():N}";
        var mine = () => cut.FindAll(".note-row-mine").Where(r => r.TextContent.Contains(title)).ToList();
        Note Stored() { lock (fixture.Store) return fixture.Store.Notes.Single(n => n.Title.StartsWith(title)); }

        await cut.Find(".add-note-trigger-btn").ClickAsync(new());
        // Saving with no title shows the validation alert instead of storing anything.
        await cut.Find(".note-modal-footer .btn-primary").ClickAsync(new());
        Assert.Contains("Please enter a note title.", cut.Find(".note-form-alert").TextContent);
        await cut.Find(".note-form-input").InputAsync(new() { Value = title });
        await cut.Find(".note-form-textarea").InputAsync(new() { Value = "Wiped the probe." });
        await cut.Find(".note-modal-footer .btn-primary").ClickAsync(new());
        cut.WaitForAssertion(() => Assert.Single(mine()), Wall.Timeout);
        // The stored note is attributed to the signed-in user and to this sensor, and keeps the
        // detail text.
        Assert.Equal((AppFixture.User, AppFixture.HighSensor, "Wiped the probe."), (Stored().CreatedBy, Stored().SensorId, Stored().Detail));

        await mine()[0].QuerySelector(".note-edit-btn")!.ClickAsync(new());
        await cut.Find(".note-form-input").InputAsync(new() { Value = title + " twice" });
        await cut.Find(".note-modal-footer .btn-primary").ClickAsync(new());
        cut.WaitForAssertion(() => Assert.Contains(title + " twice", Assert.Single(mine()).TextContent), Wall.Timeout);
        Assert.Equal(title + " twice", Stored().Title);

        await mine()[0].QuerySelector(".note-delete-btn")!.ClickAsync(new());
        cut.WaitForAssertion(() => Assert.Empty(mine()), Wall.Timeout);
        // Deleting removes the note from the store as well as from the list.
        lock (fixture.Store) Assert.DoesNotContain(fixture.Store.Notes, n => n.Title.StartsWith(title));
    }
}
