/*
 * Renders the sensor wall page: a header with language, trial, notification and profile controls,
 * a toolbar of search and dropdown filters, a grid of sensor cards with sparklines, and a lockout
 * overlay for an expired trial. On initialization it sends blocked terminals, and unapproved
 * terminals without a logged-in user, to another route. Otherwise it loads the saved grid density,
 * subscribes to terminal, theme and language events, fetches sensors and starts a repeating
 * refresh timer. Each fetch replaces allSensors, re-evaluates notification alerts and rebuilds
 * filteredSensors through ApplyFilters, which every filter handler also calls after changing its
 * selection field. Dispose removes the event handlers and stops the timer.
 */
using ElriRia.SensorTerminal.Models;
using ElriRia.SensorTerminal.Resources.Localization;
using ElriRia.SensorTerminal.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;

namespace ElriRia.SensorTerminal.Components.Pages.Home;

/// <summary>
/// The page is served at the application root, so it is the landing route once the redirect checks
/// in OnInitializedAsync pass.
/// </summary>
[Route("/")]
public class Home : ComponentBase, IDisposable
{
    [Inject] private NavigationManager NavManager { get; set; } = default!;
    [Inject] private IStringLocalizer<AppResources> Loc { get; set; } = default!;
    [Inject] private LanguageService Lang { get; set; } = default!;
    [Inject] private StatusCardThemeService ThemeService { get; set; } = default!;
    [Inject] private NotificationService NotificationService { get; set; } = default!;
    /// <summary>
    /// SensorService supplies the sensor list on each refresh. TerminalService supplies the trial,
    /// approval, enrollment, kiosk location and refresh-interval state that gates and configures
    /// this page.
    /// </summary>
    [Inject] private SensorService SensorService { get; set; } = default!;
    [Inject] private TerminalDeviceService TerminalService { get; set; } = default!;
    [Inject] private AuthService AuthService { get; set; } = default!;

    /// <summary>
    /// Holds the full sensor list from the latest fetch and is replaced whole on each refresh. The
    /// status counts, the dropdown options, the assignment count and the notification scoping all
    /// read from it, not from the filtered list.
    /// </summary>
    private List<SensorModel> allSensors = new();
    /// <summary>
    /// Holds the sensors the grid actually shows. Only ApplyFilters rebuilds it, so any change to
    /// allSensors or to a selection field must be followed by ApplyFilters or the grid goes stale.
    /// </summary>
    private List<SensorModel> filteredSensors = new();
    /// <summary>
    /// Appended to "density-" to form the grid's CSS class, for example "comfortable" gives
    /// "density-comfortable". It is restored from and saved to device preferences.
    /// </summary>
    private string gridDensity = "comfortable";
    /// <summary>
    /// Repeating timer that re-fetches sensors. It is created only after the first load succeeds in
    /// OnInitializedAsync and is disposed in Dispose.
    /// </summary>
    private System.Threading.Timer? kioskAutoRefreshTimer;

    // Filter states
    private string searchQuery = "";
    /// <summary>
    /// The selected metric also picks which metric each card shows in its footer and sparkline.
    /// "all" does not filter, and cards then fall back to showing Temperature.
    /// </summary>
    private string selectedMetric = "all"; // all, Temperature, Humidity, Co2, Pm25, Pm10, Battery, Tvoc, Formaldehyde
    /// <summary>
    /// Holds "all", "unassigned" (sensors with a blank location) or an exact location name. On a
    /// kiosk it starts as the terminal's assigned location.
    /// </summary>
    private string selectedLocation = "all";
    /// <summary>
    /// Holds "all", "unassigned" (sensors with no group names) or one exact group name, which is
    /// matched against each sensor's GroupNames list.
    /// </summary>
    private string selectedGroup = "all";
    private string selectedStatus = "all"; // all, normal, alert, offline

    /// <summary>
    /// True while a fetch is in flight. The grid shows the fetching message only when this is set
    /// and no sensors are displayed yet, so a background refresh keeps the existing cards on
    /// screen.
    /// </summary>
    private bool isLoading;
    private bool showSettingsModal;
    private bool showNotificationPanel;
    private bool showFilterMenu;

    // Onboarding Lockout Overlay States
    private string lockoutPairingCode = "";
    /// <summary>
    /// Set while the pairing-code enrollment call is pending. It disables the activate button and
    /// swaps its label for a spinner.
    /// </summary>
    private bool isLockoutActivating;
    /// <summary>
    /// Holds the message shown under the pairing-code input. It is cleared at the start of each
    /// attempt and shown only when non-empty.
    /// </summary>
    private string lockoutError = "";

    /// <summary>
    /// Builds the whole page markup. The integer passed to each builder call is a fixed sequence
    /// number that Blazor uses to diff renders. Each number must stay a literal that is unique
    /// within this method, so added markup needs new numbers rather than computed or reused ones.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // Inject CSS overrides mapping ThemeService settings to CSS variables
        __builder.OpenElement(0, "style");
        // Writes the theme colors into CSS custom properties on :root so card styles can use them.
        // The values go through AddContent, so they are inserted as text, and the block is rebuilt
        // on each render after ThemeService raises OnThemeChanged.
        __builder.AddMarkupContent(1, "\r\n    :root {\r\n        --custom-card-normal-bg: ");
        __builder.AddContent(2, ThemeService.NormalBackground);
        __builder.AddMarkupContent(3, ";\r\n        --custom-card-normal-accent: ");
        __builder.AddContent(4, ThemeService.NormalAccent);
        __builder.AddMarkupContent(5, ";\r\n        --custom-card-normal-text: ");
        __builder.AddContent(6, ThemeService.NormalText);
        __builder.AddMarkupContent(7, ";\r\n        --custom-card-alert-bg: ");
        __builder.AddContent(8, ThemeService.AlertBackground);
        __builder.AddMarkupContent(9, ";\r\n        --custom-card-alert-accent: ");
        __builder.AddContent(10, ThemeService.AlertAccent);
        __builder.AddMarkupContent(11, ";\r\n        --custom-card-alert-text: ");
        __builder.AddContent(12, ThemeService.AlertText);
        __builder.AddMarkupContent(13, ";\r\n        --custom-card-offline-bg: ");
        __builder.AddContent(14, ThemeService.OfflineBackground);
        __builder.AddMarkupContent(15, ";\r\n        --custom-card-offline-accent: ");
        __builder.AddContent(16, ThemeService.OfflineAccent);
        __builder.AddMarkupContent(17, ";\r\n        --custom-card-offline-text: ");
        __builder.AddContent(18, ThemeService.OfflineText);
        __builder.AddMarkupContent(19, ";\r\n    }\r\n");
        __builder.CloseElement();
        __builder.AddMarkupContent(20, "\r\n\r\n");
        // Header Bar
        __builder.OpenElement(21, "div");
        __builder.AddAttribute(22, "class", "wall-container");
        __builder.OpenElement(23, "div");
        __builder.AddAttribute(24, "class", "wall-header");
        __builder.AddMarkupContent(25, "<div class=\"wall-brand\"><img src=\"images/logo.png\" class=\"wall-brand-logo\" alt=\"ESensors Logo\">\r\n            <span class=\"wall-brand-title\">ESENSORS</span></div>\r\n        ");
        __builder.OpenElement(26, "div");
        __builder.AddAttribute(27, "class", "wall-header-actions");
        __builder.OpenElement(28, "div");
        __builder.AddAttribute(29, "class", "lang-switch-pill");
        __builder.OpenElement(30, "button");
        __builder.AddAttribute(31, "type", "button");
        // The pill whose language matches Lang.IsThai gets the "active" class. The click handlers
        // call SetLanguage, and the re-render arrives through the OnLanguageChanged subscription.
        __builder.AddAttribute(32, "class", "lang-btn " + (Lang.IsThai ? "active" : ""));
        __builder.AddAttribute(33, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => Lang.SetLanguage("th-TH", true)));
        __builder.AddContent(34, "TH");
        __builder.CloseElement();
        __builder.AddMarkupContent(35, "\r\n                ");
        __builder.OpenElement(36, "button");
        __builder.AddAttribute(37, "type", "button");
        __builder.AddAttribute(38, "class", "lang-btn " + (!Lang.IsThai ? "active" : ""));
        __builder.AddAttribute(39, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => Lang.SetLanguage("en-US", true)));
        __builder.AddContent(40, "EN");
        __builder.CloseElement();
        __builder.CloseElement();
        // The trial pill appears only while the trial is active. Clicking it toggles the settings
        // modal, and the remaining time text comes straight from TerminalService.
        if (TerminalService.IsTrialActive)
        {
            __builder.OpenElement(41, "button");
            __builder.AddAttribute(42, "class", "settings-pill-action");
            __builder.AddAttribute(43, "style", "background: rgba(245, 158, 11, 0.15); color: #fbbf24; border: 1px solid rgba(245, 158, 11, 0.4); padding: 4px 10px; font-size: 11px; font-weight: 700; display: inline-flex; align-items: center; gap: 4px; border-radius: 8px; cursor: pointer; margin-right: 4px;");
            __builder.AddAttribute(44, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ToggleSettingsModal));
            __builder.AddAttribute(45, "title", "Trial evaluation active. Click to activate permanent license.");
            __builder.AddMarkupContent(46, "<span class=\"material-symbols-outlined\" style=\"font-size: 14px;\">hourglass_top</span>\r\n                    ");
            __builder.OpenElement(47, "span");
            __builder.AddContent(48, Loc["TrialRemaining"]);
            __builder.AddContent(49, ": ");
            __builder.AddContent(50, TerminalService.TrialRemainingText);
            __builder.AddContent(51, " • ");
            __builder.AddContent(52, Loc["Activate"]);
            __builder.CloseElement();
            __builder.CloseElement();
        }
        __builder.OpenElement(53, "button");
        __builder.AddAttribute(54, "class", "notification-bell");
        __builder.AddAttribute(55, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ToggleNotificationPanel));
        __builder.AddAttribute(56, "title", Loc["Notifications"]);
        __builder.AddMarkupContent(57, "<span class=\"material-symbols-outlined\">notifications</span>");
        // The badge shows the unread count from DisplayedUnreadCount, so with the "my" assignment
        // scope it counts only notifications for the user's assigned sensors. A zero count hides
        // the badge.
        if (DisplayedUnreadCount > 0)
        {
            __builder.OpenElement(58, "span");
            __builder.AddAttribute(59, "class", "notification-badge");
            __builder.AddContent(60, DisplayedUnreadCount);
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.AddMarkupContent(61, "\r\n            ");
        // The profile dropdown hands back two callbacks: one toggles the settings modal and one
        // runs Logout.
        __builder.OpenComponent<_ProfileDropdown>(62);
        __builder.AddComponentParameter(63, "OnOpenSettings", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, ToggleSettingsModal)));
        __builder.AddComponentParameter(64, "OnLogout", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, Logout)));
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(65, "\r\n\r\n    \r\n    ");
        __builder.OpenElement(66, "div");
        __builder.AddAttribute(67, "class", "wall-toolbar-row");
        // The value is written one way from searchQuery. Filtering is driven by the oninput event,
        // so the grid is re-filtered on every keystroke rather than on blur.
        __builder.OpenElement(68, "input");
        __builder.AddAttribute(69, "type", "text");
        __builder.AddAttribute(70, "class", "wall-search-input");
        __builder.AddAttribute(71, "placeholder", Loc["SearchPlaceholder"]);
        __builder.AddAttribute(72, "value", searchQuery);
        __builder.AddAttribute(73, "oninput", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, OnSearchInput));
        __builder.CloseElement();
        __builder.AddMarkupContent(74, "\r\n        ");
        __builder.OpenElement(75, "div");
        __builder.AddAttribute(76, "class", "wall-toolbar-filters");
        // Each dropdown gets its current value, a change callback that stores the value and
        // re-filters, and an option list that is rebuilt on every render from the current sensors.
        __builder.OpenComponent<_SearchableSelect>(77);
        __builder.AddComponentParameter(78, "Value", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(selectedLocation));
        __builder.AddComponentParameter(79, "ValueChanged", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<string>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, OnLocationValueSelected)));
        __builder.AddComponentParameter(80, "Options", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Collections.Generic.List<_SearchableSelect.SelectOption>>(locationSelectOptions));
        __builder.AddComponentParameter(81, "Placeholder", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(Loc["AllLocations"]));
        __builder.CloseComponent();
        __builder.AddMarkupContent(82, "\r\n            ");
        __builder.OpenComponent<_SearchableSelect>(83);
        __builder.AddComponentParameter(84, "Value", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(selectedGroup));
        __builder.AddComponentParameter(85, "ValueChanged", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<string>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, OnGroupValueSelected)));
        __builder.AddComponentParameter(86, "Options", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Collections.Generic.List<_SearchableSelect.SelectOption>>(groupSelectOptions));
        __builder.AddComponentParameter(87, "Placeholder", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(Loc["AllGroups"]));
        __builder.CloseComponent();
        __builder.AddMarkupContent(88, "\r\n\r\n            \r\n            ");
        __builder.OpenElement(89, "div");
        __builder.AddAttribute(90, "class", "more-filter-container");
        __builder.OpenElement(91, "button");
        // The button gets the "active" class and a dot while any filter inside the popover differs
        // from its default, as hasActiveMoreFilters defines.
        __builder.AddAttribute(92, "class", "more-filter-btn " + (hasActiveMoreFilters ? "active" : ""));
        __builder.AddAttribute(93, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ToggleFilterMenu));
        __builder.AddAttribute(94, "title", Loc["FilterOptions"]);
        __builder.AddMarkupContent(95, "<span class=\"material-symbols-outlined\">more_vert</span>");
        if (hasActiveMoreFilters)
        {
            __builder.AddMarkupContent(96, "<span class=\"filter-active-dot\"></span>");
        }
        __builder.CloseElement();
        // The popover and its backdrop exist only while showFilterMenu is set. The backdrop, the
        // close button and the toolbar button all call the same toggle.
        if (showFilterMenu)
        {
            __builder.OpenElement(97, "div");
            __builder.AddAttribute(98, "class", "filter-popover-backdrop");
            __builder.AddAttribute(99, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ToggleFilterMenu));
            __builder.CloseElement();
            __builder.AddMarkupContent(100, "\r\n                    ");
            __builder.OpenElement(101, "div");
            __builder.AddAttribute(102, "class", "filter-popover-menu");
            // Stops clicks inside the menu from bubbling to ancestor elements, so using the
            // selects inside it does not trigger outer click handlers.
            __builder.AddEventStopPropagationAttribute(103, "onclick", true);
            __builder.OpenElement(104, "div");
            __builder.AddAttribute(105, "class", "popover-header");
            __builder.OpenElement(106, "span");
            __builder.AddAttribute(107, "class", "popover-title");
            __builder.AddMarkupContent(108, "🎛️ ");
            __builder.AddContent(109, Loc["FilterOptions"]);
            __builder.CloseElement();
            __builder.AddMarkupContent(110, "\r\n                            ");
            __builder.OpenElement(111, "button");
            __builder.AddAttribute(112, "class", "popover-close-btn");
            __builder.AddAttribute(113, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ToggleFilterMenu));
            __builder.AddMarkupContent(114, "<span class=\"material-symbols-outlined\">close</span>");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(115, "\r\n\r\n                        \r\n                        ");
            __builder.OpenElement(116, "div");
            __builder.AddAttribute(117, "class", "popover-section");
            __builder.OpenElement(118, "label");
            __builder.AddAttribute(119, "class", "popover-label");
            __builder.AddContent(120, Loc["AssignmentScope"]);
            __builder.CloseElement();
            __builder.AddMarkupContent(121, "\r\n                            ");
            __builder.OpenComponent<_SearchableSelect>(122);
            __builder.AddComponentParameter(123, "Value", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(selectedAssignment));
            __builder.AddComponentParameter(124, "ValueChanged", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<string>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, OnAssignmentValueSelected)));
            __builder.AddComponentParameter(125, "Options", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Collections.Generic.List<_SearchableSelect.SelectOption>>(assignmentSelectOptions));
            __builder.AddComponentParameter(126, "Placeholder", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(Loc["AllSensors"]));
            __builder.CloseComponent();
            __builder.CloseElement();
            __builder.AddMarkupContent(127, "\r\n\r\n                        \r\n                        ");
            __builder.OpenElement(128, "div");
            __builder.AddAttribute(129, "class", "popover-section");
            __builder.OpenElement(130, "label");
            __builder.AddAttribute(131, "class", "popover-label");
            __builder.AddContent(132, Loc["DisplayMetric"]);
            __builder.CloseElement();
            __builder.AddMarkupContent(133, "\r\n                            ");
            __builder.OpenComponent<_SearchableSelect>(134);
            __builder.AddComponentParameter(135, "Value", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(selectedMetric));
            __builder.AddComponentParameter(136, "ValueChanged", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<string>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, OnMetricValueSelected)));
            __builder.AddComponentParameter(137, "Options", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Collections.Generic.List<_SearchableSelect.SelectOption>>(metricSelectOptions));
            __builder.AddComponentParameter(138, "Placeholder", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(Loc["SelectMetric"]));
            __builder.CloseComponent();
            __builder.CloseElement();
            __builder.AddMarkupContent(139, "\r\n\r\n                        \r\n                        ");
            __builder.OpenElement(140, "div");
            __builder.AddAttribute(141, "class", "popover-section");
            __builder.OpenElement(142, "label");
            __builder.AddAttribute(143, "class", "popover-label");
            __builder.AddContent(144, Loc["SensorStatus"]);
            __builder.CloseElement();
            __builder.AddMarkupContent(145, "\r\n                            ");
            __builder.OpenComponent<_SearchableSelect>(146);
            __builder.AddComponentParameter(147, "Value", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(selectedStatus));
            __builder.AddComponentParameter(148, "ValueChanged", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<string>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, OnStatusValueSelected)));
            __builder.AddComponentParameter(149, "Options", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Collections.Generic.List<_SearchableSelect.SelectOption>>(statusSelectOptions));
            __builder.AddComponentParameter(150, "Placeholder", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(Loc["AllStatus"]));
            __builder.CloseComponent();
            __builder.CloseElement();
            // The reset button appears only when there is something to reset, under the same
            // condition as the toolbar dot.
            if (hasActiveMoreFilters)
            {
                __builder.OpenElement(151, "button");
                __builder.AddAttribute(152, "class", "popover-reset-btn");
                __builder.AddAttribute(153, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ResetMoreFilters));
                __builder.AddMarkupContent(154, "<span class=\"material-symbols-outlined\">restart_alt</span> ");
                __builder.AddContent(155, Loc["ResetFilters"]);
                __builder.CloseElement();
            }
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        // Picks among three states: the loading message while a fetch runs and nothing is shown,
        // the no-results message when filters or an empty fetch leave no sensors, and otherwise
        // the card grid.
        if (isLoading && filteredSensors.Count == 0)
        {
            __builder.OpenElement(156, "div");
            __builder.AddAttribute(157, "class", "wall-empty-state");
            __builder.AddMarkupContent(158, "\r\n            ⏳ ");
            __builder.AddContent(159, Loc["FetchingData"]);
            __builder.CloseElement();
        }
        else if (filteredSensors.Count == 0)
        {
            __builder.OpenElement(160, "div");
            __builder.AddAttribute(161, "class", "wall-empty-state");
            __builder.AddContent(162, Loc["NoSensorsFound"]);
            __builder.CloseElement();
        }
        else
        {
            __builder.OpenElement(163, "div");
            __builder.AddAttribute(164, "class", "elriria-grid density-" + gridDensity);
            // Each card computes its metric info and sparkline at render time from the current
            // selectedMetric, so changing the metric redraws every card without any stored
            // per-card state.
            foreach (var sensor in filteredSensors)
            {
                var metricInfo = GetCardMetricInfo(sensor);
                __builder.OpenElement(165, "div");
                __builder.AddAttribute(166, "class", "elriria-card " + GetCardStatusClass(sensor));
                // The lambda captures this iteration's sensor, so each card navigates to its own
                // detail route.
                __builder.AddAttribute(167, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => NavigateToSensorDetail(sensor.Id)));
                __builder.AddMarkupContent(168, "<div class=\"elriria-card-pillar\"></div>\r\n\r\n                    \r\n                    ");
                __builder.OpenElement(169, "div");
                __builder.AddAttribute(170, "class", "card-header-row");
                __builder.OpenElement(171, "div");
                __builder.OpenElement(172, "div");
                __builder.AddAttribute(173, "class", "sensor-id-label");
                __builder.AddContent(174, Loc["SensorIdentifier"]);
                __builder.CloseElement();
                __builder.AddMarkupContent(175, "\r\n                            ");
                __builder.OpenElement(176, "h2");
                __builder.AddAttribute(177, "class", "sensor-name-title");
                __builder.AddAttribute(178, "title", sensor.Name);
                __builder.AddContent(179, sensor.Name);
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(180, "\r\n                        ");
                __builder.OpenElement(181, "div");
                __builder.AddAttribute(182, "style", "display: flex; align-items: center; gap: 6px;");
                // The person badge marks sensors whose ResponsibleUsernames include the logged-in
                // username, using the same case-insensitive test as the "my" scope.
                if (IsAssignedToCurrentUser(sensor))
                {
                    __builder.OpenElement(183, "span");
                    __builder.AddAttribute(184, "class", "assigned-my-badge");
                    __builder.AddAttribute(185, "title", Loc["AssignedToYou"]);
                    __builder.AddMarkupContent(186, "<span class=\"material-symbols-outlined\" style=\"font-size: 13px;\">person</span>");
                    __builder.CloseElement();
                }
                __builder.OpenElement(187, "div");
                __builder.AddAttribute(188, "class", "capsule-badge " + sensor.StatusBadgeClass);
                __builder.AddMarkupContent(189, "<span class=\"badge-dot\"></span>\r\n                                ");
                __builder.OpenElement(190, "span");
                __builder.AddContent(191, sensor.StatusText);
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(192, "\r\n\r\n                    \r\n                    ");
                __builder.OpenElement(193, "div");
                __builder.AddAttribute(194, "class", "trend-section");
                __builder.OpenElement(195, "div");
                __builder.AddAttribute(196, "class", "trend-header");
                __builder.OpenElement(197, "span");
                __builder.AddContent(198, Loc["PrecisionTrend"]);
                __builder.CloseElement();
                __builder.AddMarkupContent(199, "\r\n                            ");
                __builder.OpenElement(200, "span");
                __builder.AddAttribute(201, "class", "trend-live-tag");
                __builder.AddContent(202, Loc["LiveSignal"]);
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(203, "\r\n                        ");
                __builder.OpenElement(204, "div");
                __builder.AddAttribute(205, "class", "sparkline-box");
                __builder.OpenElement(206, "svg");
                __builder.AddAttribute(207, "class", "sparkline-svg");
                __builder.AddAttribute(208, "viewBox", "0 0 400 60");
                __builder.OpenElement(209, "defs");
                __builder.OpenElement(210, "linearGradient");
                // SVG ids are global to the page, so the gradient id includes the sensor Id.
                // Otherwise the fill url on every card would resolve to the first card's gradient.
                __builder.AddAttribute(211, "id", "sparkline-fill-" + sensor.Id.ToString());
                __builder.AddAttribute(212, "x1", "0");
                __builder.AddAttribute(213, "x2", "0");
                __builder.AddAttribute(214, "y1", "0");
                __builder.AddAttribute(215, "y2", "1");
                __builder.OpenElement(216, "stop");
                __builder.AddAttribute(217, "offset", "0%");
                // The gradient runs from the status color at 0.1 opacity at the top to fully
                // transparent at the bottom, under the line.
                __builder.AddAttribute(218, "stop-color", GetSparklineColor(sensor));
                __builder.AddAttribute(219, "stop-opacity", "0.1");
                __builder.CloseElement();
                __builder.AddMarkupContent(220, "\r\n                                        ");
                __builder.OpenElement(221, "stop");
                __builder.AddAttribute(222, "offset", "100%");
                __builder.AddAttribute(223, "stop-color", GetSparklineColor(sensor));
                __builder.AddAttribute(224, "stop-opacity", "0");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                // The path data is built once per card, and the same result feeds the line path,
                // the filled area and the end-point dot.
                var sparkline = BuildSparklineData(sensor);
                __builder.OpenElement(225, "path");
                __builder.AddAttribute(226, "d", sparkline.LinePath);
                __builder.AddAttribute(227, "fill", "none");
                __builder.AddAttribute(228, "stroke", GetSparklineColor(sensor));
                __builder.AddAttribute(229, "stroke-width", "2");
                __builder.AddAttribute(230, "stroke-linecap", "round");
                __builder.CloseElement();
                __builder.AddMarkupContent(231, "\r\n                                ");
                __builder.OpenElement(232, "path");
                __builder.AddAttribute(233, "d", sparkline.FillPath);
                // The area path points at this card's own gradient through the same
                // sensor-specific id declared above.
                __builder.AddAttribute(234, "fill", "url(#sparkline-fill-" + sensor.Id.ToString() + ")");
                __builder.CloseElement();
                __builder.AddMarkupContent(235, "\r\n                                ");
                // The dot sits at x = 400, the right edge of the 400-wide viewBox, which is where
                // both sparkline builders end their line, so it marks the latest point.
                __builder.OpenElement(236, "circle");
                __builder.AddAttribute(237, "cx", "400");
                // Formatted with the invariant culture so the decimal separator is always a point.
                // A comma from a culture such as de-DE would not parse as an SVG coordinate.
                __builder.AddAttribute(238, "cy", sparkline.LastY.ToString(System.Globalization.CultureInfo.InvariantCulture));
                __builder.AddAttribute(239, "r", "3");
                __builder.AddAttribute(240, "fill", GetSparklineColor(sensor));
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(241, "\r\n\r\n                    \r\n                    ");
                __builder.OpenElement(242, "div");
                __builder.AddAttribute(243, "class", "card-footer-grid");
                __builder.OpenElement(244, "div");
                __builder.OpenElement(245, "div");
                __builder.AddAttribute(246, "class", "footer-col-title");
                __builder.AddContent(247, metricInfo.Title);
                __builder.CloseElement();
                __builder.AddMarkupContent(248, "\r\n                            ");
                __builder.OpenElement(249, "div");
                __builder.AddAttribute(250, "class", "footer-val");
                __builder.OpenElement(251, "span");
                __builder.AddAttribute(252, "class", "material-symbols-outlined");
                __builder.AddContent(253, metricInfo.Icon);
                __builder.CloseElement();
                __builder.AddMarkupContent(254, "\r\n                                ");
                __builder.OpenElement(255, "span");
                // The value text comes from GetCardMetricInfo, for example "23.5 °C", or "-- °C"
                // when the chosen metric has no reading.
                __builder.AddContent(256, metricInfo.FormattedValue);
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(257, "\r\n                        ");
                __builder.OpenElement(258, "div");
                __builder.AddAttribute(259, "class", "footer-col-right");
                __builder.OpenElement(260, "div");
                __builder.AddAttribute(261, "class", "footer-col-title");
                __builder.AddContent(262, Loc["Connectivity"]);
                __builder.CloseElement();
                __builder.AddMarkupContent(263, "\r\n                            ");
                __builder.OpenElement(264, "div");
                __builder.AddAttribute(265, "class", "footer-val footer-val-right");
                __builder.OpenElement(266, "span");
                __builder.AddContent(267, sensor.FormattedLastUpdate);
                __builder.CloseElement();
                __builder.AddMarkupContent(268, "\r\n                                ");
                __builder.OpenElement(269, "span");
                __builder.AddAttribute(270, "class", "footer-unit-ago");
                __builder.AddContent(271, Loc["Ago"]);
                __builder.CloseElement();
                __builder.AddMarkupContent(272, "\r\n                                ");
                __builder.AddMarkupContent(273, "<span class=\"material-symbols-outlined\">sync</span>");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(274, "\r\n\r\n                    \r\n                    <div class=\"card-decorative-circle\"></div>");
                __builder.CloseElement();
            }
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.AddMarkupContent(275, "\r\n\r\n\r\n");
        // The panel receives the scoped notification list and unread count. Its callbacks forward
        // to NotificationService, and its visibility is controlled by showNotificationPanel.
        __builder.OpenComponent<_NotificationPanel>(276);
        __builder.AddComponentParameter(277, "IsVisible", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(showNotificationPanel));
        __builder.AddComponentParameter(278, "Notifications", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Collections.Generic.IReadOnlyList<ElriRia.SensorTerminal.Models.NotificationItem>>(DisplayedNotifications));
        __builder.AddComponentParameter(279, "UnreadCount", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Int32>(DisplayedUnreadCount));
        __builder.AddComponentParameter(280, "OnClose", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, ToggleNotificationPanel)));
        __builder.AddComponentParameter(281, "OnMarkRead", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<System.Guid>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<System.Guid>(this, HandleMarkRead)));
        __builder.AddComponentParameter(282, "OnMarkAllRead", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, HandleMarkAllRead)));
        __builder.AddComponentParameter(283, "OnClearAll", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, HandleClearAll)));
        __builder.CloseComponent();
        __builder.AddMarkupContent(284, "\r\n\r\n\r\n");
        // The settings modal gets the current density and loading flag. Density changes go through
        // SetDensity, which persists them, and a refresh request runs HandleManualRefresh, which
        // also closes the modal.
        __builder.OpenComponent<_SettingsModal>(285);
        __builder.AddComponentParameter(286, "IsVisible", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(showSettingsModal));
        __builder.AddComponentParameter(287, "IsLoading", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(isLoading));
        __builder.AddComponentParameter(288, "GridDensity", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.String>(gridDensity));
        __builder.AddComponentParameter(289, "OnDensityChanged", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<System.String>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<System.String>(this, SetDensity)));
        __builder.AddComponentParameter(290, "OnClose", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, ToggleSettingsModal)));
        __builder.AddComponentParameter(291, "OnRefresh", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, HandleManualRefresh)));
        __builder.CloseComponent();
        // When the trial has expired, a fixed full-screen overlay with a very high z-index covers
        // the page and blocks the grid until enrollment succeeds. The overlay is redrawn when
        // TerminalService raises OnStatusChanged or after an activation attempt.
        if (TerminalService.IsTrialExpired)
        {
            __builder.OpenElement(292, "div");
            __builder.AddAttribute(293, "style", "position: fixed; inset: 0; z-index: 9999; backdrop-filter: blur(20px); -webkit-backdrop-filter: blur(20px); background: rgba(15, 23, 42, 0.88); display: flex; align-items: center; justify-content: center; padding: 20px;");
            __builder.OpenElement(294, "div");
            __builder.AddAttribute(295, "style", "background: #1e293b; border: 1px solid #334155; border-radius: 24px; max-width: 480px; width: 100%; padding: 36px 30px; text-align: center; box-shadow: 0 25px 50px -12px rgba(0, 0, 0, 0.8);");
            __builder.AddMarkupContent(296, "<div style=\"width: 64px; height: 64px; border-radius: 20px; background: rgba(245, 158, 11, 0.15); color: #fbbf24; border: 1px solid rgba(245, 158, 11, 0.3); display: flex; align-items: center; justify-content: center; margin: 0 auto 18px auto;\"><span class=\"material-symbols-outlined\" style=\"font-size: 34px;\">lock_clock</span></div>\r\n\r\n            ");
            __builder.AddMarkupContent(297, "<h2 style=\"font-size: 20px; font-weight: 800; color: #fff; margin-bottom: 6px; letter-spacing: -0.5px;\">3-Day\r\n                Trial Period Expired</h2>\r\n            ");
            __builder.AddMarkupContent(298, "<p style=\"font-size: 12px; color: #94a3b8; line-height: 1.5; margin-bottom: 22px;\">\r\n                This display terminal has completed its 3-day evaluation period. Enter your 7-character Enterprise Pairing\r\n                Code to authorize this screen.\r\n            </p>\r\n\r\n            ");
            __builder.OpenElement(299, "form");
            // Submitting the form, by button or by Enter, runs HandleLockoutActivate with whatever
            // lockoutPairingCode currently holds.
            __builder.AddAttribute(300, "onsubmit", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::System.EventArgs>(this, HandleLockoutActivate));
            __builder.AddAttribute(301, "style", "margin-bottom: 16px;");
            __builder.OpenElement(302, "div");
            __builder.AddAttribute(303, "style", "margin-bottom: 12px;");
            __builder.OpenElement(304, "input");
            __builder.AddAttribute(305, "type", "text");
            __builder.AddAttribute(306, "style", "width: 100%; background: #0f172a; border: 1.5px solid #0284c7; color: #fff; font-family: monospace; font-weight: 800; text-align: center; padding: 10px 14px; border-radius: 12px; font-size: 18px; letter-spacing: 4px; text-transform: uppercase;");
            __builder.AddAttribute(307, "maxlength", "8");
            __builder.AddAttribute(308, "placeholder", "e.g. 7K9P2XY");
            __builder.AddAttribute(309, "autofocus", true);
            __builder.AddAttribute(310, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(lockoutPairingCode));
            // A two-way binding on the change event writes the input into lockoutPairingCode. The
            // field updates when the input commits its value, not on each keystroke.
            __builder.AddAttribute(311, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => lockoutPairingCode = __value, lockoutPairingCode));
            __builder.SetUpdatesAttributeName("value");
            __builder.CloseElement();
            __builder.CloseElement();
            if (!string.IsNullOrEmpty(lockoutError))
            {
                __builder.OpenElement(312, "div");
                __builder.AddAttribute(313, "style", "font-size: 11px; color: #f87171; margin-bottom: 12px; line-height: 1.4;");
                __builder.AddContent(314, lockoutError);
                __builder.CloseElement();
            }
            __builder.OpenElement(315, "button");
            __builder.AddAttribute(316, "type", "submit");
            __builder.AddAttribute(317, "class", "btn-terminal-primary");
            __builder.AddAttribute(318, "style", "width: 100%; padding: 12px; border-radius: 12px; font-weight: 800; font-size: 13px;");
            // Disabling the button while activation runs keeps repeated clicks from starting
            // overlapping enrollment calls.
            __builder.AddAttribute(319, "disabled", isLockoutActivating);
            if (isLockoutActivating)
            {
                __builder.AddMarkupContent(320, "<span class=\"material-symbols-outlined animate-spin\" style=\"font-size: 16px;\">progress_activity</span>\r\n                        ");
                __builder.AddMarkupContent(321, "<span>ACTIVATING LICENSE...</span>");
            }
            else
            {
                __builder.AddMarkupContent(322, "<span class=\"material-symbols-outlined\" style=\"font-size: 16px;\">verified</span>\r\n                        ");
                __builder.AddMarkupContent(323, "<span>ACTIVATE SCREEN NOW</span>");
            }
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(324, "\r\n\r\n            ");
            __builder.OpenElement(325, "div");
            __builder.AddAttribute(326, "style", "display: flex; justify-content: space-between; align-items: center; font-size: 11px; color: #64748b; padding-top: 14px; border-top: 1px solid rgba(255,255,255,0.08);");
            __builder.OpenElement(327, "span");
            __builder.AddContent(328, "UID: ");
            // Shows at most the first 10 characters of the terminal UID followed by "...", so a
            // 16-character UID shows 10 characters and the ellipsis. Shorter UIDs are shown whole.
            __builder.AddContent(329, TerminalService.TerminalUid.Length > 10 ? TerminalService.TerminalUid.Substring(0, 10) + "..." : TerminalService.TerminalUid);
            __builder.CloseElement();
            __builder.AddMarkupContent(330, "\r\n                ");
            __builder.OpenElement(331, "button");
            __builder.AddAttribute(332, "type", "button");
            __builder.AddAttribute(333, "style", "background: none; border: none; color: #94a3b8; cursor: pointer; text-decoration: underline;");
            // Gives a way out of the lockout by signing out and going to the login route.
            __builder.AddAttribute(334, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, Logout));
            __builder.AddMarkupContent(335, "\r\n                    Sign Out\r\n                ");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
        }
    }

    // Helper classes mapping
    private record MetricDisplayInfo(string Title, string Icon, string FormattedValue);
    /// <summary>
    /// Small immutable result types: one holds a card's footer title, icon and value text, the
    /// other holds the line path, the closed fill path and the y of the last point for the end dot.
    /// </summary>
    private record SparklineData(string LinePath, string FillPath, double LastY);

    /// <summary>
    /// Temperature counts as a default metric because "all" already shows Temperature on cards. So
    /// selecting Temperature alone does not light the dot, while any other metric, status or
    /// assignment choice does.
    /// </summary>
    private bool hasActiveMoreFilters => (selectedMetric != "all" && selectedMetric != "Temperature") || selectedStatus != "all" || selectedAssignment != "all";

    /// <summary>
    /// Shared by the toolbar button, the backdrop and the close button, so any of them opens or
    /// closes the popover.
    /// </summary>
    private void ToggleFilterMenu() => showFilterMenu = !showFilterMenu;

    /// <summary>
    /// Resets only the popover filters (metric, status and assignment). Search, location and group
    /// stay as they are, and the grid is re-filtered right away.
    /// </summary>
    private void ResetMoreFilters()
    {
        selectedMetric = "all";
        selectedStatus = "all";
        selectedAssignment = "all";
        ApplyFilters();
    }
    /// <summary>
    /// Holds "all" or "my". "my" limits the grid, the alert evaluation and the notification list to
    /// sensors assigned to the logged-in user.
    /// </summary>
    private string selectedAssignment = "all";

    /// <summary>
    /// Recounted over the full sensor list on each access, and shown in the "my" option label.
    /// </summary>
    private int myAssignedCount => allSensors.Count(s => IsAssignedToCurrentUser(s));

    /// <summary>
    /// A sensor counts as the user's when any name in ResponsibleUsernames equals
    /// AuthService.Username, ignoring case. A null list never matches.
    /// </summary>
    private bool IsAssignedToCurrentUser(SensorModel s)
        => s.ResponsibleUsernames != null && s.ResponsibleUsernames.Any(u => string.Equals(u, AuthService.Username, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Under the "my" scope it keeps only notifications whose SensorId is among the assigned
    /// sensors in the current allSensors. Otherwise it returns the service's list as is.
    /// </summary>
    private IReadOnlyList<NotificationItem> DisplayedNotifications
    {
        get
        {
            if (selectedAssignment == "my")
            {
                // The assigned sensor ids go into a HashSet so each notification lookup costs
                // constant time instead of a scan of all sensors.
                var myIds = allSensors.Where(s => IsAssignedToCurrentUser(s)).Select(s => s.Id).ToHashSet();
                return NotificationService.Notifications.Where(n => myIds.Contains(n.SensorId)).ToList();
            }
            return NotificationService.Notifications;
        }
    }

    /// <summary>
    /// Computed on each access from DisplayedNotifications, so it always follows the current
    /// assignment scope and read states.
    /// </summary>
    private int DisplayedUnreadCount => DisplayedNotifications.Count(n => !n.IsRead);

    /// <summary>
    /// Rebuilt on each render so the label count stays current. For example, it shows "(3)" when
    /// three sensors list the user.
    /// </summary>
    private List<_SearchableSelect.SelectOption> assignmentSelectOptions => new()
    {
        new("all", $"🌐 {Loc["AllSensors"]}"),
        new("my",  $"👤 {Loc["MyAssigned"]} ({myAssignedCount})")
    };
    /// <summary>
    /// The option keys must match the metric tab Keys and the history MetricKey values, ignoring
    /// case, because filtering, card display and sparklines all look metrics up by this string.
    /// </summary>
    private List<_SearchableSelect.SelectOption> metricSelectOptions => new()
    {
        new("all", "All Metrics"),
        new("Temperature", "🌡️ Temperature (°C)"),
        new("Humidity", "💧 Humidity (%)"),
        new("Co2", "☁️ CO₂ (ppm)"),
        new("Pm25", "🌫️ PM2.5 (μg/m³)"),
        new("Pm10", "🌫️ PM10 (μg/m³)"),
        new("Battery", "🔋 Battery (%)"),
        new("Tvoc", "🧪 TVOC (mg/m³)"),
        new("Formaldehyde", "🧪 Formaldehyde (mg/m³)")
    };

    /// <summary>
    /// Chooses which metric a card shows. It tries the selected metric, with "all" or blank meaning
    /// Temperature, then Temperature, then Humidity, then the sensor's first tab. Only when the
    /// sensor has no tabs does it fall back to the sensor's own formatted temperature.
    /// </summary>
    private MetricDisplayInfo GetCardMetricInfo(SensorModel sensor)
    {
        var tabs = sensor.GetAvailableMetricTabs();
        string targetKey = string.IsNullOrWhiteSpace(selectedMetric) || selectedMetric == "all"
            ? "Temperature" // Default preference
            : selectedMetric;

        // Keys are compared ignoring case, so "co2" and "Co2" both select the same tab.
        var tab = tabs.FirstOrDefault(t => string.Equals(t.Key, targetKey, StringComparison.OrdinalIgnoreCase));
        
        // Fallback to Temperature, Humidity, or first available if target not present
        if (tab == null)
        {
            // Reached when the sensor lacks the target metric, for example a CO₂ filter with a
            // sensor that only reports temperature. The card then still shows a value instead of a
            // blank.
            tab = tabs.FirstOrDefault(t => string.Equals(t.Key, "Temperature", StringComparison.OrdinalIgnoreCase))
               ?? tabs.FirstOrDefault(t => string.Equals(t.Key, "Humidity", StringComparison.OrdinalIgnoreCase))
               ?? tabs.FirstOrDefault();
        }

        if (tab != null)
        {
            // A present value is shown with one decimal, so 23.456 with unit "°C" gives "23.5 °C".
            // A missing value gives "-- °C". Trim removes the trailing space when the unit is
            // empty.
            string formatted = tab.Value.HasValue ? $"{tab.Value.Value:F1} {tab.Unit}".Trim() : ("-- " + tab.Unit).Trim();
            return new MetricDisplayInfo(tab.Name, tab.Icon, formatted);
        }

        return new MetricDisplayInfo("Temperature", "thermostat", sensor.FormattedTemperature);
    }

    /// <summary>
    /// Draws real history only when the sensor has more than one history point for the target
    /// metric. With fewer, it returns a fixed-shape curve, because a line needs at least two points
    /// and the x spacing divides by count - 1.
    /// </summary>
    private SparklineData BuildSparklineData(SensorModel sensor)
    {
        var histories = sensor.HistoryPoints;
        string targetMetric = string.IsNullOrWhiteSpace(selectedMetric) || selectedMetric == "all" ? "Temperature" : selectedMetric;

        // The overall count check skips the filtering work when no history can qualify.
        if (histories != null && histories.Count > 1)
        {
            // Keeps only points for the target metric, ordered by recorded time, so the line runs
            // left to right from oldest to newest.
            var filtered = histories
                .Where(h => string.Equals(h.MetricKey, targetMetric, StringComparison.OrdinalIgnoreCase))
                .OrderBy(h => h.RecordUTCTime)
                .ToList();

            if (filtered.Count > 1)
            {
                return BuildRealSparkline(filtered);
            }
        }

        // The fallback is seeded with name plus metric, so each sensor and metric pair gets its
        // own curve rather than all cards sharing one.
        return BuildFallbackSparkline(sensor.Name + targetMetric);
    }

    // Grid Density Controls
    private void SetDensity(string d)
    {
        // The new density is applied in memory first. If saving the preference throws, the
        // exception is swallowed and the density still holds for this session.
        gridDensity = d;
        try { Microsoft.Maui.Storage.Preferences.Set("grid_density", d); } catch { }
    }

    /// <summary>
    /// Status tallies over the full list feed the status option labels. Both high and low
    /// temperature warnings count as alerts, matching the "alert" filter.
    /// </summary>
    private int normalCount => allSensors.Count(s => s.Status == SensorStatus.Normal);
    private int alertCount => allSensors.Count(s => s.Status == SensorStatus.HighTempWarning || s.Status == SensorStatus.LowTempWarning);
    private int offlineCount => allSensors.Count(s => s.Status == SensorStatus.Offline);
    /// <summary>
    /// Recomputed on each access from allSensors, so the dropdown follows every refresh.
    /// </summary>
    private List<string> distinctLocations => GetDistinctLocationNames();
    /// <summary>
    /// When any sensor has a blank location, the location dropdown gets an "unassigned" option.
    /// </summary>
    private bool hasUnassignedLocation => allSensors.Any(s => string.IsNullOrWhiteSpace(s.LocationName));
    private List<string> distinctGroups => GetDistinctGroupNames();
    private bool hasUnassignedGroup => allSensors.Any(s => s.GroupNames == null || s.GroupNames.Count == 0);

    /// <summary>
    /// Blank names are dropped and duplicates removed with exact, case-sensitive matching, then
    /// sorted with the default string comparer, which follows the current culture.
    /// </summary>
    private List<string> GetDistinctLocationNames()
        => allSensors.Where(s => !string.IsNullOrWhiteSpace(s.LocationName))
                     .Select(s => s.LocationName!).Distinct().OrderBy(l => l).ToList();

    /// <summary>
    /// Flattens every sensor's GroupNames into one list of non-blank names, removes duplicates and
    /// sorts them. A sensor in several groups contributes each of its groups.
    /// </summary>
    private List<string> GetDistinctGroupNames()
        => allSensors.Where(s => s.GroupNames != null)
                     .SelectMany(s => s.GroupNames!).Where(g => !string.IsNullOrWhiteSpace(g)).Distinct().OrderBy(g => g).ToList();

    /// <summary>
    /// Runs the access checks before anything else, so a redirected page never subscribes to events
    /// or starts the timer.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        // A blocked terminal always goes to the pending-approval route, whatever the login state.
        if (TerminalService.IsBlocked)
        {
            NavManager.NavigateTo("/pending-approval", replace: true);
            return;
        }

        // Access needs either an approved terminal or a logged-in user. Without both, an enrolled
        // terminal waits at pending approval and an unenrolled one goes to login. replace: true
        // keeps this page out of browser history.
        if (!TerminalService.IsApproved && !AuthService.IsLoggedIn)
        {
            if (TerminalService.IsEnrolled)
                NavManager.NavigateTo("/pending-approval", replace: true);
            else
                NavManager.NavigateTo("/login", replace: true);
            return;
        }

        // Apply kiosk-assigned location as the default location filter
        if (!string.IsNullOrWhiteSpace(TerminalService.AssignedLocationName))
            selectedLocation = TerminalService.AssignedLocationName!;

        // Restores the saved density, defaulting to "comfortable". If reading the preference
        // throws, the field keeps its initial value.
        try { gridDensity = Microsoft.Maui.Storage.Preferences.Get("grid_density", "comfortable"); } catch { }

        // The same handler serves terminal status and theme changes. Both must be removed in
        // Dispose, or the services keep calling into a disposed page.
        TerminalService.OnStatusChanged += HandleTerminalStatusChanged;
        ThemeService.OnThemeChanged += HandleTerminalStatusChanged;
        Lang.OnLanguageChanged += HandleLanguageChanged;

        // The first fetch is awaited before the timer starts, so the first timed refresh comes one
        // full interval after the initial load.
        await RefreshSensors();
        StartKioskAutoRefreshTimer();
    }

    /// <summary>
    /// Both toggles only flip a flag. The event callback that invokes them triggers the re-render.
    /// </summary>
    private void ToggleSettingsModal() => showSettingsModal = !showSettingsModal;
    private void ToggleNotificationPanel() => showNotificationPanel = !showNotificationPanel;

    /// <summary>
    /// Notification actions forward directly to NotificationService. The panel reflects them
    /// through DisplayedNotifications on the next render.
    /// </summary>
    private void HandleMarkRead(Guid id) => NotificationService.MarkAsRead(id);
    private void HandleMarkAllRead() => NotificationService.MarkAllAsRead();
    private void HandleClearAll() => NotificationService.ClearAll();

    /// <summary>
    /// Closes the settings modal only after the fetch finishes, so the modal's loading state stays
    /// visible during the refresh.
    /// </summary>
    private async Task HandleManualRefresh()
    {
        await RefreshSensors();
        showSettingsModal = false;
    }

    private void StartKioskAutoRefreshTimer()
    {
        // The interval is clamped to at least 3 seconds, so a configured 0 or 1 still refreshes
        // every 3 seconds.
        int intervalSec = Math.Max(3, TerminalService.RefreshIntervalSeconds);
        // The callback runs on a thread-pool thread, so the work is moved onto the component's
        // dispatcher with InvokeAsync before any component state is touched.
        kioskAutoRefreshTimer = new System.Threading.Timer(async _ =>
        {
            await InvokeAsync(async () =>
            {
                await RefreshSensors();
                // An explicit StateHasChanged is needed because a timer tick is not a UI event, so
                // nothing else would re-render the grid.
                StateHasChanged();
            });
        }, null, TimeSpan.FromSeconds(intervalSec), TimeSpan.FromSeconds(intervalSec));
    }

    /// <summary>
    /// The order matters. Sensors are replaced first, then alerts are evaluated against the new
    /// readings, then the visible list is rebuilt from them.
    /// </summary>
    private async Task RefreshSensors()
    {
        // On the first load this flag is visible, because Blazor renders when OnInitializedAsync
        // first yields at the awaited fetch.
        isLoading = true;
        allSensors = await SensorService.GetSensorsAsync();
        EvaluateNotifications();
        ApplyFilters();
        isLoading = false;
    }

    /// <summary>
    /// Under the "my" scope only the user's assigned sensors are passed for alert evaluation.
    /// Otherwise the whole list is passed.
    /// </summary>
    private void EvaluateNotifications()
    {
        var toEvaluate = selectedAssignment == "my"
            ? allSensors.Where(s => IsAssignedToCurrentUser(s)).ToList()
            : allSensors;
        NotificationService.EvaluateAlerts(toEvaluate);
    }

    /// <summary>
    /// A null event value becomes an empty query, and an empty query matches every sensor.
    /// </summary>
    private void OnSearchInput(ChangeEventArgs e)
    {
        searchQuery = e.Value?.ToString() ?? "";
        ApplyFilters();
    }

    /// <summary>
    /// The list is built as "all" first, then each distinct location sorted, then "unassigned" last
    /// when any sensor has a blank location.
    /// </summary>
    private List<_SearchableSelect.SelectOption> locationSelectOptions
    {
        get
        {
            var opts = new List<_SearchableSelect.SelectOption>
            {
                new("all", Loc["AllLocations"])
            };
            foreach (var loc in distinctLocations)
                opts.Add(new(loc, loc));
            if (hasUnassignedLocation)
                opts.Add(new("unassigned", "Unassigned Location"));
            return opts;
        }
    }

    /// <summary>
    /// Same layout as the location options: "all", the sorted distinct group names, then
    /// "unassigned" when some sensor has no groups.
    /// </summary>
    private List<_SearchableSelect.SelectOption> groupSelectOptions
    {
        get
        {
            var opts = new List<_SearchableSelect.SelectOption>
            {
                new("all", Loc["AllGroups"])
            };
            foreach (var grp in distinctGroups)
                opts.Add(new(grp, grp));
            if (hasUnassignedGroup)
                opts.Add(new("unassigned", "Unassigned Group"));
            return opts;
        }
    }

    /// <summary>
    /// Each status label carries its count from the full sensor list, so the counts do not shrink
    /// as other filters narrow the grid.
    /// </summary>
    private List<_SearchableSelect.SelectOption> statusSelectOptions => new()
    {
        new("all", Loc["AllStatus"]),
        new("normal", $"{Loc["StatusNormal"]} ({normalCount})"),
        new("alert", $"{Loc["StatusHighWarning"]} ({alertCount})"),
        new("offline", $"{Loc["StatusDisconnected"]} ({offlineCount})")
    };

    /// <summary>
    /// Each selection handler stores the chosen option key and re-filters at once.
    /// </summary>
    private void OnLocationValueSelected(string val)
    {
        selectedLocation = val;
        ApplyFilters();
    }

    private void OnGroupValueSelected(string val)
    {
        selectedGroup = val;
        ApplyFilters();
    }

    private void OnStatusValueSelected(string val)
    {
        selectedStatus = val;
        ApplyFilters();
    }

    private void OnMetricValueSelected(string val)
    {
        selectedMetric = val;
        ApplyFilters();
    }

    /// <summary>
    /// Changing the scope also re-runs alert evaluation, so notifications are produced for the
    /// newly selected set of sensors before the grid is filtered.
    /// </summary>
    private void OnAssignmentValueSelected(string val)
    {
        selectedAssignment = val;
        EvaluateNotifications();
        ApplyFilters();
    }

    /// <summary>
    /// The query is trimmed and lower-cased once here and passed in, instead of being normalized
    /// again for every sensor. For example, " Lab " becomes "lab".
    /// </summary>
    private void ApplyFilters()
    {
        string q = searchQuery.Trim().ToLowerInvariant();

        // A sensor must pass all six predicates to be shown. The result is ordered by Name with
        // the default comparer, so card order stays stable across refreshes.
        filteredSensors = allSensors.Where(s =>
            MatchesSearch(s, q) &&
            MatchesLocation(s) &&
            MatchesGroup(s) &&
            MatchesStatus(s) &&
            MatchesMetric(s) &&
            MatchesAssignment(s)
        ).OrderBy(s => s.Name).ToList();
    }

    /// <summary>
    /// Values other than "all" and "my" let every sensor through.
    /// </summary>
    private bool MatchesAssignment(SensorModel s)
    {
        if (selectedAssignment == "all") return true;
        if (selectedAssignment == "my") return IsAssignedToCurrentUser(s);
        return true;
    }

    /// <summary>
    /// With a specific metric selected, only sensors that have a tab for that key with a present
    /// value are shown. For example, "Co2" hides sensors reporting no CO₂ reading.
    /// </summary>
    private bool MatchesMetric(SensorModel s)
    {
        if (string.IsNullOrWhiteSpace(selectedMetric) || selectedMetric == "all")
            return true;
        return s.GetAvailableMetricTabs().Any(t => string.Equals(t.Key, selectedMetric, StringComparison.OrdinalIgnoreCase) && t.Value.HasValue);
    }

    /// <summary>
    /// A sensor matches when the lower-cased query appears in its name, MAC address or location
    /// name, or in the single GroupName field. The group dropdown, by contrast, uses the GroupNames
    /// list.
    /// </summary>
    private bool MatchesSearch(SensorModel s, string q)
        => string.IsNullOrEmpty(q)
           || s.Name.ToLowerInvariant().Contains(q)
           || s.MacAddress.ToLowerInvariant().Contains(q)
           || s.LocationName.ToLowerInvariant().Contains(q)
           || (!string.IsNullOrEmpty(s.GroupName) && s.GroupName.ToLowerInvariant().Contains(q));

    /// <summary>
    /// Named locations match by exact, case-sensitive equality. "unassigned" matches only blank or
    /// whitespace locations.
    /// </summary>
    private bool MatchesLocation(SensorModel s)
        => selectedLocation == "all" || (selectedLocation == "unassigned" && string.IsNullOrWhiteSpace(s.LocationName)) || s.LocationName == selectedLocation;

    /// <summary>
    /// A named group matches when the sensor's GroupNames list contains it exactly. "unassigned"
    /// matches a null or empty list.
    /// </summary>
    private bool MatchesGroup(SensorModel s)
    {
        if (selectedGroup == "all") return true;
        if (selectedGroup == "unassigned") return s.GroupNames == null || s.GroupNames.Count == 0;
        return s.GroupNames != null && s.GroupNames.Contains(selectedGroup);
    }

    /// <summary>
    /// Each status option matches only its own statuses, and "alert" covers both temperature
    /// warnings. Any other selected value matches nothing.
    /// </summary>
    private bool MatchesStatus(SensorModel s)
    {
        if (selectedStatus == "all") return true;
        if (selectedStatus == "normal" && s.Status == SensorStatus.Normal) return true;
        if (selectedStatus == "alert" && (s.Status == SensorStatus.LowTempWarning || s.Status == SensorStatus.HighTempWarning)) return true;
        if (selectedStatus == "offline" && s.Status == SensorStatus.Offline) return true;
        return false;
    }

    /// <summary>
    /// forceLoad: false keeps navigation inside the running app instead of reloading the page.
    /// </summary>
    private void NavigateToSensorDetail(Guid id)
    {
        NavManager.NavigateTo($"/sensor/{id}", forceLoad: false);
    }

    /// <summary>
    /// Each status maps to its own card class. Any status other than the three listed uses the
    /// normal styling.
    /// </summary>
    private static string GetCardStatusClass(SensorModel sensor)
    {
        return sensor.Status switch
        {
            SensorStatus.HighTempWarning => "status-hightemp",
            SensorStatus.LowTempWarning => "status-lowtemp",
            SensorStatus.Offline => "status-offline",
            _ => "status-normal"
        };
    }

    private static string GetSubStatusIcon(SensorModel sensor)
    {
        return sensor.Status switch
        {
            SensorStatus.HighTempWarning => "warning",
            SensorStatus.LowTempWarning => "warning",
            SensorStatus.Offline => "wifi_off",
            _ => "trending_flat"
        };
    }

    private static string GetSubStatusText(SensorModel sensor)
    {
        return sensor.Status switch
        {
            SensorStatus.HighTempWarning => "Outside threshold limit",
            SensorStatus.LowTempWarning => "Outside threshold limit",
            SensorStatus.Offline => "Sensor connection lost",
            _ => "Operating within range"
        };
    }

    /// <summary>
    /// Uses the same theme accents as the CSS variables, so a card's sparkline matches its status
    /// colors. Both warnings share the alert accent.
    /// </summary>
    private string GetSparklineColor(SensorModel sensor)
    {
        return sensor.Status switch
        {
            SensorStatus.HighTempWarning => ThemeService.AlertAccent,
            SensorStatus.LowTempWarning => ThemeService.AlertAccent,
            SensorStatus.Offline => ThemeService.OfflineAccent,
            _ => ThemeService.NormalAccent
        };
    }

    /// <summary>
    /// Takes at least two points in time order and returns an SVG path of straight segments, plus
    /// the last y for the end dot.
    /// </summary>
    private static SparklineData BuildRealSparkline(List<SensorHistoryPoint> histories)
    {
        var points = ComputeSparklinePoints(histories, histories.Count);
        // Coordinates are formatted with the invariant culture and one decimal, for example "M
        // 0.0,50.0 L 200.0,30.0 L 400.0,10.0".
        string line = "M " + string.Join(" L ", points.Select(p => FormattableString.Invariant($"{p.x:F1},{p.y:F1}")));
        // Closes the area by dropping to the bottom-right corner (400,60), crossing to the
        // bottom-left (0,60) and closing back to the start, so the gradient fills beneath the
        // line.
        string fill = line + " L 400,60 L 0,60 Z";
        return new SparklineData(line, fill, points.Last().y);
    }

    /// <summary>
    /// Spreads the points evenly across x from 0 to 400 and maps values into y from 50 (minimum) to
    /// 10 (maximum). With values 20, 22 and 24, x is 0, 200, 400 and y is 50, 30, 10.
    /// </summary>
    private static List<(double x, double y)> ComputeSparklinePoints(List<SensorHistoryPoint> histories, int count)
    {
        var pts = new List<(double, double)>();
        double minVal = histories.Min(h => h.Value);
        double maxVal = histories.Max(h => h.Value);
        double range = maxVal - minVal;

        for (int i = 0; i < count; i++)
        {
            // Divides by count - 1, so at least two points are required. The callers only pass
            // lists with more than one entry.
            double x = i * (400.0 / (count - 1));
            double val = histories[i].Value;
            // SVG y grows downward, so the larger values sit higher. When all values are equal the
            // range is zero and every point is placed at the middle height of 30, avoiding a
            // division by zero.
            double y = range > 0 ? 50 - (((val - minVal) / range) * 40) : 30;
            pts.Add((x, y));
        }
        return pts;
    }

    /// <summary>
    /// Draws a smooth wave seeded from the string instead of from real data, so cards without
    /// history still show a line that looks distinct per card.
    /// </summary>
    private static SparklineData BuildFallbackSparkline(string name)
    {
        // baseY falls between 30 and 49. The string hash differs between .NET process runs, so the
        // shape is stable only within one run.
        int baseY = 30 + (Math.Abs(name?.GetHashCode() ?? 0) % 20);
        // variance falls between 26 and 40. For example, a 16-character seed gives 16 % 15 = 1, so
        // variance is 39.
        int variance = 40 - ((name?.Length ?? 0) % 15);
        // One quadratic segment followed by smooth T continuations alternates between baseY and
        // variance every 80 units, ending at (400,32). That end point is why the returned last y
        // is 32.
        string line = $"M0,{baseY} Q40,{variance} 80,{baseY} T160,{variance} T240,{baseY} T320,{variance} T400,32";
        return new SparklineData(line, line + " V60 H0 Z", 32);
    }

    /// <summary>
    /// The blank-code check returns before any call is made. When the handler first awaits, Blazor
    /// renders, so the disabled spinner button shows during the enrollment call.
    /// </summary>
    private async Task HandleLockoutActivate()
    {
        if (string.IsNullOrWhiteSpace(lockoutPairingCode))
        {
            lockoutError = "Please enter your 7-character Enterprise Pairing Code.";
            return;
        }

        isLockoutActivating = true;
        lockoutError = "";

        // On failure the service's message is shown under the input. On success the overlay goes
        // away once IsTrialExpired reads false on the next render.
        var (success, message) = await TerminalService.EnrollWithPairingCodeAsync(lockoutPairingCode);

        isLockoutActivating = false;
        if (!success)
        {
            lockoutError = message;
        }
        else
        {
            StateHasChanged();
        }
    }

    /// <summary>
    /// Service events may fire off the component's dispatcher, so the work runs through
    /// InvokeAsync. A terminal that has become blocked is sent to pending approval; otherwise the
    /// page simply re-renders to pick up the new trial or theme state.
    /// </summary>
    private void HandleTerminalStatusChanged()
    {
        InvokeAsync(() =>
        {
            if (TerminalService.IsBlocked)
            {
                NavManager.NavigateTo("/pending-approval", replace: true);
            }
            else
            {
                StateHasChanged();
            }
        });
    }

    /// <summary>
    /// Re-renders on the dispatcher so every Loc lookup picks up the new language.
    /// </summary>
    private void HandleLanguageChanged() => InvokeAsync(StateHasChanged);

    /// <summary>
    /// Signs out through AuthService and replaces the current history entry with the login route,
    /// so going back does not return to this page.
    /// </summary>
    private void Logout()
    {
        AuthService.Logout();
        NavManager.NavigateTo("/login", replace: true);
    }

    /// <summary>
    /// Removing a handler that was never added does nothing, and the timer may be null, so this is
    /// also correct when OnInitializedAsync redirected early.
    /// </summary>
    public void Dispose()
    {
        TerminalService.OnStatusChanged -= HandleTerminalStatusChanged;
        ThemeService.OnThemeChanged -= HandleTerminalStatusChanged;
        Lang.OnLanguageChanged -= HandleLanguageChanged;
        kioskAutoRefreshTimer?.Dispose();
    }
}
