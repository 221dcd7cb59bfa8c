/*
 * Shows the activation screen a paired terminal waits on until it is approved. It displays the
 * enterprise name when known, the terminal UID with a copy button, a blocked or pending notice
 * read from TerminalService, and buttons to check now or go back. OnInitializedAsync runs one
 * heartbeat check at once, then starts a timer that sends a heartbeat every 5 seconds. When a
 * heartbeat response is approved and not blocked, the timer is disposed and the app navigates to
 * the root page. Going back unpairs the terminal and returns to login, and Dispose stops the timer
 * when the component is torn down.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using ElriRia.SensorTerminal.Services;
using ElriRia.SensorTerminal.Models;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;

namespace ElriRia.SensorTerminal.Components.Pages.Auth;

[Route("/pending-approval")]
public class PendingApproval : ComponentBase, IDisposable
{
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private AuthService AuthService { get; set; } = null!;
    [Inject] private TerminalDeviceService TerminalService { get; set; } = null!;

    /// <summary>
    /// Guards CheckStatusManually against overlapping runs and drives the check button's disabled
    /// state and spinner.
    /// </summary>
    private bool isChecking;
    /// <summary>
    /// True for about two seconds after a successful copy, switching the button icon from
    /// content_copy to done.
    /// </summary>
    private bool isCopied;
    /// <summary>
    /// Background poll timer. The approval paths, GoBackToLogin and Dispose all dispose it, so
    /// heartbeats stop once the page is left.
    /// </summary>
    private System.Threading.Timer? _pollTimer;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "login-wrapper");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "login-card");
        builder.AddMarkupContent(4, "<div class=\"login-brand-header\"><img src=\"images/logo.png\" class=\"login-brand-logo\" alt=\"ETerminal Logo\">\n            <h1 class=\"login-brand-title\">DEVICE ACTIVATION</h1>\n            <p class=\"login-brand-subtitle\">Sensor Terminal Registration</p></div>");

        // Enterprise organization the terminal is paired with
        if (!string.IsNullOrWhiteSpace(TerminalService.EnterpriseName))
        {
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "mb-4 text-center");
            builder.AddMarkupContent(7, "<span class=\"text-[10px] uppercase font-bold text-slate-400 tracking-wider block\">Enterprise Organization</span>\n                ");
            builder.OpenElement(8, "span");
            builder.AddAttribute(9, "class", "text-sm font-bold text-white");
            builder.AddContent(10, TerminalService.EnterpriseName);
            builder.CloseElement();
            builder.CloseElement();
        }

        // Terminal ID with copy button
        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "terminal-id-banner");
        builder.AddMarkupContent(13, "<div class=\"terminal-id-label\">UNIQUE TERMINAL ID</div>\n            ");
        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "terminal-id-val-row");
        builder.OpenElement(16, "span");
        builder.AddAttribute(17, "class", "terminal-id-code");
        builder.AddContent(18, FormattedTerminalUid);
        builder.CloseElement();
        builder.AddMarkupContent(19, "\n                ");
        builder.OpenElement(20, "button");
        builder.AddAttribute(21, "type", "button");
        builder.AddAttribute(22, "class", "btn-copy-uid");
        builder.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CopyTerminalUid));
        builder.AddAttribute(24, "title", "Copy UID");
        builder.OpenElement(25, "span");
        builder.AddAttribute(26, "class", "material-symbols-outlined text-[16px]");
        builder.AddContent(27, isCopied ? "done" : "content_copy");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Activation status
        if (TerminalService.IsBlocked)
        {
            builder.AddMarkupContent(28, "<div class=\"auth-status-alert status-blocked\"><span class=\"material-symbols-outlined text-[20px]\">block</span>\n                <div class=\"auth-status-text\"><div class=\"font-bold\">Device Blocked</div>\n                    <div class=\"text-xs opacity-90\">This terminal has been disabled by an administrator.</div></div></div>");
        }
        else
        {
            builder.AddMarkupContent(29, "<div class=\"auth-status-alert status-pending\"><span class=\"material-symbols-outlined text-[20px] animate-spin\">hourglass_top</span>\n                <div class=\"auth-status-text\"><div class=\"font-bold\">Pending Administrator Approval</div>\n                    <div class=\"text-xs opacity-90\">Authorize this screen in <strong>ETerminal Portal &gt; Terminal Devices</strong> to start live streaming.</div></div></div>");
        }

        // Actions
        builder.OpenElement(30, "div");
        builder.AddAttribute(31, "class", "login-form-actions mt-4");
        builder.OpenElement(32, "button");
        builder.AddAttribute(33, "type", "button");
        builder.AddAttribute(34, "class", "login-submit-button");
        builder.AddAttribute(35, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CheckStatusManually));
        builder.AddAttribute(36, "disabled", isChecking);
        if (isChecking)
        {
            builder.AddMarkupContent(37, "<span class=\"login-spinner\"></span>\n                    ");
            builder.AddMarkupContent(38, "<span>CHECKING ACTIVATION STATUS...</span>");
        }
        else
        {
            builder.AddMarkupContent(39, "<span class=\"material-symbols-outlined\">sync</span>\n                    ");
            builder.AddMarkupContent(40, "<span>CHECK STATUS NOW</span>");
        }
        builder.CloseElement();
        builder.AddMarkupContent(41, "\n\n            ");
        builder.OpenElement(42, "button");
        builder.AddAttribute(43, "type", "button");
        builder.AddAttribute(44, "class", "btn-change-server mt-2");
        builder.AddAttribute(45, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoBackToLogin));
        builder.AddMarkupContent(46, "<span class=\"material-symbols-outlined\">arrow_back</span>\n                ");
        builder.AddMarkupContent(47, "<span>Back to Pairing</span>");
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(48, "\n\n        ");
        builder.AddMarkupContent(49, "<div class=\"text-center text-[11px] text-slate-400 mt-4\">\n            Auto-checking activation status every 5 seconds...\n        </div>\n\n        \n        ");
        builder.AddMarkupContent(50, "<div class=\"login-trust-footer\"><span class=\"material-symbols-outlined\">verified_user</span>\n            <span>Secure Enterprise Telemetry Node</span></div>");
        builder.CloseElement();
        builder.CloseElement();
    }

    // Format UID as 8-8-remaining characters pattern for reader convenience
    private string FormattedTerminalUid
    {
        get
        {
            var uid = TerminalService.TerminalUid;
            if (string.IsNullOrEmpty(uid)) return "UNKNOWN";
            // A UID of 16 characters or fewer is returned unchanged. A 20-character UID
            // ABCDEFGHIJKLMNOPQRST becomes ABCDEFGH-IJKLMNOP-QRST, with the last group holding
            // whatever remains.
            if (uid.Length > 16)
            {
                return $"{uid[0..8]}-{uid[8..16]}-{uid[16..]}";
            }
            return uid;
        }
    }

    protected override async Task OnInitializedAsync()
    {
        // Perform immediate verification first, then start polling every 5 seconds
        await CheckStatusManually();

        // System.Threading.Timer runs its callback on a thread-pool thread, so the work goes
        // through InvokeAsync onto the component's dispatcher, where StateHasChanged and
        // navigation are allowed. Due time and period are both 5000 ms, so the first poll comes 5
        // seconds after the initial check finishes.
        _pollTimer = new System.Threading.Timer(async _ =>
        {
            await InvokeAsync(async () =>
            {
                var response = await TerminalService.SendHeartbeatAsync();
                // Only a non-null response that is approved and not blocked ends the wait. A null
                // response, an unapproved one or a blocked device leaves polling running and just
                // re-renders the page.
                if (response != null && response.IsApproved && !response.IsBlocked)
                {
                    _pollTimer?.Dispose();
                    Nav.NavigateTo("/", forceLoad: false, replace: true);
                }
                StateHasChanged();
            });
        }, null, 5000, 5000);
    }

    private async Task CheckStatusManually()
    {
        // A click while a check is already running returns at once instead of sending a second
        // heartbeat.
        if (isChecking) return;
        isChecking = true;
        // Renders now so the spinner and disabled button appear before the heartbeat is awaited.
        StateHasChanged();

        try
        {
            var response = await TerminalService.SendHeartbeatAsync();
            if (response != null && response.IsApproved && !response.IsBlocked)
            {
                _pollTimer?.Dispose();
                Nav.NavigateTo("/", forceLoad: false, replace: true);
            }
        }
        finally
        {
            // The finally block clears the flag even when SendHeartbeatAsync throws, so the button
            // does not stay disabled.
            isChecking = false;
            StateHasChanged();
        }
    }

    private async Task CopyTerminalUid()
    {
        try
        {
            // Copies the full UID, not the dashed display form.
            await Clipboard.Default.SetTextAsync(TerminalService.TerminalUid);
            isCopied = true;
            StateHasChanged();
            // After 2000 ms the icon reverts. Any exception, such as a clipboard failure, is
            // swallowed, leaving the icon as it was.
            await Task.Delay(2000);
            isCopied = false;
            StateHasChanged();
        }
        catch { }
    }

    private void GoBackToLogin()
    {
        // The timer is disposed first, so no further poll starts and navigates to the root after
        // the terminal is unpaired.
        _pollTimer?.Dispose();
        TerminalService.Unpair();
        Nav.NavigateTo("/login", forceLoad: false, replace: true);
    }

    public void Dispose()
    {
        // Runs when the component is removed, stopping the poll timer when the page is left by a
        // route that did not dispose it already.
        _pollTimer?.Dispose();
    }
}
