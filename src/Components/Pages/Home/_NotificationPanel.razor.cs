/*
 * Renders a notification side panel and draws nothing at all while IsVisible is false. The parent
 * owns all of the data. It passes in the list and the unread count, and it receives every user
 * action through the event callbacks, so this component keeps no state of its own. Clicking the
 * overlay or the close button raises OnClose. Clicking an item raises OnMarkRead with that item's
 * Id, then OnClose, and then navigates to the item's sensor page.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using ElriRia.SensorTerminal.Models;
using ElriRia.SensorTerminal.Resources.Localization;

namespace ElriRia.SensorTerminal.Components.Pages.Home;

public class _NotificationPanel : ComponentBase
{
    [Parameter] public bool IsVisible { get; set; }
    /// <summary>
    /// Defaults to an empty list, so the Count checks in BuildRenderTree work when the parent never
    /// sets this parameter.
    /// </summary>
    [Parameter] public IReadOnlyList<NotificationItem> Notifications { get; set; } = new List<NotificationItem>();
    /// <summary>
    /// Taken as given rather than counted from Notifications, so the header badge shows whatever
    /// the parent passes, and only when it is above zero.
    /// </summary>
    [Parameter] public int UnreadCount { get; set; }
    [Parameter] public EventCallback OnClose { get; set; }
    /// <summary>
    /// Carries the Id of the clicked notification.
    /// </summary>
    [Parameter] public EventCallback<Guid> OnMarkRead { get; set; }
    [Parameter] public EventCallback OnMarkAllRead { get; set; }
    [Parameter] public EventCallback OnClearAll { get; set; }

    [Inject] private IStringLocalizer<AppResources> Loc { get; set; } = default!;
    [Inject] private NavigationManager NavManager { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Returning before any OpenElement leaves the render tree empty, so the overlay and panel
        // are removed from the DOM rather than hidden by CSS.
        if (!IsVisible) return;

        // The overlay is an empty sibling drawn before the panel, not a parent of it, so clicks
        // inside the panel never reach its close handler.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "noti-overlay");
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClosePanel));
        builder.CloseElement();

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "noti-panel");

        // Header
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "noti-panel-header");

        builder.OpenElement(7, "h3");
        builder.AddAttribute(8, "class", "noti-panel-title");
        builder.AddMarkupContent(9, "<span class=\"material-symbols-outlined\">notifications</span>");
        builder.AddContent(10, Loc["Notifications"].Value);
        if (UnreadCount > 0)
        {
            builder.OpenElement(11, "span");
            builder.AddAttribute(12, "class", "noti-header-badge");
            builder.AddContent(13, UnreadCount);
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "noti-panel-actions");
        // Mark-all and clear-all only appear when there is something to act on; the close button
        // below is always drawn.
        if (Notifications.Count > 0)
        {
            builder.OpenElement(16, "button");
            builder.AddAttribute(17, "class", "noti-action-btn");
            builder.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleMarkAllRead));
            builder.AddAttribute(19, "title", Loc["MarkAllRead"].Value);
            builder.AddMarkupContent(20, "<span class=\"material-symbols-outlined\">done_all</span>");
            builder.CloseElement();

            builder.OpenElement(21, "button");
            builder.AddAttribute(22, "class", "noti-action-btn");
            builder.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleClearAll));
            builder.AddAttribute(24, "title", Loc["ClearAll"].Value);
            builder.AddMarkupContent(25, "<span class=\"material-symbols-outlined\">delete_sweep</span>");
            builder.CloseElement();
        }
        builder.OpenElement(26, "button");
        builder.AddAttribute(27, "class", "noti-action-btn");
        builder.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClosePanel));
        builder.AddAttribute(29, "title", Loc["Close"].Value);
        builder.AddMarkupContent(30, "<span class=\"material-symbols-outlined\">close</span>");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();

        // Body
        builder.OpenElement(31, "div");
        builder.AddAttribute(32, "class", "noti-panel-body");
        // An empty list shows a placeholder icon and a localized message instead of items.
        if (Notifications.Count == 0)
        {
            builder.OpenElement(33, "div");
            builder.AddAttribute(34, "class", "noti-empty");
            builder.AddMarkupContent(35, "<span class=\"material-symbols-outlined noti-empty-icon\">notifications_off</span>");
            builder.OpenElement(36, "p");
            builder.AddContent(37, Loc["NoNotificationsYet"].Value);
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            // Every item reuses sequence numbers 38–57, which is how Blazor expects repeated
            // content inside a loop to be numbered.
            foreach (var noti in Notifications)
            {
                builder.OpenElement(38, "div");
                // A read item gets only "noti-item " with a trailing space; an unread one also
                // gets "unread", which the styles can key on.
                builder.AddAttribute(39, "class", "noti-item " + (noti.IsRead ? "" : "unread"));
                // Each foreach iteration has its own noti variable, so every handler captures its
                // own item rather than the last one.
                builder.AddAttribute(40, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => HandleNotificationClick(noti)));

                builder.OpenElement(41, "div");
                // IconClass is appended as an extra class on the icon wrapper, beside the fixed
                // "noti-item-icon".
                builder.AddAttribute(42, "class", "noti-item-icon " + noti.IconClass);
                builder.OpenElement(43, "span");
                builder.AddAttribute(44, "class", "material-symbols-outlined");
                builder.AddContent(45, noti.Icon);
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(46, "div");
                builder.AddAttribute(47, "class", "noti-item-content");
                builder.OpenElement(48, "div");
                builder.AddAttribute(49, "class", "noti-item-title");
                builder.AddContent(50, noti.SensorName);
                builder.CloseElement();
                builder.OpenElement(51, "div");
                builder.AddAttribute(52, "class", "noti-item-message");
                builder.AddContent(53, noti.Message);
                builder.CloseElement();
                builder.OpenElement(54, "div");
                builder.AddAttribute(55, "class", "noti-item-time");
                builder.AddContent(56, noti.RelativeTime);
                builder.CloseElement();
                builder.CloseElement();

                // The dot is a second unread marker that only unread items get, in addition to the
                // class above.
                if (!noti.IsRead)
                {
                    builder.AddMarkupContent(57, "<div class=\"noti-unread-dot\"></div>");
                }
                builder.CloseElement();
            }
        }
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Does not change IsVisible itself; the panel only disappears when the parent sets that
    /// parameter to false.
    /// </summary>
    private async Task ClosePanel()
    {
        await OnClose.InvokeAsync();
    }

    /// <summary>
    /// Each callback is awaited in turn, so the parent marks the item read and closes the panel
    /// before navigation starts. For example, SensorId 7 goes to "/sensor/7".
    /// </summary>
    private async Task HandleNotificationClick(NotificationItem noti)
    {
        await OnMarkRead.InvokeAsync(noti.Id);
        await OnClose.InvokeAsync();
        NavManager.NavigateTo($"/sensor/{noti.SensorId}");
    }

    private async Task HandleMarkAllRead()
    {
        await OnMarkAllRead.InvokeAsync();
    }

    private async Task HandleClearAll()
    {
        await OnClearAll.InvokeAsync();
    }
}
