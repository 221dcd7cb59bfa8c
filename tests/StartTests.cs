/*
 * Checks the login page before any sign-in: rendered through the app's own services and router, it
 * shows its three inputs, a trial label and the bundled logo. Submitting with empty fields shows
 * the messages for each missing field in turn.
 */
using ElriRia.SensorTerminal.Components;
using ElriRia.SensorTerminal.Components.Pages.Auth;

namespace ElriRia.SensorTerminal.Tests;

[Collection("app")]
public class StartTests(AppFixture fixture)
{
    [Fact]
    public void Sign_in_page_renders_through_the_apps_own_services()
    {
        using var app = fixture.NewApp();
        using var ctx = AppFixture.Context(app);
        ctx.Services.GetRequiredService<NavigationManager>().NavigateTo("/login");

        var cut = ctx.Render<Routes>();

        Assert.Equal(3, cut.FindAll("input.login-input").Count);
        Assert.Contains("Unactivated (Trial)", cut.Markup);
        // With no cached enterprise logo, the page falls back to the logo bundled with the app.
        Assert.NotNull(cut.Find("img[src='images/logo.png']"));
    }

    [Fact]
    public void Empty_fields_are_refused_with_their_messages()
    {
        using var app = fixture.NewApp();
        using var ctx = AppFixture.Context(app);
        var cut = ctx.Render<Login>();

        cut.Find("form").Submit();
        Assert.Contains("Enterprise Server URL is required.", cut.Find(".login-alert-banner").TextContent);

        // With the URL filled in, validation moves on and reports the missing credentials.
        cut.FindAll("input")[0].Change("http://127.0.0.1:1");
        cut.Find("form").Submit();
        Assert.Contains("Username and password are required.", cut.Find(".login-alert-banner").TextContent);
    }
}
