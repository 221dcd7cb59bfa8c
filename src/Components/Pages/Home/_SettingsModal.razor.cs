/*
 * Renders a modal settings dialog for the terminal by overriding BuildRenderTree directly, and
 * turns clicks in it into calls on injected services or callbacks to the parent page. Nothing is
 * drawn unless the parent sets IsVisible. The parent also owns GridDensity and IsLoading, and it
 * hears about density changes, refresh requests and closing through the three EventCallback
 * parameters. The general tab is built by private Render helpers, each in its own region so its
 * sequence numbers start at zero, while the email tab is handed to a child component. Licence
 * activation keeps its own small state in fields that CloseModal, StartChangeKey and
 * CancelChangeKey reset together. Color edits go straight to the theme service and are saved on
 * each change.
 */
using ElriRia.SensorTerminal.Resources.Localization;
using ElriRia.SensorTerminal.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using System;
using System.Threading.Tasks;

namespace ElriRia.SensorTerminal.Components.Pages.Home;

public class _SettingsModal : ComponentBase
{
    /// <summary>
    /// These are injected after construction, and the null-forgiving defaults only silence nullable
    /// warnings, so none of these services can be used from a constructor.
    /// </summary>
    [Inject] private IStringLocalizer<AppResources> Loc { get; set; } = default!;
    [Inject] private IJSRuntime JSRuntime { get; set; } = default!;
    [Inject] private NavigationManager NavManager { get; set; } = default!;
    [Inject] private StatusCardThemeService ThemeService { get; set; } = default!;
    [Inject] private WindowService WindowService { get; set; } = default!;
    [Inject] private TerminalDeviceService TerminalService { get; set; } = default!;
    [Inject] private AuthService AuthService { get; set; } = default!;

    /// <summary>
    /// When false, BuildRenderTree emits nothing, so the dialog and the child email tab leave the
    /// render tree entirely instead of being hidden with CSS.
    /// </summary>
    [Parameter] public bool IsVisible { get; set; }
    /// <summary>
    /// Owned by the parent. This component only compares it against "comfortable", "compact" and
    /// "dense" to mark the active segment and never writes it, so the highlight moves only after
    /// the parent handles OnDensityChanged and passes the new value back.
    /// </summary>
    [Parameter] public string GridDensity { get; set; } = "comfortable";
    /// <summary>
    /// Drives the spinning sync icon and disables the sync button while the parent's refresh runs.
    /// </summary>
    [Parameter] public bool IsLoading { get; set; }
    [Parameter] public EventCallback<string> OnDensityChanged { get; set; }
    /// <summary>
    /// Raised by every close path (backdrop, header button, Done, sign-out) after the activation
    /// state is cleared. Nothing here sets IsVisible, so hiding the dialog depends on the parent
    /// turning it off.
    /// </summary>
    [Parameter] public EventCallback OnClose { get; set; }
    [Parameter] public EventCallback OnRefresh { get; set; }

    /// <summary>
    /// Only "email" selects the email tab, and any other value, including the initial "general",
    /// renders the general sections. It is not reset on close, so reopening shows the last tab
    /// used.
    /// </summary>
    private string activeTab = "general";
    /// <summary>
    /// Two-way bound to the pairing-code input through the change event, not per keystroke. It is
    /// cleared whenever the key-change state is reset or activation succeeds.
    /// </summary>
    private string activationCode = "";
    /// <summary>
    /// True only while an enrollment request is awaited. It disables the Activate button and swaps
    /// its label for a spinner.
    /// </summary>
    private bool isActivating;
    /// <summary>
    /// Lets an already approved terminal show the activation form again. With this false and the
    /// terminal approved, the form is replaced by the paired row and its re-key button.
    /// </summary>
    private bool isChangingKey;
    /// <summary>
    /// Each activation attempt clears both messages before setting at most one, so the error and
    /// success texts are not shown together after an attempt.
    /// </summary>
    private string activationError = "";
    private string activationSuccess = "";

    /// <summary>
    /// Sequence numbers here are literal and must stay unique and in source order, or Blazor's diff
    /// may match the wrong elements between renders. Each helper receives a single sequence number
    /// and opens a region there, so its inner numbering cannot collide with this method's.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Returning early means no markup and no event handlers exist while the modal is hidden.
        if (!IsVisible)
        {
            return;
        }

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "settings-modal-backdrop");
        // A backdrop click is one of several close paths, all routed through CloseModal so the
        // activation state is reset the same way each time.
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseModal));

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "settings-modal-dialog");
        // Without this stop-propagation flag, every click inside the dialog, including on inputs
        // and color pickers, would bubble up to the backdrop handler and close the modal.
        builder.AddEventStopPropagationAttribute(5, "onclick", true);

        // Header
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "settings-modal-header");
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "settings-title-group");
        builder.AddMarkupContent(10, "<div class=\"settings-header-icon-box\"><span class=\"material-symbols-outlined\">tune</span></div>\n");
        builder.OpenElement(11, "div");
        builder.OpenElement(12, "h2");
        builder.AddAttribute(13, "class", "settings-modal-title");
        builder.AddContent(14, Loc["TerminalSettings"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(15, "\n");
        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "class", "settings-modal-subtitle");
        builder.AddContent(18, Loc["SettingsSubtitle"].Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(19, "\n");
        builder.OpenElement(20, "button");
        builder.AddAttribute(21, "class", "settings-close-btn");
        builder.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseModal));
        builder.AddAttribute(23, "title", Loc["Close"].Value);
        builder.AddMarkupContent(24, "<span class=\"material-symbols-outlined\">close</span>");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(25, "\n");

        // Tabs
        builder.OpenElement(26, "div");
        builder.AddAttribute(27, "class", "settings-tabs-nav");
        // Each tab button takes a single sequence slot (28 and 30) because RenderTabButton opens a
        // region at that number.
        RenderTabButton(builder, 28, "general", "tune", "TabGeneralDisplay");
        builder.AddMarkupContent(29, "\n");
        RenderTabButton(builder, 30, "email", "mail", "TabEmailAlerts");
        builder.CloseElement();
        builder.AddMarkupContent(31, "\n");

        // Body
        builder.OpenElement(32, "div");
        builder.AddAttribute(33, "class", "settings-modal-body");
        // The email tab is a child component given no parameters. Switching back to general
        // removes it from the render tree, so any state it holds is discarded.
        if (activeTab == "email")
        {
            builder.OpenComponent<_EmailSettingsTab>(34);
            builder.CloseComponent();
        }
        else
        {
            // These calls run in the visual order of the general tab's sections, each on its own
            // sequence slot.
            RenderStatusCard(builder, 35);
            RenderLicenseSection(builder, 36);
            RenderDensitySection(builder, 37);
            RenderColorSection(builder, 38);
            RenderSystemSection(builder, 39);
        }
        builder.CloseElement();
        builder.AddMarkupContent(40, "\n");

        // Footer
        builder.OpenElement(41, "div");
        // Done closes the dialog exactly like the header button and the backdrop. Density and
        // color changes take effect as they are made, so there is nothing to commit here.
        builder.AddAttribute(42, "class", "settings-modal-footer");
        builder.OpenElement(43, "button");
        builder.AddAttribute(44, "type", "button");
        builder.AddAttribute(45, "class", "settings-done-btn");
        builder.AddAttribute(46, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseModal));
        builder.AddContent(47, Loc["Done"].Value);
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// The lambda captures the tab argument, so each button sets its own key. The "active" class is
    /// appended only when activeTab equals that key: with activeTab "email", the general button's
    /// class ends in a bare space with no modifier.
    /// </summary>
    private void RenderTabButton(RenderTreeBuilder builder, int sequence, string tab, string icon, string labelKey)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        builder.AddAttribute(2, "class", "settings-tab-btn " + (activeTab == tab ? "active" : ""));
        builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetActiveTab(tab)));
        // The icon string is inserted as raw markup without encoding, and every caller in this
        // class passes a fixed icon ligature name.
        builder.AddMarkupContent(4, $"<span class=\"material-symbols-outlined text-[16px]\">{icon}</span>\n");
        builder.OpenElement(5, "span");
        builder.AddContent(6, Loc[labelKey].Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Reads approval, UID, trial text, enterprise, server URL and location from the services at
    /// render time. Nothing is cached, so the card shows whatever the services hold when the modal
    /// re-renders.
    /// </summary>
    private void RenderStatusCard(RenderTreeBuilder builder, int sequence)
    {
        var approved = TerminalService.IsApproved;
        var uid = TerminalService.TerminalUid;

        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "settings-status-card");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "settings-status-header");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "settings-status-indicator");
        builder.OpenElement(6, "span");
        // An unapproved terminal gets the trial modifier on the pulse dot, and the badge below
        // switches to the hourglass icon and the trial label.
        builder.AddAttribute(7, "class", "status-dot-pulse " + (approved ? "" : "dot-trial"));
        builder.CloseElement();
        builder.AddMarkupContent(8, "\n");
        builder.OpenElement(9, "span");
        builder.AddAttribute(10, "class", "settings-status-badge " + (approved ? "badge-success" : "badge-trial"));
        builder.OpenElement(11, "span");
        builder.AddAttribute(12, "class", "material-symbols-outlined text-[13px]");
        builder.AddContent(13, approved ? "verified" : "hourglass_top");
        builder.CloseElement();
        builder.AddMarkupContent(14, "\n");
        builder.OpenElement(15, "span");
        // The approved label is a fixed English string, unlike the localized texts around it. The
        // trial label wraps the service's remaining-time text in parentheses.
        builder.AddContent(16, approved ? "License Active" : "Trial (" + TerminalService.TrialRemainingText + ")");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(17, "\n");
        builder.OpenElement(18, "span");
        builder.AddAttribute(19, "class", "settings-status-uid");
        builder.AddContent(20, "UID: ");
        // Long UIDs are cut to their first 10 characters plus an ellipsis. A 16-character UID
        // shows 10 characters followed by "...", while a UID of 10 or fewer characters is shown
        // whole.
        builder.AddContent(21, uid.Length > 10 ? uid.Substring(0, 10) + "..." : uid);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(22, "\n");

        builder.OpenElement(23, "div");
        builder.AddAttribute(24, "class", "settings-status-body");
        // The enterprise row appears only when the name is not null, empty or whitespace. The
        // server row after it is always rendered, with the full URL repeated in its tooltip.
        if (!string.IsNullOrWhiteSpace(TerminalService.EnterpriseName))
        {
            builder.OpenElement(25, "div");
            builder.AddAttribute(26, "class", "settings-status-item");
            builder.AddMarkupContent(27, "<span class=\"material-symbols-outlined text-[16px] text-brand-600\">domain</span>\n");
            builder.OpenElement(28, "span");
            builder.AddAttribute(29, "class", "settings-server-url font-bold text-slate-900");
            builder.AddContent(30, TerminalService.EnterpriseName);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.OpenElement(31, "div");
        builder.AddAttribute(32, "class", "settings-status-item");
        builder.AddMarkupContent(33, "<span class=\"material-symbols-outlined text-[16px] text-slate-400\">dns</span>\n");
        builder.OpenElement(34, "span");
        builder.AddAttribute(35, "class", "settings-server-url");
        builder.AddAttribute(36, "title", AuthService.ServerUrl);
        builder.AddContent(37, AuthService.ServerUrl);
        builder.CloseElement();
        builder.CloseElement();
        // The optional location row keeps its own fixed sequence numbers, so whether it is present
        // does not shift the numbering of other elements.
        if (!string.IsNullOrWhiteSpace(TerminalService.AssignedLocationName))
        {
            builder.OpenElement(38, "div");
            builder.AddAttribute(39, "class", "settings-status-item");
            builder.AddMarkupContent(40, "<span class=\"material-symbols-outlined text-[16px] text-slate-400\">location_on</span>\n");
            builder.OpenElement(41, "span");
            builder.AddAttribute(42, "class", "settings-server-location");
            builder.AddContent(43, TerminalService.AssignedLocationName);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Shared title row for the licence, density and system sections. The color section builds its
    /// own header row because it also holds the reset button.
    /// </summary>
    private void RenderSectionHeader(RenderTreeBuilder builder, int sequence, string titleKey)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "settings-section-header");
        builder.OpenElement(2, "span");
        builder.AddAttribute(3, "class", "settings-section-title");
        builder.AddContent(4, Loc[titleKey].Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// The badge reflects approval alone, but the body below chooses between the activation form
    /// and the paired row using both approval and isChangingKey.
    /// </summary>
    private void RenderLicenseSection(RenderTreeBuilder builder, int sequence)
    {
        var approved = TerminalService.IsApproved;

        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "settings-section");
        RenderSectionHeader(builder, 2, "LicenseActivation");
        builder.AddMarkupContent(3, "\n");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "settings-license-box");
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "settings-license-header");
        builder.OpenElement(8, "span");
        builder.AddAttribute(9, "class", "settings-license-label");
        builder.AddContent(10, Loc["DeviceActivation"].Value);
        builder.CloseElement();
        if (approved)
        {
            builder.OpenElement(11, "span");
            builder.AddAttribute(12, "class", "settings-status-badge badge-success");
            builder.AddMarkupContent(13, "<span class=\"material-symbols-outlined text-[12px]\">check_circle</span> ");
            builder.AddContent(14, Loc["Active"].Value);
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(15, "span");
            builder.AddAttribute(16, "class", "settings-status-badge badge-trial");
            builder.AddMarkupContent(17, "<span class=\"material-symbols-outlined text-[12px]\">pending</span> ");
            builder.AddContent(18, Loc["Unactivated"].Value);
            builder.CloseElement();
        }
        builder.CloseElement();

        // The form is shown when the terminal is not approved, or when the user chose to re-key an
        // approved one. Both cases submit through HandleActivateLicense.
        if (!approved || isChangingKey)
        {
            builder.OpenElement(19, "form");
            // Submitting the form, by the submit button or by pressing Enter in the input, runs
            // HandleActivateLicense.
            builder.AddAttribute(20, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, HandleActivateLicense));
            builder.OpenElement(21, "div");
            builder.AddAttribute(22, "class", "settings-license-input-group");

            builder.OpenElement(23, "input");
            builder.AddAttribute(24, "type", "text");
            builder.AddAttribute(25, "class", "settings-activation-input");
            // The browser caps input at 8 characters. Apart from this, the only check on the code
            // here is that it is not blank.
            builder.AddAttribute(26, "maxlength", "8");
            builder.AddAttribute(27, "placeholder", Loc["EnterPairingCode"].Value);
            builder.AddAttribute(28, "autocomplete", "off");
            builder.AddAttribute(29, "spellcheck", "false");
            builder.AddAttribute(30, "value", BindConverter.FormatValue(activationCode));
            // The binder writes the typed text into activationCode when the input changes.
            // SetUpdatesAttributeName tells the renderer that this handler updates the value
            // attribute set just above, which completes the two-way binding.
            builder.AddAttribute(31, "onchange", EventCallback.Factory.CreateBinder(this, value => activationCode = value, activationCode));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.AddMarkupContent(32, "\n");

            builder.OpenElement(33, "button");
            builder.AddAttribute(34, "type", "submit");
            builder.AddAttribute(35, "class", "settings-activation-btn");
            // Disabled while a request is pending, so the same code cannot be submitted again
            // until the first call returns.
            builder.AddAttribute(36, "disabled", isActivating);
            if (isActivating)
            {
                builder.AddMarkupContent(37, "<span class=\"material-symbols-outlined animate-spin text-[14px]\">progress_activity</span>\n");
                builder.AddMarkupContent(38, "<span>...</span>");
            }
            else
            {
                builder.OpenElement(39, "span");
                builder.AddContent(40, Loc["Activate"].Value);
                builder.CloseElement();
            }
            builder.CloseElement();

            // Cancel appears only in re-key mode. An unapproved terminal shows the form without
            // any way back.
            if (isChangingKey)
            {
                builder.OpenElement(41, "button");
                builder.AddAttribute(42, "type", "button");
                builder.AddAttribute(43, "class", "settings-btn-secondary");
                builder.AddAttribute(44, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelChangeKey));
                builder.AddContent(45, Loc["Cancel"].Value);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            // Both messages are rendered only inside this form branch, so a success message is
            // visible only if the form is still shown after activation.
            if (!string.IsNullOrEmpty(activationError))
            {
                builder.OpenElement(46, "div");
                builder.AddAttribute(47, "class", "settings-msg-error");
                builder.AddContent(48, activationError);
                builder.CloseElement();
            }
            if (!string.IsNullOrEmpty(activationSuccess))
            {
                builder.OpenElement(49, "div");
                builder.AddAttribute(50, "class", "settings-msg-success");
                builder.AddContent(51, activationSuccess);
                builder.CloseElement();
            }
        }
        else
        {
            builder.OpenElement(52, "div");
            builder.AddAttribute(53, "class", "settings-license-active-row");
            builder.OpenElement(54, "div");
            builder.AddAttribute(55, "class", "settings-license-active-desc");
            builder.AddMarkupContent(56, "<span class=\"material-symbols-outlined text-[15px] text-emerald-600\">verified_user</span>\n");
            builder.OpenElement(57, "span");
            builder.AddContent(58, Loc["TerminalPairedSecurely"].Value);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(59, "\n");
            builder.OpenElement(60, "button");
            builder.AddAttribute(61, "type", "button");
            builder.AddAttribute(62, "class", "settings-rekey-btn");
            // Re-keying only flips local state. Nothing is sent until a new code is submitted
            // through the form.
            builder.AddAttribute(63, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StartChangeKey));
            builder.AddAttribute(64, "title", "Enter new activation key when moving or reassigning terminal");
            builder.AddMarkupContent(65, "<span class=\"material-symbols-outlined text-[14px]\">sync_alt</span>\n");
            builder.OpenElement(66, "span");
            builder.AddContent(67, Loc["ReactivateNewKey"].Value);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseRegion();
    }

    private void RenderDensitySection(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "settings-section");
        RenderSectionHeader(builder, 2, "CardDisplayDensity");
        builder.AddMarkupContent(3, "\n");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "density-segmented-control");
        RenderDensityButton(builder, 6, "comfortable", "grid_view", "DensityComfortable");
        builder.AddMarkupContent(7, "\n");
        RenderDensityButton(builder, 8, "compact", "view_module", "DensityCompact");
        builder.AddMarkupContent(9, "\n");
        RenderDensityButton(builder, 10, "dense", "apps", "DensityDense");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// The lambda captures density for each button, and the click is only forwarded to the parent.
    /// The active class follows GridDensity on the next render after the parent updates it.
    /// </summary>
    private void RenderDensityButton(RenderTreeBuilder builder, int sequence, string density, string icon, string labelKey)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        builder.AddAttribute(2, "class", "density-segment " + (GridDensity == density ? "active" : ""));
        builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ChangeDensity(density)));
        builder.AddMarkupContent(4, $"<span class=\"material-symbols-outlined\">{icon}</span>\n");
        builder.OpenElement(5, "span");
        builder.AddContent(6, Loc[labelKey].Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Three rows, one per status. Each row passes the current theme values with the matching
    /// change handlers in the order background, accent, text, which must match RenderColorRow's
    /// parameter order.
    /// </summary>
    private void RenderColorSection(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "settings-section");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "settings-section-header-row");
        builder.OpenElement(4, "span");
        builder.AddAttribute(5, "class", "settings-section-title");
        builder.AddContent(6, Loc["StatusCardColors"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(7, "\n");
        builder.OpenElement(8, "button");
        builder.AddAttribute(9, "type", "button");
        builder.AddAttribute(10, "class", "settings-reset-colors-link");
        // Reset is delegated entirely to the theme service. No Save call is made here, unlike the
        // per-color handlers.
        builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ResetCardColors));
        builder.AddAttribute(12, "title", "Reset all card colors to defaults");
        builder.AddMarkupContent(13, "<span class=\"material-symbols-outlined text-[13px]\">restart_alt</span>\n");
        builder.OpenElement(14, "span");
        builder.AddContent(15, Loc["ResetDefaults"].Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(16, "\n");

        builder.OpenElement(17, "div");
        builder.AddAttribute(18, "class", "status-colors-palette-card");
        RenderColorRow(builder, 19, "badge-normal", "StatusNormal",
            ThemeService.NormalBackground, OnNormalBgChanged,
            ThemeService.NormalAccent, OnNormalAccentChanged,
            ThemeService.NormalText, OnNormalTextChanged);
        builder.AddMarkupContent(20, "\n");
        RenderColorRow(builder, 21, "badge-alert", "StatusHighWarning",
            ThemeService.AlertBackground, OnAlertBgChanged,
            ThemeService.AlertAccent, OnAlertAccentChanged,
            ThemeService.AlertText, OnAlertTextChanged);
        builder.AddMarkupContent(22, "\n");
        RenderColorRow(builder, 23, "badge-offline", "StatusDisconnected",
            ThemeService.OfflineBackground, OnOfflineBgChanged,
            ThemeService.OfflineAccent, OnOfflineAccentChanged,
            ThemeService.OfflineText, OnOfflineTextChanged);
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Pairs each current color with its handler. The badge class gives the preview capsule its
    /// status style, and the three pickers get the short tags Bg, Accent and Text.
    /// </summary>
    private void RenderColorRow(RenderTreeBuilder builder, int sequence, string badgeClass, string labelKey,
        string background, Action<ChangeEventArgs> onBackgroundChanged,
        string accent, Action<ChangeEventArgs> onAccentChanged,
        string text, Action<ChangeEventArgs> onTextChanged)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "status-color-row");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "status-color-badge-col");
        builder.OpenElement(4, "span");
        builder.AddAttribute(5, "class", "capsule-badge " + badgeClass);
        builder.AddMarkupContent(6, "<span class=\"badge-dot\"></span> ");
        builder.AddContent(7, Loc[labelKey].Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(8, "\n");
        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "status-color-controls");
        RenderColorPicker(builder, 11, "Background Color", "Bg", background, onBackgroundChanged);
        builder.AddMarkupContent(12, "\n");
        RenderColorPicker(builder, 13, "Accent & Pillar Color", "Accent", accent, onAccentChanged);
        builder.AddMarkupContent(14, "\n");
        RenderColorPicker(builder, 15, "Title & Text Color", "Text", text, onTextChanged);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// The picker's value is set one way from the theme service. Its change handler writes the new
    /// color back, and the next render reads the stored value again.
    /// </summary>
    private void RenderColorPicker(RenderTreeBuilder builder, int sequence, string title, string tag, string value, Action<ChangeEventArgs> onChanged)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "color-picker-control");
        builder.AddAttribute(2, "title", title);
        builder.AddMarkupContent(3, $"<span class=\"color-control-tag\">{tag}</span>\n");
        builder.OpenElement(4, "input");
        builder.AddAttribute(5, "type", "color");
        builder.AddAttribute(6, "class", "color-input");
        builder.AddAttribute(7, "value", value);
        // The plain Action is wrapped in an EventCallback with this component as receiver, so the
        // component re-renders after each color change.
        builder.AddAttribute(8, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, onChanged));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Four rows in fixed order: sync, fullscreen, logout, exit. Only the sync row depends on a
    /// parameter (IsLoading).
    /// </summary>
    private void RenderSystemSection(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "settings-section");
        RenderSectionHeader(builder, 2, "SystemControls");
        builder.AddMarkupContent(3, "\n");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "settings-grouped-list");

        // Sync
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "settings-group-row");
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "settings-row-icon");
        builder.OpenElement(10, "span");
        builder.AddAttribute(11, "class", "material-symbols-outlined " + (IsLoading ? "animate-spin" : ""));
        builder.AddContent(12, "sync");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(13, "\n");
        RenderRowText(builder, 14, "SyncTelemetry", "SyncTelemetryDesc");
        builder.AddMarkupContent(15, "\n");
        builder.OpenElement(16, "button");
        builder.AddAttribute(17, "type", "button");
        builder.AddAttribute(18, "class", "settings-pill-action");
        builder.AddAttribute(19, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, TriggerRefresh));
        builder.AddAttribute(20, "disabled", IsLoading);
        // Chooses the localized entry first and then takes its value, so the label reads the
        // "Syncing" text while loading and the "SyncNow" text otherwise.
        builder.AddContent(21, (IsLoading ? Loc["Syncing"] : Loc["SyncNow"]).Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(22, "\n");

        // Fullscreen
        builder.OpenElement(23, "div");
        builder.AddAttribute(24, "class", "settings-group-row");
        builder.AddMarkupContent(25, "<div class=\"settings-row-icon\"><span class=\"material-symbols-outlined\">fullscreen</span></div>\n");
        RenderRowText(builder, 26, "FullscreenKiosk", "ToggleBorderless");
        builder.AddMarkupContent(27, "\n");
        builder.OpenElement(28, "button");
        builder.AddAttribute(29, "type", "button");
        builder.AddAttribute(30, "class", "settings-pill-action");
        builder.AddAttribute(31, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleFullscreen));
        builder.AddMarkupContent(32, "\nToggle\n");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(33, "\n");

        // Logout
        builder.OpenElement(34, "div");
        builder.AddAttribute(35, "class", "settings-group-row");
        builder.AddMarkupContent(36, "<div class=\"settings-row-icon\"><span class=\"material-symbols-outlined\">logout</span></div>\n");
        RenderRowText(builder, 37, "Logout", "SignOutAccount");
        builder.AddMarkupContent(38, "\n");
        builder.OpenElement(39, "button");
        builder.AddAttribute(40, "type", "button");
        builder.AddAttribute(41, "class", "settings-pill-action");
        builder.AddAttribute(42, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SignOutTerminal));
        builder.AddContent(43, Loc["Logout"].Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(44, "\n");

        // Exit
        builder.OpenElement(45, "div");
        builder.AddAttribute(46, "class", "settings-group-row row-danger");
        builder.AddMarkupContent(47, "<div class=\"settings-row-icon icon-danger\"><span class=\"material-symbols-outlined\">power_settings_new</span></div>\n");
        RenderRowText(builder, 48, "ExitApp", "ExitAppDesc");
        builder.AddMarkupContent(49, "\n");
        builder.OpenElement(50, "button");
        builder.AddAttribute(51, "type", "button");
        builder.AddAttribute(52, "class", "settings-pill-action action-danger");
        builder.AddAttribute(53, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ExitApplication));
        builder.AddContent(54, Loc["ExitApp"].Value);
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Label and description are both resolved through the localizer from the keys passed in, so
    /// every system row gets a localized two-line text block.
    /// </summary>
    private void RenderRowText(RenderTreeBuilder builder, int sequence, string labelKey, string descriptionKey)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "settings-row-text");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "settings-row-label");
        builder.AddContent(4, Loc[labelKey].Value);
        builder.CloseElement();
        builder.AddMarkupContent(5, "\n");
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "settings-row-desc");
        builder.AddContent(8, Loc[descriptionKey].Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Only sets the field. The re-render happens because the call arrives through an
    /// EventCallback.
    /// </summary>
    private void SetActiveTab(string tab)
    {
        activeTab = tab;
    }

    /// <summary>
    /// Enters re-key mode with an empty code and no messages, so results from an earlier attempt
    /// are not shown in the fresh form.
    /// </summary>
    private void StartChangeKey()
    {
        isChangingKey = true;
        activationError = "";
        activationSuccess = "";
        activationCode = "";
    }

    /// <summary>
    /// Leaves re-key mode and clears the same fields as StartChangeKey. An approved terminal then
    /// shows the paired row again.
    /// </summary>
    private void CancelChangeKey()
    {
        isChangingKey = false;
        activationError = "";
        activationSuccess = "";
        activationCode = "";
    }

    /// <summary>
    /// Passes the chosen density key to the parent without storing it locally.
    /// </summary>
    private async Task ChangeDensity(string density)
    {
        await OnDensityChanged.InvokeAsync(density);
    }

    /// <summary>
    /// Clears re-key mode, the code and the messages before notifying the parent, so the licence
    /// section starts clean the next time the modal is shown. activeTab and isActivating are left
    /// as they are.
    /// </summary>
    private async Task CloseModal()
    {
        isChangingKey = false;
        activationError = "";
        activationSuccess = "";
        activationCode = "";
        await OnClose.InvokeAsync();
    }

    /// <summary>
    /// Only forwards the request. Loading state comes back through the IsLoading parameter.
    /// </summary>
    private async Task TriggerRefresh()
    {
        await OnRefresh.InvokeAsync();
    }

    private void ResetCardColors()
    {
        ThemeService.ResetToDefaults();
    }

    /// <summary>
    /// Each color handler copies the picker's value into the matching theme property and saves at
    /// once, using a fixed color literal when the event carries no value. One picker change
    /// therefore means one Save call.
    /// </summary>
    private void OnNormalBgChanged(ChangeEventArgs e)
    {
        ThemeService.NormalBackground = e.Value?.ToString() ?? "#ffffff";
        ThemeService.Save();
    }

    private void OnNormalAccentChanged(ChangeEventArgs e)
    {
        ThemeService.NormalAccent = e.Value?.ToString() ?? "#10b981";
        ThemeService.Save();
    }

    private void OnNormalTextChanged(ChangeEventArgs e)
    {
        ThemeService.NormalText = e.Value?.ToString() ?? "#0f172a";
        ThemeService.Save();
    }

    private void OnAlertBgChanged(ChangeEventArgs e)
    {
        ThemeService.AlertBackground = e.Value?.ToString() ?? "#fee2e2";
        ThemeService.Save();
    }

    private void OnAlertAccentChanged(ChangeEventArgs e)
    {
        ThemeService.AlertAccent = e.Value?.ToString() ?? "#dc2626";
        ThemeService.Save();
    }

    private void OnAlertTextChanged(ChangeEventArgs e)
    {
        ThemeService.AlertText = e.Value?.ToString() ?? "#7f1d1d";
        ThemeService.Save();
    }

    private void OnOfflineBgChanged(ChangeEventArgs e)
    {
        ThemeService.OfflineBackground = e.Value?.ToString() ?? "#f8fafc";
        ThemeService.Save();
    }

    private void OnOfflineAccentChanged(ChangeEventArgs e)
    {
        ThemeService.OfflineAccent = e.Value?.ToString() ?? "#94a3b8";
        ThemeService.Save();
    }

    private void OnOfflineTextChanged(ChangeEventArgs e)
    {
        ThemeService.OfflineText = e.Value?.ToString() ?? "#64748b";
        ThemeService.Save();
    }

    /// <summary>
    /// The native window toggle runs first and is not guarded. Any exception from the JavaScript
    /// toggleFullScreen call that follows is swallowed, so a failing script call does not break the
    /// click.
    /// </summary>
    private async Task ToggleFullscreen()
    {
        WindowService.ToggleNativeFullscreen();
        try
        {
            await JSRuntime.InvokeVoidAsync("toggleFullScreen");
        }
        catch { }
    }

    /// <summary>
    /// A blank or whitespace-only code sets an error and returns without calling the service or
    /// touching the busy flag.
    /// </summary>
    private async Task HandleActivateLicense()
    {
        if (string.IsNullOrWhiteSpace(activationCode))
        {
            activationError = "Please enter 7-character Pairing Code.";
            return;
        }

        // The flag and message resets happen before the await, so the render that happens when the
        // handler yields shows the spinner and no stale message.
        isActivating = true;
        activationError = "";
        activationSuccess = "";

        // The second argument is passed as null. The returned error text is shown as it is when
        // the call fails.
        var (success, error) = await TerminalService.EnrollWithPairingCodeAsync(activationCode, null);

        isActivating = false;

        if (success)
        {
            activationSuccess = "License activated successfully!";
            // Success leaves re-key mode and clears the code. The form stays visible only if the
            // service still reports the terminal as unapproved.
            isChangingKey = false;
            activationCode = "";
            StateHasChanged();
        }
        else
        {
            // On failure the entered code stays in the input, so it can be corrected and submitted
            // again.
            activationError = error;
        }
    }

    /// <summary>
    /// Order matters here. Logout runs first, then CloseModal clears local state and notifies the
    /// parent, and then a forced-load navigation to /login reloads the app instead of routing
    /// inside the current render tree.
    /// </summary>
    private async Task SignOutTerminal()
    {
        AuthService.Logout();
        await CloseModal();
        NavManager.NavigateTo("/login", forceLoad: true);
    }

    /// <summary>
    /// Asks the MAUI application to quit, and ends the process with exit code 0 only if Quit
    /// throws. When Application.Current is null, the null-conditional call does nothing and neither
    /// path exits.
    /// </summary>
    private void ExitApplication()
    {
        try
        {
            Microsoft.Maui.Controls.Application.Current?.Quit();
        }
        catch
        {
            System.Environment.Exit(0);
        }
    }
}
