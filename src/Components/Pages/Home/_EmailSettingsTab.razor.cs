/*
 * Renders an email alert settings panel by building the Blazor render tree by hand, all driven by
 * one EmailAlertSettingsModel that EmailNotificationService loads when the component initializes.
 * Each control reads from and writes to that shared settings object. The master switch, Google
 * sign-in, Google disconnect and the Save button each pass the whole object to SaveSettings, so
 * unsaved edits to recipients, scope, cooldown or conditions are stored along with them. Google
 * sign-in goes through GoogleAuthService and stores the returned account email and tokens on the
 * model. The test button hands the current in-memory settings to SendTestEmailAsync. A few private
 * flags hold passing UI state (spinners, toast text, save confirmation), and none of them is
 * saved.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using ElriRia.SensorTerminal.Models;
using ElriRia.SensorTerminal.Services;
using ElriRia.SensorTerminal.Resources.Localization;

namespace ElriRia.SensorTerminal.Components.Pages.Home;

/// <summary>
/// Derives from ComponentBase and overrides BuildRenderTree instead of using markup, so every
/// element, attribute and handler is emitted through RenderTreeBuilder calls. There are no
/// [Parameter] properties, so all state comes from the injected services and the private fields
/// below.
/// </summary>
public class _EmailSettingsTab : ComponentBase
{
    /// <summary>
    /// Text is read through the indexer and .Value, which looks up each key such as "ActiveStatus"
    /// in the AppResources resources for the current UI culture at render time. A missing key
    /// yields the key name itself as the value.
    /// </summary>
    [Inject] private IStringLocalizer<AppResources> Loc { get; set; } = default!;
    /// <summary>
    /// Used only by HandleGoogleLogin, which forwards the client id and secret held on the settings
    /// model.
    /// </summary>
    [Inject] private GoogleAuthService GoogleAuth { get; set; } = default!;
    /// <summary>
    /// Both source and sink of the settings: LoadSettings fills the model in OnInitialized, four
    /// handlers call SaveSettings, and SendTestEmailAsync receives the live model, saved or not.
    /// </summary>
    [Inject] private EmailNotificationService EmailService { get; set; } = default!;

    /// <summary>
    /// The single shared state object for the panel. The initializer only covers the moment before
    /// OnInitialized replaces it with the loaded instance. Bindings change it in place, so it
    /// always holds what the user sees, whether or not it has been saved yet.
    /// </summary>
    private EmailAlertSettingsModel settings = new();

    /// <summary>
    /// True while a test send is being awaited. It disables the test button and swaps its icon and
    /// label for a spinner and the sending text.
    /// </summary>
    private bool isSendingTest = false;
    /// <summary>
    /// Only matters while testResultMessage is non-empty; it picks the toast's success or error
    /// class and icon.
    /// </summary>
    private bool isTestSuccess = false;
    /// <summary>
    /// An empty string hides the toast entirely, which is why HandleSendTestEmail clears it before
    /// sending.
    /// </summary>
    private string testResultMessage = string.Empty;
    /// <summary>
    /// Switches the save button's icon and label to a confirmation for the two seconds
    /// HandleSaveSettings waits.
    /// </summary>
    private bool isSavedFeedback = false;
    
    /// <summary>
    /// Set around the AuthenticateAsync await. It disables the sign-in button so this button cannot
    /// start a second sign-in while one is pending.
    /// </summary>
    private bool isAuthenticatingGoogle = false;
    /// <summary>
    /// Shown under the sign-in button only while the account is not connected and the string is
    /// non-empty. It is cleared at the start of each login attempt.
    /// </summary>
    private string googleAuthError = string.Empty;

    /// <summary>
    /// Each sequence number is a fixed literal tied to its call site, not a running counter, which
    /// is what lets Blazor's diff match frames between renders. Numbers inside the if/else branches
    /// are distinct, so switching branches is seen as removing one group of frames and inserting
    /// another. Every OpenElement must be matched by a CloseElement in the same branch, or later
    /// siblings would end up nested under the wrong parent.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Outermost wrapper. The last CloseElement in the method closes it, after the IsEnabled
        // block.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "email-settings-tab");

        // Master switch card
        builder.OpenElement(2, "div");
        // The active modifier is appended only when alerts are enabled. With IsEnabled false the
        // value is "email-master-card " with a trailing space, which browsers ignore in a class
        // list.
        builder.AddAttribute(3, "class", "email-master-card " + (settings.IsEnabled ? "active" : ""));
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "email-master-info");
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "email-master-icon " + (settings.IsEnabled ? "icon-active" : ""));
        builder.AddMarkupContent(8, "<span class=\"material-symbols-outlined text-[22px]\">mail</span>");
        builder.CloseElement();
        // Whitespace markup only reproduces the spacing between inline elements and carries no
        // data.
        builder.AddMarkupContent(9, "\n            ");
        builder.OpenElement(10, "div");
        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "flex items-center gap-2");
        builder.OpenElement(13, "h4");
        builder.AddAttribute(14, "class", "email-master-title");
        // Headings like this one come from the localizer. The grey subtitle and description texts
        // further down are written directly as markup, so they stay the same in every culture.
        builder.AddContent(15, Loc["AutomatedEmailDispatcher"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(16, "\n                    ");
        builder.OpenElement(17, "span");
        builder.AddAttribute(18, "class", "email-status-badge " + (settings.IsEnabled ? "badge-on" : "badge-off"));
        // The badge text and its badge-on/badge-off class both follow IsEnabled, so label and
        // colour change together on the same render.
        builder.AddContent(19, settings.IsEnabled ? Loc["ActiveStatus"].Value : Loc["DisabledStatus"].Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(20, "\n                ");
        builder.OpenElement(21, "p");
        builder.AddAttribute(22, "class", "email-master-desc");
        builder.AddContent(23, Loc["EmailDispatcherDesc"].Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(24, "\n        ");
        builder.OpenElement(25, "label");
        builder.AddAttribute(26, "class", "toggle-switch");
        builder.OpenElement(27, "input");
        builder.AddAttribute(28, "type", "checkbox");
        // Passed as a plain boolean attribute with no SetUpdatesAttributeName. The box is set from
        // this value on each render, and ToggleMasterEnabled is what writes the user's change back
        // into settings.
        builder.AddAttribute(29, "checked", settings.IsEnabled);
        // Unlike the fields below, which only change the in-memory model until Save is clicked,
        // this change is saved at once through ToggleMasterEnabled.
        builder.AddAttribute(30, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ToggleMasterEnabled));
        builder.CloseElement();
        // The slider span sits inside the same label as the input, so clicking the visible slider
        // toggles the hidden checkbox through the label.
        builder.AddMarkupContent(31, "\n            <span class=\"toggle-slider\"></span>");
        builder.CloseElement();
        builder.CloseElement();

        // Everything after the master card renders only while alerts are enabled. Turning the
        // switch off removes these sections from the tree but leaves their values on settings, so
        // they come back unchanged when it is switched on again.
        if (settings.IsEnabled)
        {
            // Sender account
            builder.OpenElement(32, "div");
            builder.AddAttribute(33, "class", "settings-section");
            builder.OpenElement(34, "div");
            builder.AddAttribute(35, "class", "settings-section-header");
            builder.OpenElement(36, "span");
            builder.AddAttribute(37, "class", "settings-section-title");
            builder.AddContent(38, Loc["SenderAccount"].Value);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(39, "\n\n            ");
            builder.OpenElement(40, "div");
            builder.AddAttribute(41, "class", "google-auth-box");
            // Chooses between the connected-account card and the sign-in card. This component
            // never assigns IsGoogleConnected itself; the login and disconnect handlers change
            // only the email, token and expiry values.
            if (settings.IsGoogleConnected)
            {
                builder.OpenElement(42, "div");
                builder.AddAttribute(43, "class", "google-connected-card");
                builder.OpenElement(44, "div");
                builder.AddAttribute(45, "class", "google-user-info");
                builder.AddMarkupContent(46, "<div class=\"google-avatar-icon\"><span class=\"material-symbols-outlined text-[24px]\">account_circle</span></div>\n                            ");
                builder.OpenElement(47, "div");
                builder.OpenElement(48, "div");
                builder.AddAttribute(49, "class", "flex items-center gap-2");
                builder.OpenElement(50, "span");
                builder.AddAttribute(51, "class", "google-email-address");
                // Shows the email that AuthenticateAsync returned on the last successful sign-in,
                // as stored on the model.
                builder.AddContent(52, settings.GoogleUserEmail);
                builder.CloseElement();
                builder.AddMarkupContent(53, "\n                                    ");
                builder.OpenElement(54, "span");
                builder.AddAttribute(55, "class", "badge-google-verified");
                builder.AddMarkupContent(56, "<span class=\"material-symbols-outlined text-[12px]\">verified</span> ");
                builder.AddContent(57, Loc["Connected"].Value);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(58, "\n                                ");
                builder.AddMarkupContent(59, "<div class=\"google-auth-subtext\">Alerts will be sent from this Google account via Gmail API.</div>");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(60, "\n                        ");
                builder.OpenElement(61, "button");
                builder.AddAttribute(62, "type", "button");
                builder.AddAttribute(63, "class", "btn-google-disconnect");
                // Clears the stored account and tokens and saves at once, with no confirmation
                // step.
                builder.AddAttribute(64, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleGoogleDisconnect));
                builder.AddContent(65, Loc["Disconnect"].Value);
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(66, "div");
                builder.AddAttribute(67, "class", "google-signin-card");
                builder.OpenElement(68, "div");
                builder.AddAttribute(69, "class", "google-signin-prompt");
                builder.OpenElement(70, "h5");
                builder.AddAttribute(71, "class", "google-signin-title");
                builder.AddContent(72, Loc["ConnectGoogleAccount"].Value);
                builder.CloseElement();
                builder.AddMarkupContent(73, "\n                            ");
                builder.OpenElement(74, "p");
                builder.AddAttribute(75, "class", "google-signin-desc");
                builder.AddContent(76, Loc["ConnectGoogleDesc"].Value);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(77, "\n\n                        ");
                builder.OpenElement(78, "button");
                builder.AddAttribute(79, "type", "button");
                builder.AddAttribute(80, "class", "btn-google-login");
                builder.AddAttribute(81, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleGoogleLogin));
                // Disabled while a sign-in is pending, so the button cannot start another
                // AuthenticateAsync call until the current one returns.
                builder.AddAttribute(82, "disabled", isAuthenticatingGoogle);
                // The spinner content and the idle content use different sequence numbers, so
                // toggling isAuthenticatingGoogle swaps the button's inner content as a whole.
                if (isAuthenticatingGoogle)
                {
                    builder.AddMarkupContent(83, "<span class=\"material-symbols-outlined animate-spin text-[18px]\">progress_activity</span>\n                                ");
                    builder.OpenElement(84, "span");
                    builder.AddContent(85, Loc["WaitingForBrowserAuth"].Value);
                    builder.CloseElement();
                }
                else
                {
                    // Static inline SVG icon for the idle sign-in button. It is pure markup with
                    // no bound values.
                    builder.AddMarkupContent(86, "<svg class=\"google-icon-md mr-2\" style=\"width:20px;height:20px;min-width:20px;max-width:20px;\" viewBox=\"0 0 24 24\"><path fill=\"#4285F4\" d=\"M22.56 12.25c0-.78-.07-1.53-.2-2.25H12v4.26h5.92c-.26 1.37-1.04 2.53-2.21 3.31v2.77h3.57c2.08-1.92 3.28-4.74 3.28-8.09z\"></path>\n                                    <path fill=\"#34A853\" d=\"M12 23c2.97 0 5.46-.98 7.28-2.66l-3.57-2.77c-.98.66-2.23 1.06-3.71 1.06-2.86 0-5.29-1.93-6.16-4.53H2.18v2.84C3.99 20.53 7.7 23 12 23z\"></path>\n                                    <path fill=\"#FBBC05\" d=\"M5.84 14.09c-.22-.66-.35-1.36-.35-2.09s.13-1.43.35-2.09V7.06H2.18C1.43 8.55 1 10.22 1 12s.43 3.450 1.18 4.94l2.85-2.22.81-.63z\"></path>\n                                    <path fill=\"#EA4335\" d=\"M12 5.38c1.62 0 3.06.56 4.21 1.64l3.15-3.15C17.45 2.09 14.97 1 12 1 7.7 1 3.99 3.47 2.18 7.06l3.66 2.84c.87-2.6 3.3-4.52 6.16-4.52z\"></path></svg>\n                                ");
                    builder.OpenElement(87, "span");
                    builder.AddContent(88, Loc["SignInWithGoogle"].Value);
                    builder.CloseElement();
                }
                builder.CloseElement();
                // The error block sits inside the sign-in card, so an error message can only be
                // seen while the account is not connected.
                if (!string.IsNullOrEmpty(googleAuthError))
                {
                    builder.OpenElement(89, "div");
                    builder.AddAttribute(90, "class", "google-auth-error");
                    builder.AddMarkupContent(91, "<span class=\"material-symbols-outlined text-[16px]\">error</span>\n                                ");
                    builder.OpenElement(92, "span");
                    builder.AddContent(93, googleAuthError);
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            // Recipients
            builder.OpenElement(94, "div");
            builder.AddAttribute(95, "class", "settings-section");
            builder.OpenElement(96, "div");
            builder.AddAttribute(97, "class", "settings-section-header");
            builder.OpenElement(98, "span");
            builder.AddAttribute(99, "class", "settings-section-title");
            builder.AddContent(100, Loc["AlertRecipients"].Value);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(101, "\n            ");
            builder.OpenElement(102, "div");
            builder.AddAttribute(103, "class", "email-field-group");
            builder.OpenElement(104, "label");
            builder.AddAttribute(105, "class", "email-input-label");
            builder.AddContent(106, Loc["AlertRecipients"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(107, "\n                ");
            builder.OpenElement(108, "div");
            builder.AddAttribute(109, "class", "input-with-icon");
            builder.AddMarkupContent(110, "<span class=\"material-symbols-outlined input-icon\">alternate_email</span>\n                    ");
            builder.OpenElement(111, "input");
            builder.AddAttribute(112, "type", "text");
            builder.AddAttribute(113, "class", "settings-form-input with-icon");
            builder.AddAttribute(114, "placeholder", Loc["AddEmailPlaceholder"].Value);
            // The input's value is the current recipient string as stored, rendered as one piece
            // of text.
            builder.AddAttribute(115, "value", BindConverter.FormatValue(settings.RecipientEmails));
            // CreateBinder writes the raw text back on the change event, which fires when the
            // field loses focus or Enter is pressed, not on every keystroke. The text is stored as
            // typed, with no splitting or checking in this component.
            builder.AddAttribute(116, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => settings.RecipientEmails = value, settings.RecipientEmails));
            // Tells the renderer that this onchange handler updates the value attribute. Blazor
            // then keeps its recorded attribute in step with what the browser shows, and the next
            // diff does not overwrite the user's typing.
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(117, "\n                ");
            // This component never splits RecipientEmails; the hint only tells the user which
            // separators to type.
            builder.AddMarkupContent(118, "<span class=\"email-input-hint\">Separate multiple recipients with a comma (,) or semicolon (;).</span>");
            builder.CloseElement();
            builder.CloseElement();

            // Alert conditions
            builder.OpenElement(119, "div");
            builder.AddAttribute(120, "class", "settings-section");
            builder.OpenElement(121, "div");
            builder.AddAttribute(122, "class", "settings-section-header");
            builder.OpenElement(123, "span");
            builder.AddAttribute(124, "class", "settings-section-title");
            builder.AddContent(125, Loc["AlertConditions"].Value);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(126, "\n            ");
            builder.OpenElement(127, "div");
            builder.AddAttribute(128, "class", "grid grid-cols-1 sm:grid-cols-2 gap-3 mb-3");

            builder.OpenElement(129, "div");
            builder.AddAttribute(130, "class", "email-config-card");
            builder.OpenElement(131, "label");
            builder.AddAttribute(132, "class", "email-input-label");
            builder.AddContent(133, Loc["AssignmentScope"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(134, "\n                    ");
            builder.OpenElement(135, "div");
            builder.AddAttribute(136, "class", "email-scope-pills");
            builder.OpenElement(137, "button");
            builder.AddAttribute(138, "type", "button");
            // Scope is a plain string. Only the exact values "all" and "my" highlight a pill, so
            // any other stored value leaves both pills unselected.
            builder.AddAttribute(139, "class", "email-scope-btn " + (settings.Scope == "all" ? "active" : ""));
            // The lambda captures the literal "all". SetScope only updates the model, so the
            // choice is not stored until a handler that calls SaveSettings runs.
            builder.AddAttribute(140, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetScope("all")));
            builder.AddMarkupContent(141, "<span class=\"material-symbols-outlined text-[17px]\">public</span>\n                            ");
            builder.OpenElement(142, "div");
            builder.AddAttribute(143, "class", "text-left");
            builder.OpenElement(144, "div");
            builder.AddAttribute(145, "class", "font-bold text-[13px]");
            builder.AddContent(146, Loc["AllSensors"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(147, "\n                                ");
            builder.AddMarkupContent(148, "<div class=\"text-[11px] opacity-75\">All fleet telemetry</div>");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(149, "\n                        ");
            builder.OpenElement(150, "button");
            builder.AddAttribute(151, "type", "button");
            builder.AddAttribute(152, "class", "email-scope-btn " + (settings.Scope == "my" ? "active" : ""));
            builder.AddAttribute(153, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetScope("my")));
            builder.AddMarkupContent(154, "<span class=\"material-symbols-outlined text-[17px]\">person_check</span>\n                            ");
            builder.OpenElement(155, "div");
            builder.AddAttribute(156, "class", "text-left");
            builder.OpenElement(157, "div");
            builder.AddAttribute(158, "class", "font-bold text-[13px]");
            builder.AddContent(159, Loc["MyAssigned"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(160, "\n                                ");
            builder.AddMarkupContent(161, "<div class=\"text-[11px] opacity-75\">Only devices I manage</div>");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(162, "\n\n                \n                ");

            builder.OpenElement(163, "div");
            builder.AddAttribute(164, "class", "email-config-card");
            builder.OpenElement(165, "label");
            builder.AddAttribute(166, "class", "email-input-label");
            builder.AddContent(167, Loc["AlertCooldown"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(168, "\n                    ");
            builder.OpenElement(169, "div");
            builder.AddAttribute(170, "class", "input-with-icon");
            builder.AddMarkupContent(171, "<span class=\"material-symbols-outlined input-icon\">timer</span>\n                        ");
            builder.OpenElement(172, "select");
            builder.AddAttribute(173, "class", "settings-form-select with-icon");
            // The select's value is CooldownMinutes formatted as text; for example, 15 becomes
            // "15" and matches the option whose value attribute is "15".
            builder.AddAttribute(174, "value", BindConverter.FormatValue(settings.CooldownMinutes));
            // The binder parses the chosen option's value back to an int, so "Every 1 Hour" stores
            // 60 and "Real-time (Immediate)" stores 0.
            builder.AddAttribute(175, "onchange", EventCallback.Factory.CreateBinder(this, (int value) => settings.CooldownMinutes = value, settings.CooldownMinutes));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(176, "option");
            // Option values are strings in the DOM, and each one must be a whole number so the int
            // binder on the select can parse it.
            builder.AddAttribute(177, "value", "0");
            builder.AddContent(178, "Real-time (Immediate)");
            builder.CloseElement();
            builder.AddMarkupContent(179, "\n                            ");
            builder.OpenElement(180, "option");
            builder.AddAttribute(181, "value", "5");
            builder.AddContent(182, "Every 5 Minutes");
            builder.CloseElement();
            builder.AddMarkupContent(183, "\n                            ");
            builder.OpenElement(184, "option");
            builder.AddAttribute(185, "value", "15");
            builder.AddContent(186, "Every 15 Minutes");
            builder.CloseElement();
            builder.AddMarkupContent(187, "\n                            ");
            builder.OpenElement(188, "option");
            builder.AddAttribute(189, "value", "30");
            builder.AddContent(190, "Every 30 Minutes");
            builder.CloseElement();
            builder.AddMarkupContent(191, "\n                            ");
            builder.OpenElement(192, "option");
            builder.AddAttribute(193, "value", "60");
            builder.AddContent(194, "Every 1 Hour");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(195, "\n                    ");
            builder.AddMarkupContent(196, "<span class=\"email-input-hint\">Suppresses repetitive emails for unchanged active alerts.</span>");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(197, "\n\n            \n            ");

            builder.OpenElement(198, "div");
            builder.AddAttribute(199, "class", "email-config-card");
            builder.OpenElement(200, "label");
            builder.AddAttribute(201, "class", "email-input-label mb-2");
            builder.AddContent(202, Loc["AlertConditions"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(203, "\n                ");
            builder.OpenElement(204, "div");
            builder.AddAttribute(205, "class", "grid grid-cols-1 sm:grid-cols-2 gap-2.5");

            // High temperature
            builder.OpenElement(206, "label");
            // The card's selected class, the hidden checkbox and the trailing check icon all read
            // NotifyOnHighTemp. Because the card is a label, clicking anywhere on it flips the
            // hidden input.
            builder.AddAttribute(207, "class", "email-event-card " + (settings.NotifyOnHighTemp ? "selected" : ""));
            builder.OpenElement(208, "input");
            builder.AddAttribute(209, "type", "checkbox");
            builder.AddAttribute(210, "class", "hidden-check");
            // Two-way binding: checked is written from the model here and the binder below writes
            // the new bool back. SetUpdatesAttributeName("checked") keeps Blazor's record of the
            // attribute in line with the browser's toggled state.
            builder.AddAttribute(211, "checked", BindConverter.FormatValue(settings.NotifyOnHighTemp));
            builder.AddAttribute(212, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => settings.NotifyOnHighTemp = value, settings.NotifyOnHighTemp));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.AddMarkupContent(213, "\n                        ");
            builder.AddMarkupContent(214, "<div class=\"event-icon-box bg-rose-50 text-rose-600 border border-rose-200\"><span class=\"material-symbols-outlined text-[17px]\">thermostat</span></div>\n                        ");
            builder.OpenElement(215, "div");
            builder.AddAttribute(216, "class", "event-text");
            builder.OpenElement(217, "span");
            builder.AddAttribute(218, "class", "event-title");
            builder.AddContent(219, Loc["HighTempAlert"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(220, "\n                            ");
            builder.AddMarkupContent(221, "<span class=\"event-desc\">Value exceeds high threshold</span>");
            builder.CloseElement();
            builder.AddMarkupContent(222, "\n                        ");
            builder.OpenElement(223, "span");
            builder.AddAttribute(224, "class", "event-check material-symbols-outlined");
            // The icon ligature name switches between a filled check and an empty circle to mirror
            // the checkbox state.
            builder.AddContent(225, settings.NotifyOnHighTemp ? "check_circle" : "radio_button_unchecked");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(226, "\n\n                    ");

            // Low temperature
            builder.OpenElement(227, "label");
            // Same card pattern as the high-temperature option, bound to NotifyOnLowTemp.
            builder.AddAttribute(228, "class", "email-event-card " + (settings.NotifyOnLowTemp ? "selected" : ""));
            builder.OpenElement(229, "input");
            builder.AddAttribute(230, "type", "checkbox");
            builder.AddAttribute(231, "class", "hidden-check");
            builder.AddAttribute(232, "checked", BindConverter.FormatValue(settings.NotifyOnLowTemp));
            builder.AddAttribute(233, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => settings.NotifyOnLowTemp = value, settings.NotifyOnLowTemp));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.AddMarkupContent(234, "\n                        ");
            builder.AddMarkupContent(235, "<div class=\"event-icon-box bg-sky-50 text-sky-600 border border-sky-200\"><span class=\"material-symbols-outlined text-[17px]\">ac_unit</span></div>\n                        ");
            builder.OpenElement(236, "div");
            builder.AddAttribute(237, "class", "event-text");
            builder.OpenElement(238, "span");
            builder.AddAttribute(239, "class", "event-title");
            builder.AddContent(240, Loc["LowTempAlert"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(241, "\n                            ");
            builder.AddMarkupContent(242, "<span class=\"event-desc\">Value drops below min threshold</span>");
            builder.CloseElement();
            builder.AddMarkupContent(243, "\n                        ");
            builder.OpenElement(244, "span");
            builder.AddAttribute(245, "class", "event-check material-symbols-outlined");
            builder.AddContent(246, settings.NotifyOnLowTemp ? "check_circle" : "radio_button_unchecked");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(247, "\n\n                    ");

            // Offline
            builder.OpenElement(248, "label");
            // Same card pattern, bound to NotifyOnOffline.
            builder.AddAttribute(249, "class", "email-event-card " + (settings.NotifyOnOffline ? "selected" : ""));
            builder.OpenElement(250, "input");
            builder.AddAttribute(251, "type", "checkbox");
            builder.AddAttribute(252, "class", "hidden-check");
            builder.AddAttribute(253, "checked", BindConverter.FormatValue(settings.NotifyOnOffline));
            builder.AddAttribute(254, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => settings.NotifyOnOffline = value, settings.NotifyOnOffline));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.AddMarkupContent(255, "\n                        ");
            builder.AddMarkupContent(256, "<div class=\"event-icon-box bg-amber-50 text-amber-600 border border-amber-200\"><span class=\"material-symbols-outlined text-[17px]\">wifi_off</span></div>\n                        ");
            builder.OpenElement(257, "div");
            builder.AddAttribute(258, "class", "event-text");
            builder.OpenElement(259, "span");
            builder.AddAttribute(260, "class", "event-title");
            builder.AddContent(261, Loc["DisconnectAlert"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(262, "\n                            ");
            builder.AddMarkupContent(263, "<span class=\"event-desc\">Gateway lost telemetry ping</span>");
            builder.CloseElement();
            builder.AddMarkupContent(264, "\n                        ");
            builder.OpenElement(265, "span");
            builder.AddAttribute(266, "class", "event-check material-symbols-outlined");
            builder.AddContent(267, settings.NotifyOnOffline ? "check_circle" : "radio_button_unchecked");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(268, "\n\n                    ");

            // Recovered
            builder.OpenElement(269, "label");
            // Same card pattern, bound to NotifyOnResolved.
            builder.AddAttribute(270, "class", "email-event-card " + (settings.NotifyOnResolved ? "selected" : ""));
            builder.OpenElement(271, "input");
            builder.AddAttribute(272, "type", "checkbox");
            builder.AddAttribute(273, "class", "hidden-check");
            builder.AddAttribute(274, "checked", BindConverter.FormatValue(settings.NotifyOnResolved));
            builder.AddAttribute(275, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => settings.NotifyOnResolved = value, settings.NotifyOnResolved));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.AddMarkupContent(276, "\n                        ");
            builder.AddMarkupContent(277, "<div class=\"event-icon-box bg-emerald-50 text-emerald-600 border border-emerald-200\"><span class=\"material-symbols-outlined text-[17px]\">check_circle</span></div>\n                        ");
            builder.OpenElement(278, "div");
            builder.AddAttribute(279, "class", "event-text");
            builder.OpenElement(280, "span");
            builder.AddAttribute(281, "class", "event-title");
            builder.AddContent(282, Loc["RecoveryAlert"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(283, "\n                            ");
            builder.AddMarkupContent(284, "<span class=\"event-desc\">Metrics returned to safe zone</span>");
            builder.CloseElement();
            builder.AddMarkupContent(285, "\n                        ");
            builder.OpenElement(286, "span");
            builder.AddAttribute(287, "class", "event-check material-symbols-outlined");
            builder.AddContent(288, settings.NotifyOnResolved ? "check_circle" : "radio_button_unchecked");
            builder.CloseElement();
            builder.CloseElement();
            // These three closes end the conditions grid, the conditions card and the
            // alert-conditions section, in that order.
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // Test result
            if (!string.IsNullOrEmpty(testResultMessage))
            {
                builder.OpenElement(289, "div");
                builder.AddAttribute(290, "class", "email-test-toast " + (isTestSuccess ? "success" : "error"));
                builder.OpenElement(291, "span");
                builder.AddAttribute(292, "class", "material-symbols-outlined text-[18px]");
                builder.AddContent(293, isTestSuccess ? "check_circle" : "error");
                builder.CloseElement();
                builder.AddMarkupContent(294, "\n                ");
                builder.OpenElement(295, "span");
                builder.AddContent(296, testResultMessage);
                builder.CloseElement();
                builder.CloseElement();
            }

            // Actions
            builder.OpenElement(297, "div");
            builder.AddAttribute(298, "class", "email-actions-bar");
            builder.OpenElement(299, "button");
            builder.AddAttribute(300, "type", "button");
            builder.AddAttribute(301, "class", "btn-test-email");
            builder.AddAttribute(302, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleSendTestEmail));
            // Disabled during the send, so repeated clicks on this button cannot start overlapping
            // SendTestEmailAsync calls.
            builder.AddAttribute(303, "disabled", isSendingTest);
            if (isSendingTest)
            {
                builder.AddMarkupContent(304, "<span class=\"material-symbols-outlined animate-spin text-[16px]\">progress_activity</span>\n                    ");
                builder.OpenElement(305, "span");
                builder.AddContent(306, Loc["SendingTestEmail"].Value);
                builder.CloseElement();
            }
            else
            {
                builder.AddMarkupContent(307, "<span class=\"material-symbols-outlined text-[16px]\">send</span>\n                    ");
                builder.OpenElement(308, "span");
                builder.AddContent(309, Loc["SendTestEmail"].Value);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(310, "\n\n            ");
            builder.OpenElement(311, "button");
            builder.AddAttribute(312, "type", "button");
            builder.AddAttribute(313, "class", "settings-save-btn");
            builder.AddAttribute(314, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleSaveSettings));
            builder.OpenElement(315, "span");
            builder.AddAttribute(316, "class", "material-symbols-outlined text-[16px]");
            // Icon and label both follow isSavedFeedback and show the confirmation for the
            // two-second window set in HandleSaveSettings.
            builder.AddContent(317, isSavedFeedback ? "check" : "save");
            builder.CloseElement();
            builder.AddMarkupContent(318, "\n                ");
            builder.OpenElement(319, "span");
            builder.AddContent(320, isSavedFeedback ? "Saved!" : Loc["Save"].Value);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // Closes the outermost email-settings-tab div opened at the top of the method.
        builder.CloseElement();
    }

    /// <summary>
    /// Runs once, before the first render, so BuildRenderTree sees the loaded settings and not the
    /// default instance. ProviderType is then set to "google" in memory only; that value is stored
    /// the next time a handler calls SaveSettings.
    /// </summary>
    protected override void OnInitialized()
    {
        settings = EmailService.LoadSettings();
        settings.ProviderType = "google";
    }

    private void ToggleMasterEnabled(ChangeEventArgs e)
    {
        // For a checkbox, Blazor delivers ChangeEventArgs.Value as a bool. The pattern match turns
        // any other value, including null, into false.
        settings.IsEnabled = e.Value is bool enabled && enabled;
        // Saves the whole settings object, so pending edits to other fields are stored together
        // with the switch.
        EmailService.SaveSettings(settings);
    }

    /// <summary>
    /// Only changes the in-memory model. The re-render after the click event moves the active class
    /// to the chosen pill.
    /// </summary>
    private void SetScope(string scope)
    {
        settings.Scope = scope;
    }

    /// <summary>
    /// Runs the interactive Google sign-in with the client id and secret stored on the model.
    /// Because this is an async EventCallback, Blazor renders when the method yields at the await,
    /// and that render shows the disabled button and the waiting text.
    /// </summary>
    private async Task HandleGoogleLogin()
    {
        isAuthenticatingGoogle = true;
        googleAuthError = string.Empty;

        // The service returns a six-value tuple. On failure only errorMessage is used, and the
        // email and token values are ignored.
        var (success, email, accessToken, refreshToken, expiresInSeconds, errorMessage) = 
            await GoogleAuth.AuthenticateAsync(settings.GoogleClientId, settings.GoogleClientSecret);

        // Reset before branching so the button is enabled again after both success and failure.
        isAuthenticatingGoogle = false;

        if (success)
        {
            settings.GoogleUserEmail = email;
            settings.GoogleAccessToken = accessToken;
            settings.GoogleRefreshToken = refreshToken;
            // Turns the token lifetime into a fixed UTC time: with expiresInSeconds = 3600 and a
            // current UTC time of 10:00:00, the stored expiry is 11:00:00 UTC.
            settings.GoogleTokenExpiry = DateTime.UtcNow.AddSeconds(expiresInSeconds);
            // Stores the new account and tokens together with every other current field on
            // settings.
            EmailService.SaveSettings(settings);
        }
        else
        {
            // The message is shown under the sign-in button on the next render, since the account
            // stays unconnected on this path.
            googleAuthError = errorMessage;
        }

        // Requests a render of the new state; ComponentBase also renders when the returned task
        // completes.
        StateHasChanged();
    }

    /// <summary>
    /// Blanks the account email and both tokens, nulls the expiry, then saves, all without calling
    /// GoogleAuthService. It runs synchronously, so the single render after the click shows the
    /// result.
    /// </summary>
    private void HandleGoogleDisconnect()
    {
        settings.GoogleUserEmail = string.Empty;
        settings.GoogleAccessToken = string.Empty;
        settings.GoogleRefreshToken = string.Empty;
        settings.GoogleTokenExpiry = null;
        EmailService.SaveSettings(settings);
    }

    /// <summary>
    /// Sends using the live model, so unsaved recipients and conditions are used for the test. No
    /// explicit StateHasChanged is needed: the async EventCallback renders once at the await
    /// (spinner shown, toast hidden) and again when the task completes (button restored, toast
    /// shown).
    /// </summary>
    private async Task HandleSendTestEmail()
    {
        isSendingTest = true;
        testResultMessage = string.Empty;

        var (success, message) = await EmailService.SendTestEmailAsync(settings);

        // Result and message are set before isSendingTest is cleared, all ahead of the completion
        // render, so the toast and the restored button appear together.
        isTestSuccess = success;
        testResultMessage = message;
        isSendingTest = false;
    }

    /// <summary>
    /// Saves first, then shows the confirmation for 2000 ms before switching the button back.
    /// </summary>
    private async Task HandleSaveSettings()
    {
        EmailService.SaveSettings(settings);
        isSavedFeedback = true;
        // Requests a render so the confirmation is visible while the delay runs.
        StateHasChanged();
        await Task.Delay(2000);
        // After the delay the flag is cleared and another render is requested, so the button
        // returns to its Save label.
        isSavedFeedback = false;
        StateHasChanged();
    }
}
