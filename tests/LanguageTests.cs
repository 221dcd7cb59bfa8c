/*
 * Checks localisation in two ways. First, it renders the Home wall, clicks the first language
 * button in the wall header, and expects the search placeholder to turn Thai; a freshly built app
 * must show Thai too, even after the thread culture is forced back to en-US. Second, it scans the
 * component sources for every resource key they read, either literally through Loc[...] or as
 * string literals passed to Render helpers, and requires each key in both the English and Thai
 * resx files.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using ElriRia.SensorTerminal.Components.Pages.Home;
using ElriRia.SensorTerminal.Services;

namespace ElriRia.SensorTerminal.Tests;

/// <summary>
/// The language switch: TH / EN, kept across a restart, and every key the pages read present in
/// both resource files.
/// </summary>
[Collection("app")]
public class LanguageTests(AppFixture fixture)
{
    [Fact]
    public async Task Th_pill_switches_the_wall_to_thai_and_a_restarted_app_keeps_it()
    {
        using var app = await fixture.SignedInAppAsync();
        try
        {
            using (var ctx = AppFixture.Context(app))
            {
                var cut = ctx.Render<Home>();
                Assert.Equal("Search sensors...", SearchPlaceholder(cut));
                await cut.FindAll(".wall-header .lang-btn")[0].ClickAsync(new()); // TH
                cut.WaitForAssertion(() => Assert.Equal("ค้นหาเซนเซอร์...", SearchPlaceholder(cut)));
            }

            // Sets both the current and the default UI culture back to en-US, so the Thai
            // placeholder in the restarted app can only come from the stored language choice and
            // not from the culture the click left behind.
            CultureInfo.CurrentUICulture = CultureInfo.DefaultThreadCurrentUICulture = new CultureInfo("en-US");
            using var restarted = MauiProgram.CreateMauiApp();
            using var ctx2 = AppFixture.Context(restarted);
            Assert.Equal("ค้นหาเซนเซอร์...", SearchPlaceholder(ctx2.Render<Home>()));
        }
        finally
        {
            // Runs even when an assertion fails, so the next test in the shared "app" collection
            // starts in English.
            app.Services.GetRequiredService<LanguageService>().SetLanguage("en-US", true);
        }
    }

    [Fact]
    public void Every_key_the_pages_read_is_in_the_english_and_thai_resources()
    {
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(root!.FullName, "README.md"))) root = root.Parent;
        var keys = new SortedSet<string>();
        foreach (var file in Directory.GetFiles(Path.Combine(root.FullName, "src", "Components"), "*.cs", SearchOption.AllDirectories))
        {
            var source = File.ReadAllText(file);
            // Collects literal indexer keys only: Loc["Search"] adds Search, while keys built at
            // run time are never seen.
            keys.UnionWith(Regex.Matches(source, @"Loc\[""([^""]+)""\]").Select(m => m.Groups[1].Value));
            // Render helpers take keys in parameters named ...Key; their calls pass literals.
            foreach (Match helper in Regex.Matches(source, @"void (Render\w+)\(([^)]*)\)"))
            {
                // Keeps the last word of each parameter, which is its name: "string titleKey, int
                // n" gives [titleKey, n]. The list stops at the first ")", so a default value
                // containing one cuts it short.
                var parameters = helper.Groups[2].Value.Split(',').Select(p => p.Trim().Split(' ').Last()).ToList();
                // This also matches the helper's own definition, but there every argument starts
                // with a type name rather than a quote, so the check below skips it.
                foreach (Match call in Regex.Matches(source, $@"\b{helper.Groups[1].Value}\(([^)\n]*)"))
                {
                    var args = call.Groups[1].Value.Split(',').Select(a => a.Trim()).ToList();
                    // Pairs arguments with parameters by position and adds only string literals
                    // passed in a ...Key slot. For example, RenderRow("Humidity", x) with
                    // parameters (labelKey, value) adds Humidity once the quotes are trimmed.
                    for (int i = 0; i < Math.Min(args.Count, parameters.Count); i++)
                        if (parameters[i].EndsWith("Key") && args[i].StartsWith('"')) keys.Add(args[i].Trim('"'));
                }
            }
        }

        foreach (var resx in new[] { "AppResources.resx", "AppResources.th.resx" })
        {
            var names = XDocument.Load(Path.Combine(root.FullName, "src", "Resources", "Localization", resx))
                .Root!.Elements("data").Select(d => (string)d.Attribute("name")!).ToHashSet();
            // The failure lists "file: key" for every missing key, so one run shows all gaps in
            // both files.
            Assert.Empty(keys.Where(k => !names.Contains(k)).Select(k => $"{resx}: {k}"));
        }
    }

    /// <summary>
    /// Returns null when the search input has no placeholder attribute.
    /// </summary>
    private static string? SearchPlaceholder(IRenderedComponent<Home> cut) =>
        cut.Find(".wall-search-input").GetAttribute("placeholder");
}
