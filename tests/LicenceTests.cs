/*
 * Drives the licensing flow through services and rendered pages. It covers the trial badge and the
 * licence box on a signed-in wall, the lockout form once the trial start is backdated, the
 * pending-approval page for a terminal with a stored pairing code, the heartbeat request seen
 * through console output, and the fullscreen toggle called as a JS-invokable .NET method.
 * Preferences are written before TerminalDeviceService is first resolved, so the service starts
 * from them. Since no code is accepted, the tests check that refusals leave the stored state and
 * the pages unchanged.
 */
using ElriRia.SensorTerminal.Components.Pages.Auth;
using ElriRia.SensorTerminal.Models;
using ElriRia.SensorTerminal.Services;
using ElriRia.SensorTerminal.Host;
using Microsoft.JSInterop;
using Microsoft.JSInterop.Infrastructure;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using WinRT.Interop;

namespace ElriRia.SensorTerminal.Tests;

/// <summary>
/// The licence and trial, pending approval, the heartbeat and the F11 fullscreen key. The pairing stand-in
/// refuses every code, so no test here gets past the licence check.
/// </summary>
[Collection("app")]
public class LicenceTests(AppFixture fixture)
{
    /// <summary>
    /// Server refusal text, matched with Contains against the error box or the whole markup.
    /// </summary>
    private const string Refusal = "Pairing code not recognised by this licence server.";

    [Fact]
    public async Task Trial_badge_shows_time_left_and_activation_refuses_blank_and_unknown_codes()
    {
        using var app = await fixture.SignedInAppAsync();
        var terminal = app.Services.GetRequiredService<TerminalDeviceService>();
        using var ctx = AppFixture.Context(app);
        var cut = Wall.Render(ctx);

        var badge = cut.Find("button[title^='Trial evaluation']");
        // Seen moments after a three-day trial begins, the remaining time is just under three full
        // days, so it shows as 2d 23h.
        Assert.Contains("2d 23h left", badge.TextContent);
        await badge.ClickAsync(new());
        Assert.Contains("Trial (2d 23h left)", cut.Find(".settings-status-badge").TextContent);

        // An empty box fails in the form with the 7-character message. The service itself rejects
        // whitespace with its own text, checked on the next line.
        await cut.Find(".settings-license-box form").SubmitAsync(new());
        Assert.Equal("Please enter 7-character Pairing Code.", cut.Find(".settings-msg-error").TextContent);
        Assert.Equal((false, "Pairing Code is required."), await terminal.EnrollWithPairingCodeAsync(" "));

        // A well-formed seven-character code does reach the server. After the refusal, the
        // terminal is neither enrolled nor approved and the trial badge is still there.
        await cut.Find(".settings-activation-input").ChangeAsync(new() { Value = "ab12cd3" });
        await cut.Find(".settings-license-box form").SubmitAsync(new());
        cut.WaitForAssertion(() => Assert.Contains(Refusal, cut.Find(".settings-msg-error").TextContent), Wall.Timeout);
        Assert.False(terminal.IsEnrolled);
        Assert.False(terminal.IsApproved);
        Assert.NotNull(cut.Find("button[title^='Trial evaluation']"));
    }

    [Fact]
    public async Task After_three_days_the_wall_is_locked_and_codes_are_refused()
    {
        using var app = await fixture.SignedInAppAsync();
        // TerminalDeviceService reads the trial start when first resolved, which is after this.
        Preferences.Set("ElriRia_TrialStartDate", DateTime.UtcNow.AddDays(-4).ToString("O"));
        using var ctx = AppFixture.Context(app);
        var cut = Wall.Render(ctx);

        Assert.Contains("Trial Period Expired", cut.Markup);
        Assert.Empty(cut.FindAll("button[title^='Trial evaluation']"));

        var lockout = cut.Find("form[style^='margin-bottom: 16px']");
        // An empty lockout submit shows the Enterprise Pairing Code prompt; a filled one is
        // refused and the lock remains.
        await lockout.SubmitAsync(new());
        Assert.Contains("Please enter your 7-character Enterprise Pairing Code.", cut.Markup);

        await cut.Find("input[placeholder='e.g. 7K9P2XY']").ChangeAsync(new() { Value = "ZZ99ZZ9" });
        await cut.Find("form[style^='margin-bottom: 16px']").SubmitAsync(new());
        cut.WaitForAssertion(() => Assert.Contains(Refusal, cut.Markup), Wall.Timeout);
        Assert.Contains("Trial Period Expired", cut.Markup);
    }

    [Fact]
    public async Task Pending_approval_copies_the_uid_stays_when_refused_and_back_unpairs()
    {
        // Not signed in: only the stored pairing code below decides what the pending page shows.
        using var app = fixture.NewApp();
        // A terminal that enrolled earlier and still waits for approval.
        Preferences.Set("ETerminal_PairingCode", "AB12CD3");
        var terminal = app.Services.GetRequiredService<TerminalDeviceService>();
        using var ctx = AppFixture.Context(app);
        var nav = ctx.Services.GetRequiredService<NavigationManager>();
        nav.NavigateTo("/pending-approval");
        var cut = ctx.Render<PendingApproval>();

        var uid = terminal.TerminalUid;
        // The uid is shown in three hyphen-joined groups: characters 0–7, 8–15 and the rest.
        Assert.Equal($"{uid[..8]}-{uid[8..16]}-{uid[16..]}", cut.Find(".terminal-id-code").TextContent);
        // The click task is kept rather than awaited because its handler holds the "done" state;
        // awaiting it at the end lets it finish before the app is disposed.
        var copy = cut.Find(".btn-copy-uid").ClickAsync(new());   // shows "done" for 2 s
        cut.WaitForAssertion(() => Assert.Equal("done", cut.Find(".btn-copy-uid span").TextContent));
        Assert.Equal(uid, await Clipboard.Default.GetTextAsync());

        // After a refused status check, the button returns to its idle label, the page stays put
        // and the status stays Pending.
        await cut.Find(".login-submit-button").ClickAsync(new());
        cut.WaitForAssertion(() => Assert.Contains("CHECK STATUS NOW", cut.Find(".login-submit-button").TextContent), Wall.Timeout);
        Assert.EndsWith("/pending-approval", nav.Uri);
        Assert.Equal("Pending", terminal.Status);

        // Changing server unpairs the terminal and sends it to /login.
        await cut.Find(".btn-change-server").ClickAsync(new());
        Assert.False(terminal.IsEnrolled);
        Assert.EndsWith("/login", nav.Uri);
        await copy;
    }

    [Fact]
    public async Task Heartbeat_reaches_the_pairing_server_and_keeps_the_stored_state_when_refused()
    {
        using var app = fixture.NewApp();
        Preferences.Set("ETerminal_PairingCode", "AB12CD3");
        Preferences.Set("ETerminal_EnterpriseName", "Acme Cold Chain");
        var terminal = app.Services.GetRequiredService<TerminalDeviceService>();

        var log = new StringWriter();
        var console = Console.Out;
        // The request is logged to the console, so output is captured through a synchronized
        // writer. The original writer is restored in finally so other tests keep their console.
        Console.SetOut(TextWriter.Synchronized(log));
        TerminalDeviceHeartbeatResponse answer;
        try { answer = await terminal.SendHeartbeatAsync(); }
        finally { Console.SetOut(console); }

        // Only a line holding both the heartbeat path and this terminal's uid counts.
        Assert.Contains(log.ToString().Split('\n'), line => line.Contains("/api/v1/terminals/heartbeat") && line.Contains(terminal.TerminalUid));
        // A refused heartbeat still reports Pending along with the stored enterprise name, and the
        // stored pairing code and status stay as they were.
        Assert.Equal(("Pending", "Acme Cold Chain"), (answer.Status, answer.TerminalName));
        Assert.Equal(("AB12CD3", "Pending"), (terminal.PairingCode, terminal.Status));
    }

    [Fact]
    public void F11_flips_the_app_window_to_the_fullscreen_presenter_and_back()
    {
        using var app = fixture.NewApp();
        // The JS-invoked static method reaches the window through WindowService.Instance, so it
        // must be the same object as the registered service.
        Assert.Same(app.Services.GetRequiredService<WindowService>(), WindowService.Instance);
        var context = new MauiContext(app.Services);
        // Creates the app window and gives it a handler so there is a native window whose
        // AppWindow presenter can be read.
        var window = (Window)app.Services.GetRequiredService<IApplication>().CreateWindow(new ActivationState(context));
        window.Handler = new HeadWindowHandler(context);
        var appWindow = AppWindow.GetFromWindowId(Win32Interop.GetWindowIdFromWindow(
            WindowNative.GetWindowHandle(window.Handler.PlatformView!)));
        // Names the static method by assembly and identifier; call id 0 with a null object
        // reference makes it a synchronous static call.
        var call = new DotNetInvocationInfo("ElriRia.SensorTerminal", "ToggleFullscreenFromJS", 0, null);

        // Each invoke toggles the presenter: the first switches to FullScreen, the second back to
        // Default.
        DotNetDispatcher.Invoke(new NoPage(), call, "[]");
        Assert.Equal(AppWindowPresenterKind.FullScreen, appWindow.Presenter.Kind);
        DotNetDispatcher.Invoke(new NoPage(), call, "[]");
        Assert.Equal(AppWindowPresenterKind.Default, appWindow.Presenter.Kind);
    }

    /// <summary>A JS runtime with no page behind it: DotNetDispatcher needs one to dispatch a call.</summary>
    private sealed class NoPage : JSRuntime
    {
        /// <summary>
        /// Left empty because a synchronous static invoke sends nothing back to script.
        /// </summary>
        protected override void BeginInvokeJS(long taskId, string identifier, string? argsJson, JSCallResultType resultType, long targetInstanceId) { }
        protected override void EndInvokeDotNet(DotNetInvocationInfo invocationInfo, in DotNetInvocationResult invocationResult) { }
    }
}
