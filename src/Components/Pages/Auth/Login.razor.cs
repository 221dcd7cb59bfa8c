/*
 * Renders the sign-in page by building the render tree by hand: a brand header, an optional error
 * banner, a form for server address, user name and password, a device card with the terminal UID
 * and licence state, and a submit button. OnInitialized fills the server and user fields from
 * AuthService and sends a user who is already logged in straight to the root page. Otherwise it
 * loads the cached enterprise logo. Submitting validates the fields, stores the trimmed server
 * address on AuthService, then awaits LoginAsync. On success it navigates to the root, and on
 * failure it shows the returned message.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Storage;
using ElriRia.SensorTerminal.Services;
using System;
using System.Threading.Tasks;

namespace ElriRia.SensorTerminal.Components.Pages.Auth;

[Route("/login")]
public class Login : ComponentBase
{
    [Inject] private NavigationManager NavManager { get; set; } = null!;
    [Inject] private TerminalDeviceService TerminalService { get; set; } = null!;
    [Inject] private AuthService AuthService { get; set; } = null!;

    /// <summary>
    /// These fields are bound two-way to the inputs through onchange binders, so they update when
    /// an input commits its value (on blur or submit), not on each keystroke.
    /// </summary>
    private string serverUrl = "";
    private string username = "";
    private string password = "";
    /// <summary>
    /// An empty value means no banner is rendered; any other text appears in the alert banner above
    /// the form.
    /// </summary>
    private string errorMessage = "";
    /// <summary>
    /// Image source for the enterprise logo. When null or empty, the header renders only the app
    /// logo. HandleServerLogoError clears it if the image fails to load.
    /// </summary>
    private string? serverLogoData;

    /// <summary>
    /// True while LoginAsync is pending; it disables the submit button and swaps the button's
    /// content for the progress spinner.
    /// </summary>
    private bool isLoading;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Each sequence number is a fixed literal tied to its place in this method. Blazor's
        // diffing matches frames by these numbers, so they must stay constant and unique per
        // position. The two logo layouts therefore use different numbers.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "login-wrapper");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "login-card");

        // Brand header: app logo, plus the enterprise logo when one is cached
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "login-brand-header");
        if (!string.IsNullOrEmpty(serverLogoData))
        {
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "login-logos-wrapper");
            builder.AddMarkupContent(8, "<img src=\"images/logo.png\" class=\"login-brand-logo\" alt=\"ETerminal Logo\">\r\n                    <div class=\"login-logos-divider\"></div>\r\n                    ");
            builder.OpenElement(9, "img");
            builder.AddAttribute(10, "src", serverLogoData);
            builder.AddAttribute(11, "class", "login-brand-logo login-server-logo");
            builder.AddAttribute(12, "alt", "Enterprise Logo");
            // If the browser cannot load the enterprise image, this callback drops it, and the
            // next render falls back to the single-logo layout.
            builder.AddAttribute(13, "onerror", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.ErrorEventArgs>(this, HandleServerLogoError));
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            builder.AddMarkupContent(14, "<img src=\"images/logo.png\" class=\"login-brand-logo\" alt=\"ETerminal Logo\">");
        }
        builder.AddMarkupContent(15, "<h1 class=\"login-brand-title\">ESENSORS TERMINAL</h1>");
        builder.CloseElement();

        if (!string.IsNullOrEmpty(errorMessage))
        {
            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", "login-alert-banner");
            builder.AddMarkupContent(18, "<span class=\"material-symbols-outlined\">error</span>\r\n                ");
            builder.OpenElement(19, "span");
            builder.AddContent(20, errorMessage);
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(21, "form");
        // Submitting the form, by the button or by Enter in a field, runs HandleLoginSubmit.
        // Because the callback targets this component, it re-renders when the handler first yields
        // and again when it completes.
        builder.AddAttribute(22, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, HandleLoginSubmit));

        // Server endpoint
        builder.OpenElement(23, "div");
        builder.AddAttribute(24, "class", "login-field-item");
        builder.AddMarkupContent(25, "<label class=\"login-field-label\"><span class=\"material-symbols-outlined\">dns</span>\r\n                    <span>ENTERPRISE SERVER ENDPOINT</span></label>\r\n                ");
        builder.OpenElement(26, "input");
        builder.AddAttribute(27, "type", "text");
        builder.AddAttribute(28, "class", "login-input");
        builder.AddAttribute(29, "placeholder", "http://127.0.0.1 or https://enterprise.com:7184");
        builder.AddAttribute(30, "autocomplete", "off");
        builder.AddAttribute(31, "spellcheck", "false");
        builder.AddAttribute(32, "value", BindConverter.FormatValue(serverUrl));
        builder.AddAttribute(33, "onchange", EventCallback.Factory.CreateBinder(this, value => serverUrl = value, serverUrl));
        // Marks the binder as the updater of the value attribute, so the renderer keeps the
        // input's current text and the bound field in step during diffing.
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(34, "\r\n\r\n            \r\n            ");

        // Username
        builder.OpenElement(35, "div");
        builder.AddAttribute(36, "class", "login-field-item");
        builder.AddMarkupContent(37, "<label class=\"login-field-label\"><span class=\"material-symbols-outlined\">person</span>\r\n                    <span>USERNAME / EMAIL</span></label>\r\n                ");
        builder.OpenElement(38, "input");
        builder.AddAttribute(39, "type", "text");
        builder.AddAttribute(40, "class", "login-input");
        builder.AddAttribute(41, "placeholder", "admin@enterprise.com");
        builder.AddAttribute(42, "autocomplete", "username");
        builder.AddAttribute(43, "spellcheck", "false");
        builder.AddAttribute(44, "autofocus");
        builder.AddAttribute(45, "value", BindConverter.FormatValue(username));
        builder.AddAttribute(46, "onchange", EventCallback.Factory.CreateBinder(this, value => username = value, username));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(47, "\r\n\r\n            \r\n            ");

        // Password
        builder.OpenElement(48, "div");
        builder.AddAttribute(49, "class", "login-field-item");
        builder.AddMarkupContent(50, "<label class=\"login-field-label\"><span class=\"material-symbols-outlined\">lock</span>\r\n                    <span>PASSWORD</span></label>\r\n                ");
        builder.OpenElement(51, "input");
        builder.AddAttribute(52, "type", "password");
        builder.AddAttribute(53, "class", "login-input");
        builder.AddAttribute(54, "placeholder", "••••••••••••");
        builder.AddAttribute(55, "autocomplete", "current-password");
        builder.AddAttribute(56, "value", BindConverter.FormatValue(password));
        builder.AddAttribute(57, "onchange", EventCallback.Factory.CreateBinder(this, value => password = value, password));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(58, "\r\n\r\n            \r\n            ");

        // Device info
        var uid = TerminalService.TerminalUid;
        builder.OpenElement(59, "div");
        builder.AddAttribute(60, "class", "device-info-card");
        builder.OpenElement(61, "div");
        builder.AddAttribute(62, "class", "device-info-row");
        builder.AddMarkupContent(63, "<span>Device UID:</span>\r\n                    ");
        builder.OpenElement(64, "span");
        builder.AddAttribute(65, "class", "device-info-val font-mono");
        builder.AddContent(66, uid.Length > 16 ? uid[..16] + "..." : uid);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(67, "\r\n                ");
        builder.OpenElement(68, "div");
        builder.AddAttribute(69, "class", "device-info-row");
        builder.AddMarkupContent(70, "<span>License:</span>\r\n                    ");
        builder.OpenElement(71, "span");
        builder.AddAttribute(72, "class", "device-info-val");
        builder.AddContent(73, TerminalService.IsApproved ? "Activated" : "Unactivated (Trial)");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(74, "\r\n\r\n            \r\n            ");

        // Submit
        builder.OpenElement(75, "button");
        builder.AddAttribute(76, "type", "submit");
        builder.AddAttribute(77, "class", "btn-terminal-primary");
        // While isLoading is true the button is disabled, so another submit cannot start a second
        // login during the pending request.
        builder.AddAttribute(78, "disabled", isLoading);
        if (isLoading)
        {
            builder.AddMarkupContent(79, "<span class=\"material-symbols-outlined animate-spin\">progress_activity</span>\r\n                    ");
            builder.AddMarkupContent(80, "<span>AUTHENTICATING...</span>");
        }
        else
        {
            builder.AddMarkupContent(81, "<span class=\"material-symbols-outlined\">login</span>\r\n                    ");
            builder.AddMarkupContent(82, "<span>SIGN IN TO ENTERPRISE</span>");
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(83, "\r\n\r\n        \r\n        ");
        builder.AddMarkupContent(84, "<div class=\"login-trust-footer\"><span class=\"material-symbols-outlined\">verified_user</span>\r\n            <span>Secure Enterprise Telemetry Node</span></div>");
        builder.CloseElement();
        builder.CloseElement();
    }

    protected override void OnInitialized()
    {
        // Prefilling from AuthService keeps the last server and user name when the page opens
        // again; the password is not prefilled.
        serverUrl = AuthService.ServerUrl;
        username = AuthService.Username;

        // User is already logged in, auto-skip the login screen
        if (AuthService.IsLoggedIn)
        {
            // replace: true swaps the current history entry, so going back does not return to the
            // login page. Returning early also skips loading the logo.
            NavManager.NavigateTo("/", forceLoad: false, replace: true);
            return;
        }

        // Load cached enterprise branding logo
        serverLogoData = AuthService.GetCachedCustomLogo();
    }

    private void HandleServerLogoError()
    {
        serverLogoData = null;
        // Also removes the preference entry named CachedCustomLogo from device storage, besides
        // clearing the field for the next render.
        Preferences.Remove("CachedCustomLogo");
        StateHasChanged();
    }

    private async Task HandleLoginSubmit()
    {
        // Checks run in order and stop at the first failure, so a blank server address is reported
        // before blank credentials. isLoading is never set on these paths, so the form stays
        // usable.
        if (string.IsNullOrWhiteSpace(serverUrl))
        {
            errorMessage = "Enterprise Server URL is required.";
            return;
        }
        if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password))
        {
            errorMessage = "Username and password are required.";
            return;
        }

        // Set before the await, so the render Blazor performs when the handler yields shows the
        // spinner and a disabled button. Clearing errorMessage hides any earlier banner meanwhile.
        isLoading = true;
        errorMessage = "";

        // Save server url to auth service
        AuthService.ServerUrl = serverUrl.Trim();

        // The trimmed server address was stored on AuthService just before this call, so the login
        // uses the address typed now. The user name is trimmed, but the password is passed as
        // typed, keeping any leading or trailing spaces.
        var (success, msg) = await AuthService.LoginAsync(username.Trim(), password);
        // Reset before branching so the button returns to normal after a failed attempt.
        isLoading = false;

        if (success)
        {
            NavManager.NavigateTo("/", forceLoad: false, replace: true);
        }
        else
        {
            // A blank message from LoginAsync falls back to generic text, so the banner is not
            // empty after a failure.
            errorMessage = string.IsNullOrWhiteSpace(msg) ? "Invalid credentials or server unreachable." : msg;
        }
    }
}
