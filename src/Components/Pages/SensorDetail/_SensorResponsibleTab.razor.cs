/*
 * Lists the users responsible for a sensor as cards, under a header badge that counts them.
 * LoadUsers fetches the list from SensorService by SensorId and replaces the users field.
 * BuildRenderTree reads that field and isLoading to choose between a spinner, an empty card or the
 * card grid. A fetch runs on initialization and again on every parameter set, with no check for an
 * unchanged SensorId.
 */
using ElriRia.SensorTerminal.Models;
using ElriRia.SensorTerminal.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace ElriRia.SensorTerminal.Components.Pages.SensorDetail
{
    public class _SensorResponsibleTab : ComponentBase
    {
        [Parameter] public Guid SensorId { get; set; }
        [Parameter] public string SensorName { get; set; } = "Sensor";

        [Inject] private SensorService SensorService { get; set; }

        /// <summary>
        /// Starts empty, so the badge reads 0 Persons until the first fetch finishes.
        /// </summary>
        private List<SensorResponsibleUserModel> users = new();
        /// <summary>
        /// Starts true so the first render shows the spinner, not the empty card.
        /// </summary>
        private bool isLoading = true;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "sensor-responsible-container");

            // Header with count badge
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "sensor-responsible-header");
            builder.AddMarkupContent(4, "<div class=\"responsible-header-left\"><div class=\"responsible-header-icon-box\"><span class=\"material-symbols-outlined\">group</span></div>\r\n            <div><h3 class=\"responsible-header-title\">Responsible Caretakers</h3>\r\n                <p class=\"responsible-header-desc\">Team members assigned to monitor and maintain this sensor.</p></div></div>\r\n\r\n        ");
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "responsible-count-badge");
            builder.OpenElement(7, "span");
            // The badge is drawn in every state, so during a reload it still shows the previous
            // list's count. Only a count of exactly 1 takes the singular: 0 gives "0 Persons" and
            // 1 gives "1 Person".
            builder.AddContent(8, users.Count);
            builder.AddContent(9, " ");
            builder.AddContent(10, users.Count == 1 ? "Person" : "Persons");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            if (isLoading)
            {
                builder.AddMarkupContent(11, "<div class=\"responsible-loading-state\"><span class=\"material-symbols-outlined spin-icon\">sync</span>\r\n            <span>Loading responsible persons...</span></div>");
            }
            else if (users.Count == 0)
            {
                builder.AddMarkupContent(12, "<div class=\"responsible-empty-card\"><div class=\"responsible-empty-icon-box\"><span class=\"material-symbols-outlined\">group_off</span></div>\r\n            <h4 class=\"responsible-empty-title\">No Caretakers Assigned</h4>\r\n            <p class=\"responsible-empty-desc\">There are currently no team members assigned to this sensor. Caretakers can be assigned via the Web Portal.</p></div>");
            }
            else
            {
                builder.OpenElement(13, "div");
                builder.AddAttribute(14, "class", "responsible-grid-list");
                // Every card reuses the same sequence numbers and no key is set, so Blazor matches
                // cards to the previous render by position; a reordered list updates the existing
                // cards in place.
                foreach (var user in users)
                {
                    // FullName is shown unless it is null or whitespace, in which case UserName is
                    // shown; the @handle line below always uses UserName.
                    var displayName = string.IsNullOrWhiteSpace(user.FullName) ? user.UserName : user.FullName;

                    builder.OpenElement(15, "div");
                    builder.AddAttribute(16, "class", "responsible-user-card");

                    builder.OpenElement(17, "div");
                    builder.AddAttribute(18, "class", "user-card-top");
                    builder.OpenElement(19, "div");
                    builder.AddAttribute(20, "class", "user-avatar-circle");
                    builder.AddContent(21, user.Initials);
                    builder.CloseElement();
                    builder.AddMarkupContent(22, "\r\n                        ");
                    builder.AddMarkupContent(23, "<span class=\"user-status-pill\"><span class=\"status-dot\"></span>\r\n                            <span>Assigned</span></span>");
                    builder.CloseElement();
                    builder.AddMarkupContent(24, "\r\n\r\n                    ");

                    builder.OpenElement(25, "div");
                    builder.AddAttribute(26, "class", "user-card-names");
                    builder.OpenElement(27, "h4");
                    builder.AddAttribute(28, "class", "user-card-fullname");
                    builder.AddContent(29, displayName);
                    builder.CloseElement();
                    builder.AddMarkupContent(30, "\r\n                        ");
                    builder.OpenElement(31, "div");
                    builder.AddAttribute(32, "class", "user-card-username");
                    builder.AddContent(33, "@");
                    builder.AddContent(34, user.UserName);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(35, "\r\n\r\n                    ");

                    builder.OpenElement(36, "div");
                    builder.AddAttribute(37, "class", "user-card-contacts");
                    // Each contact row appears only when its value is non-blank, so a user with
                    // neither gets an empty contacts block.
                    if (!string.IsNullOrWhiteSpace(user.Email))
                    {
                        builder.OpenElement(38, "div");
                        builder.AddAttribute(39, "class", "user-contact-row");
                        builder.AddAttribute(40, "title", user.Email);
                        builder.AddMarkupContent(41, "<span class=\"material-symbols-outlined text-xs\">mail</span>\r\n                                ");
                        builder.OpenElement(42, "span");
                        builder.AddAttribute(43, "class", "contact-text truncate");
                        builder.AddContent(44, user.Email);
                        builder.CloseElement();
                        builder.CloseElement();
                    }
                    if (!string.IsNullOrWhiteSpace(user.PhoneNumber))
                    {
                        builder.OpenElement(45, "div");
                        builder.AddAttribute(46, "class", "user-contact-row");
                        builder.AddAttribute(47, "title", user.PhoneNumber);
                        builder.AddMarkupContent(48, "<span class=\"material-symbols-outlined text-xs\">call</span>\r\n                                ");
                        builder.OpenElement(49, "span");
                        builder.AddAttribute(50, "class", "contact-text truncate");
                        builder.AddContent(51, user.PhoneNumber);
                        builder.CloseElement();
                        builder.CloseElement();
                    }
                    builder.CloseElement();

                    builder.CloseElement();
                }
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        /// <summary>
        /// Together with OnParametersSetAsync, the first render triggers two fetches for the same
        /// SensorId.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            await LoadUsers();
        }

        protected override async Task OnParametersSetAsync()
        {
            await LoadUsers();
        }

        private async Task LoadUsers()
        {
            // With an empty SensorId nothing is fetched and isLoading keeps its current value, so
            // on first use the spinner stays until a non-empty id is supplied.
            if (SensorId == Guid.Empty) return;
            isLoading = true;
            // The whole list is replaced with the service result rather than merged.
            users = await SensorService.GetSensorResponsibleUsersAsync(SensorId);
            isLoading = false;
        }
    }
}
