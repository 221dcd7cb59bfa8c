/*
 * Renders an avatar button that opens and closes a profile menu. The menu shows user details, a
 * language switch, terminal settings, a fullscreen toggle and logout. Whether the menu is open
 * lives only in the private isOpen flag. Settings and logout are passed to the parent through
 * callbacks. Language switching calls LanguageService directly, and the fullscreen toggle goes to
 * a WindowService fetched from the MAUI application's services. Handlers made with
 * EventCallback.Factory and this as receiver re-render the component after they run, so changes to
 * isOpen show up without an explicit StateHasChanged.
 */
using ElriRia.SensorTerminal.Resources.Localization;
using ElriRia.SensorTerminal.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;

namespace ElriRia.SensorTerminal.Components.Pages.Home;

public class _ProfileDropdown : ComponentBase
{
    [Parameter] public EventCallback OnOpenSettings { get; set; }
    [Parameter] public EventCallback OnLogout { get; set; }

    [Inject] private IStringLocalizer<AppResources> Loc { get; set; } = default!;
    [Inject] private LanguageService Lang { get; set; } = default!;
    [Inject] private TerminalDeviceService TerminalService { get; set; } = default!;
    [Inject] private AuthService AuthService { get; set; } = default!;

    /// <summary>
    /// Starts closed and is flipped only by the handlers below; nothing outside the component can
    /// open the menu.
    /// </summary>
    private bool isOpen = false;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "profile-menu-container");

        builder.OpenElement(2, "button");
        builder.AddAttribute(3, "class", "profile-avatar-btn");
        builder.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleDropdown));
        // Stops the avatar click from bubbling to onclick handlers on enclosing elements, so a
        // page-level click handler does not also react to opening the menu.
        builder.AddEventStopPropagationAttribute(5, "onclick", true);
        // The same Username is used as the tooltip here and as the name in the dropdown header.
        builder.AddAttribute(6, "title", AuthService.Username);
        builder.OpenElement(7, "span");
        builder.AddAttribute(8, "class", "profile-avatar-initials");
        builder.AddContent(9, AuthService.UserInitials);
        builder.CloseElement();
        builder.CloseElement();

        // When open, a backdrop is drawn before the dropdown, and clicking it closes the menu
        // without doing anything else.
        if (isOpen)
        {
            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "profile-backdrop");
            builder.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
            builder.CloseElement();

            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "profile-dropdown");
            // Clicks anywhere inside the dropdown stop here and do not bubble to the container's
            // ancestors.
            builder.AddEventStopPropagationAttribute(15, "onclick", true);

            // User header
            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", "profile-dropdown-header");
            builder.OpenElement(18, "div");
            builder.AddAttribute(19, "class", "profile-avatar-large");
            builder.OpenElement(20, "span");
            builder.AddContent(21, AuthService.UserInitials);
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(22, "div");
            builder.AddAttribute(23, "class", "profile-user-info");
            builder.OpenElement(24, "div");
            builder.AddAttribute(25, "class", "profile-user-name");
            builder.AddContent(26, AuthService.Username);
            builder.CloseElement();
            builder.OpenElement(27, "div");
            builder.AddAttribute(28, "class", "profile-user-server");
            // The header's second line shows the server address from AuthService, below the user
            // name.
            builder.AddContent(29, AuthService.ServerUrl);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(30, "<div class=\"profile-dropdown-divider\"></div>");

            // Language switch
            builder.OpenElement(31, "div");
            builder.AddAttribute(32, "class", "profile-dropdown-item justify-between");
            // This row is a div holding two buttons, not a button itself, so the default cursor
            // keeps it from looking clickable as a whole.
            builder.AddAttribute(33, "style", "cursor: default;");
            builder.OpenElement(34, "div");
            builder.AddAttribute(35, "class", "flex items-center gap-2");
            builder.AddMarkupContent(36, "<span class=\"material-symbols-outlined\">language</span>");
            builder.OpenElement(37, "span");
            builder.AddContent(38, Loc["Language"].Value);
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(39, "div");
            builder.AddAttribute(40, "class", "lang-switch-pill");
            builder.AddAttribute(41, "style", "margin-right: 0;");
            builder.OpenElement(42, "button");
            builder.AddAttribute(43, "type", "button");
            // Both pills read the same IsThai flag, so exactly one of TH and EN carries the
            // "active" class at any time.
            builder.AddAttribute(44, "class", "lang-btn " + (Lang.IsThai ? "active" : ""));
            // These handlers leave isOpen alone, so the menu stays open after a language change
            // and shows its labels in the new language.
            builder.AddAttribute(45, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { Lang.SetLanguage("th-TH", true); }));
            builder.AddContent(46, "TH");
            builder.CloseElement();
            builder.OpenElement(47, "button");
            builder.AddAttribute(48, "type", "button");
            builder.AddAttribute(49, "class", "lang-btn " + (!Lang.IsThai ? "active" : ""));
            builder.AddAttribute(50, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { Lang.SetLanguage("en-US", true); }));
            builder.AddContent(51, "EN");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // Settings
            builder.OpenElement(52, "button");
            builder.AddAttribute(53, "class", "profile-dropdown-item");
            builder.AddAttribute(54, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenSettings));
            builder.AddMarkupContent(55, "<span class=\"material-symbols-outlined\">settings</span>");
            builder.OpenElement(56, "span");
            builder.AddContent(57, Loc["TerminalSettings"].Value);
            builder.CloseElement();
            builder.CloseElement();

            // Fullscreen
            builder.OpenElement(58, "button");
            builder.AddAttribute(59, "class", "profile-dropdown-item");
            builder.AddAttribute(60, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleFullscreen));
            builder.AddMarkupContent(61, "<span class=\"material-symbols-outlined\">fullscreen</span>");
            builder.OpenElement(62, "span");
            builder.AddContent(63, Loc["FullscreenKiosk"].Value);
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(64, "<div class=\"profile-dropdown-divider\"></div>");

            // Logout
            builder.OpenElement(65, "button");
            builder.AddAttribute(66, "class", "profile-dropdown-item item-danger");
            builder.AddAttribute(67, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleLogout));
            builder.AddMarkupContent(68, "<span class=\"material-symbols-outlined\">logout</span>");
            builder.OpenElement(69, "span");
            builder.AddContent(70, Loc["Logout"].Value);
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// The avatar button toggles the menu, so a second click on it closes the menu as well.
    /// </summary>
    private void ToggleDropdown() => isOpen = !isOpen;

    private void Close() => isOpen = false;

    /// <summary>
    /// isOpen is cleared before awaiting. Blazor re-renders once the handler's synchronous part
    /// finishes, so the menu closes even while the parent's settings callback is still running.
    /// </summary>
    private async Task OpenSettings()
    {
        isOpen = false;
        await OnOpenSettings.InvokeAsync();
    }

    /// <summary>
    /// Follows the same pattern as OpenSettings: the menu closes first, then the parent handles
    /// logout.
    /// </summary>
    private async Task HandleLogout()
    {
        isOpen = false;
        await OnLogout.InvokeAsync();
    }

    private void ToggleFullscreen()
    {
        // The menu is marked closed before any of the lookup below, so it closes even when the
        // toggle does nothing.
        isOpen = false; // Close menu first
        try
        {
            // Access native WinUI window via DI
            var windowService = Microsoft.Maui.Controls.Application.Current?.Handler?.MauiContext?.Services.GetService<Services.WindowService>();
            if (windowService == null) return;
            windowService.ToggleNativeFullscreen();
        }
        catch { }
    }
}
