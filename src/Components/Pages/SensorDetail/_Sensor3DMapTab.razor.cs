/*
 * Shows a sensor's location on a 3D map drawn by a JavaScript module named Sensor3DMap, along with
 * a toolbar and a slide-out drawer of layer and device details. LoadMapData fetches the location
 * map through SensorService. When the result has a map or a building config, it sets
 * shouldInitMap, and the next OnAfterRenderAsync sees the flag and calls Sensor3DMap.init with the
 * container id, the map data and the Sensor parameter. The later JS calls for reset, 3D toggling
 * and destroy pass the same mapContainerId, which is the only handle the C# side keeps for the
 * map. Loading state, fetched data and drawer state live in private fields that BuildRenderTree
 * reads on every render.
 */
using ElriRia.SensorTerminal.Models;
using ElriRia.SensorTerminal.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace ElriRia.SensorTerminal.Components.Pages.SensorDetail
{
    public class _Sensor3DMapTab : ComponentBase, IAsyncDisposable
    {
        [Parameter] public SensorModel Sensor { get; set; }
        [Parameter] public Guid SensorId { get; set; }

        [Inject] private IJSRuntime JS { get; set; }
        [Inject] private SensorService SensorService { get; set; }

        /// <summary>
        /// Starts true so the first render, before the fetch in OnInitializedAsync completes, shows
        /// the spinner rather than the empty state.
        /// </summary>
        private bool isLoading = true;
        private SensorLocationMapModel? locationMapData;
        private bool shouldInitMap = false;
        /// <summary>
        /// Holds the SensorId the last load was started for; OnParametersSetAsync compares it with
        /// the current parameter to decide whether to reload.
        /// </summary>
        private Guid loadedSensorId;
        private bool is3DEnabled = true; // Default to 3D
        /// <summary>
        /// Unique per component instance, since the N format gives 32 hex digits without hyphens,
        /// so several map tabs on one page get distinct DOM ids. It is fixed for the component's
        /// lifetime, so init, reset, toggle and destroy all target the same element.
        /// </summary>
        private string mapContainerId = $"sensor-3d-map-{Guid.NewGuid():N}";
        private bool isDrawerOpen = false;

        /// <summary>
        /// Renders one of three states inside the card: a spinner while loading, an empty state
        /// when there is nothing to draw, or the map container with its overlays. The integer
        /// sequence numbers are fixed per source position so Blazor's diff can match frames across
        /// renders, so keep each one unique and constant when editing.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "sensor-3d-map-card");

            if (isLoading)
            {
                builder.AddMarkupContent(2, "<div class=\"chart-empty-state\"><span class=\"material-symbols-outlined animate-spin\">sync</span>\r\n            <span>Initializing 3D MapLibre vector space...</span></div>");
            }
            else if (locationMapData == null || (!locationMapData.HasMap && string.IsNullOrEmpty(locationMapData.BuildingConfigJson)))
            {
                // This branch is the exact inverse of the condition LoadMapData uses for
                // shouldInitMap, so the map container is in the DOM whenever an init is pending.
                // The name prefers the map data's location and falls back to the Sensor parameter,
                // which can leave it null.
                var emptyLocationName = string.IsNullOrWhiteSpace(locationMapData?.LocationName)
                    ? Sensor?.LocationName
                    : locationMapData.LocationName;

                builder.OpenElement(3, "div");
                builder.AddAttribute(4, "class", "chart-empty-state");
                builder.AddMarkupContent(5, "<span class=\"material-symbols-outlined style-icon-lg\">map_off</span>\r\n            ");
                builder.AddMarkupContent(6, "<div style=\"font-weight: 600; font-size: 1rem; margin-top: 0.5rem;\">No 3D floor map assigned for this location.</div>\r\n            ");
                builder.OpenElement(7, "div");
                builder.AddAttribute(8, "class", "sensor-mac-text");
                builder.AddContent(9, "Location: ");
                builder.AddContent(10, emptyLocationName);
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                string capsuleText;
                // Uses the same preference as the empty state, with a fixed label when both
                // sources are blank; for example, a map name of " " with Sensor.LocationName "Lab
                // 2" gives "Lab 2".
                if (locationMapData != null && !string.IsNullOrWhiteSpace(locationMapData.LocationName))
                    capsuleText = locationMapData.LocationName;
                else if (string.IsNullOrWhiteSpace(Sensor?.LocationName))
                    capsuleText = "Unassigned Location";
                else
                    capsuleText = Sensor.LocationName;

                builder.OpenElement(11, "div");
                builder.AddAttribute(12, "class", "sensor-3d-map-wrapper");

                builder.OpenElement(13, "div");
                builder.AddAttribute(14, "id", mapContainerId);
                builder.AddAttribute(15, "class", "sensor-3d-map-container");
                builder.CloseElement();
                builder.AddMarkupContent(16, "\r\n\r\n            \r\n            ");

                // Floating location capsule
                builder.OpenElement(17, "div");
                builder.AddAttribute(18, "class", "map-floating-capsule");
                builder.AddMarkupContent(19, "<span class=\"map-capsule-dot\"></span>\r\n                ");
                builder.OpenElement(20, "span");
                builder.AddAttribute(21, "class", "map-capsule-text");
                builder.AddContent(22, capsuleText);
                builder.CloseElement();
                if (locationMapData != null)
                {
                    builder.OpenElement(23, "span");
                    builder.AddAttribute(24, "class", "map-capsule-coords");
                    // N1 formats with the current culture, so 1234.56 renders as 1,234.6 under
                    // en-US; with X 12.34 and Y 5 the capsule reads 12.3m, 5.0m.
                    builder.AddContent(25, locationMapData.PositionX.ToString("N1"));
                    builder.AddContent(26, "m, ");
                    builder.AddContent(27, locationMapData.PositionY.ToString("N1"));
                    builder.AddMarkupContent(28, "m\r\n                    ");
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.AddMarkupContent(29, "\r\n\r\n            \r\n            ");

                // Floating toolbar
                builder.OpenElement(30, "div");
                builder.AddAttribute(31, "class", "map-floating-toolbar");

                builder.OpenElement(32, "button");
                builder.AddAttribute(33, "class", "map-pill-btn");
                // Delegates entirely to the JS module; no C# state changes.
                builder.AddAttribute(34, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ResetPerspective));
                builder.AddAttribute(35, "title", "Reset 3D Perspective Angle");
                builder.AddMarkupContent(36, "<span class=\"material-symbols-outlined\">explore</span>\r\n                    ");
                builder.AddMarkupContent(37, "<span>Reset</span>");
                builder.CloseElement();
                builder.AddMarkupContent(38, "\r\n\r\n                ");

                builder.OpenElement(39, "button");
                // The drawer is always in the render tree, and opening it only swaps CSS classes
                // here and on the drawer div, so its contents stay rendered while hidden.
                builder.AddAttribute(40, "class", "map-pill-btn map-pill-btn--icon-only " + (isDrawerOpen ? "active" : ""));
                builder.AddAttribute(41, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleDrawer));
                builder.AddAttribute(42, "title", "Layer Settings & Device Info");
                builder.AddMarkupContent(43, "<span class=\"material-symbols-outlined\">tune</span>");
                builder.CloseElement();
                builder.AddMarkupContent(44, "\r\n\r\n                ");

                builder.OpenElement(45, "button");
                builder.AddAttribute(46, "class", "map-pill-btn map-pill-btn--icon-only");
                builder.AddAttribute(47, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RefreshMapData));
                builder.AddAttribute(48, "title", "Refresh Map");
                builder.AddMarkupContent(49, "<span class=\"material-symbols-outlined\">refresh</span>");
                builder.CloseElement();

                builder.CloseElement();
                builder.AddMarkupContent(50, "\r\n\r\n            \r\n            ");

                // Floating drawer
                builder.OpenElement(51, "div");
                builder.AddAttribute(52, "class", "map-floating-drawer " + (isDrawerOpen ? "" : "drawer-hidden"));

                builder.OpenElement(53, "div");
                builder.AddAttribute(54, "class", "drawer-header");
                builder.AddMarkupContent(55, "<div class=\"drawer-title\"><span class=\"material-symbols-outlined\" style=\"font-size: 16px; color: var(--primary, #49617d);\">layers</span>\r\n                        <span>Map & Sensor Info</span></div>\r\n                    ");
                builder.OpenElement(56, "button");
                builder.AddAttribute(57, "class", "drawer-close-btn");
                builder.AddAttribute(58, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleDrawer));
                builder.AddAttribute(59, "title", "Close");
                builder.AddMarkupContent(60, "<span class=\"material-symbols-outlined\" style=\"font-size: 16px;\">close</span>");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(61, "\r\n\r\n                ");

                builder.AddMarkupContent(62, "<div class=\"drawer-section-label\">Layer Controls</div>\r\n                ");
                builder.OpenElement(63, "div");
                builder.AddAttribute(64, "class", "drawer-item-row");
                builder.AddMarkupContent(65, "<span class=\"drawer-item-label\"><span class=\"material-symbols-outlined\" style=\"font-size: 15px; color: #ef4444;\">location_home</span>\r\n                        <span>3D Extrusion</span></span>\r\n                    ");
                builder.OpenElement(66, "label");
                builder.AddAttribute(67, "class", "drawer-switch");
                builder.OpenElement(68, "input");
                builder.AddAttribute(69, "type", "checkbox");
                // The checkbox is drawn from is3DEnabled and reports changes through On3DToggled;
                // the new value comes from the change event, not from a two-way binding.
                builder.AddAttribute(70, "checked", is3DEnabled);
                builder.AddAttribute(71, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, On3DToggled));
                builder.CloseElement();
                builder.AddMarkupContent(72, "\r\n                        <span class=\"drawer-slider\"></span>");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(73, "\r\n\r\n                ");

                builder.AddMarkupContent(74, "<div class=\"drawer-section-label\" style=\"margin-top: 10px;\">Device Details</div>\r\n                ");
                builder.OpenElement(75, "div");
                builder.AddAttribute(76, "class", "drawer-item-row");
                builder.AddMarkupContent(77, "<span class=\"drawer-item-label\">Name</span>\r\n                    ");
                builder.OpenElement(78, "span");
                builder.AddAttribute(79, "class", "drawer-item-value");
                // The fallback text appears only when the Sensor parameter or the field is null;
                // an empty string is shown as is.
                builder.AddContent(80, Sensor?.Name ?? "Sensor");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(81, "\r\n                ");

                builder.OpenElement(82, "div");
                builder.AddAttribute(83, "class", "drawer-item-row");
                builder.AddMarkupContent(84, "<span class=\"drawer-item-label\">MAC Address</span>\r\n                    ");
                builder.OpenElement(85, "span");
                builder.AddAttribute(86, "class", "drawer-item-value");
                builder.AddAttribute(87, "style", "font-family: monospace; font-size: 11px;");
                builder.AddContent(88, Sensor?.MacAddress ?? "-");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(89, "\r\n                ");

                builder.OpenElement(90, "div");
                builder.AddAttribute(91, "class", "drawer-item-row");
                builder.AddMarkupContent(92, "<span class=\"drawer-item-label\">Status</span>\r\n                    ");
                builder.OpenElement(93, "span");
                builder.AddAttribute(94, "class", "drawer-item-value");
                builder.AddAttribute(95, "style", "color: #10b981;");
                builder.AddContent(96, Sensor?.StatusText ?? "Active");
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        /// <summary>
        /// Runs before the first OnParametersSetAsync. After a successful load the data is non-null
        /// and loadedSensorId matches, so that call skips a second fetch; if the load returned null
        /// or threw, it fetches again.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            await LoadMapData();
        }

        protected override async Task OnParametersSetAsync()
        {
            // Reloads while no map data is held, or when a new SensorId arrives after data has
            // loaded for another sensor.
            if (locationMapData == null || loadedSensorId != SensorId)
            {
                await LoadMapData();
            }
        }

        private async Task LoadMapData()
        {
            // Setting isLoading makes the next render show the spinner in place of the map
            // container. The id is recorded before awaiting so OnParametersSetAsync compares
            // against the id that was requested, even if the fetch fails.
            isLoading = true;
            loadedSensorId = SensorId;
            try
            {
                locationMapData = await SensorService.GetSensorLocationMapAsync(SensorId);
                // Flags a JS init for the next render when the map container will be rendered,
                // i.e. there is a map or a building config; OnAfterRenderAsync clears it so init
                // runs once per successful load.
                shouldInitMap = locationMapData != null && (locationMapData.HasMap || !string.IsNullOrEmpty(locationMapData.BuildingConfigJson));
            }
            catch (Exception ex)
            {
                // A failure is only logged: locationMapData and shouldInitMap keep their previous
                // values, and the finally block still clears isLoading.
                Console.WriteLine($"[_Sensor3DMapTab] Load error: {ex.Message}");
            }
            finally
            {
                isLoading = false;
            }
        }

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            // The flag is cleared before the awaits so that a render occurring during the 100 ms
            // wait or the JS call does not start a second init for the same load. The map data and
            // Sensor are serialized to JSON as interop arguments.
            if (shouldInitMap && !isLoading && locationMapData != null)
            {
                shouldInitMap = false;
                await Task.Delay(100);
                await JS.InvokeVoidAsync("Sensor3DMap.init", mapContainerId, locationMapData, Sensor);
            }
        }

        private async Task RefreshMapData()
        {
            // The spinner replaces the map container while loading, so init runs through the
            // shouldInitMap flag that LoadMapData sets, after the render that brings the
            // container back.
            await LoadMapData();
        }

        private async Task ResetPerspective()
        {
            await JS.InvokeVoidAsync("Sensor3DMap.resetView", mapContainerId);
        }

        /// <summary>
        /// Flips the flag and pushes it to the map; the drawer checkbox goes through On3DToggled
        /// instead.
        /// </summary>
        private async Task Toggle3DMode()
        {
            is3DEnabled = !is3DEnabled;
            await JS.InvokeVoidAsync("Sensor3DMap.toggle3D", mapContainerId, is3DEnabled);
        }

        private async Task On3DToggled(ChangeEventArgs e)
        {
            // A null event value is read as enabled.
            is3DEnabled = (bool)(e.Value ?? true);
            await JS.InvokeVoidAsync("Sensor3DMap.toggle3D", mapContainerId, is3DEnabled);
        }

        private void ToggleDrawer()
        {
            // Only flips state; the re-render that follows the click handler applies the CSS class
            // changes.
            isDrawerOpen = !isDrawerOpen;
        }

        public async ValueTask DisposeAsync()
        {
            try
            {
                // Every exception from the destroy call is swallowed, so disposal never throws,
                // even when the JS side cannot be reached.
                await JS.InvokeVoidAsync("Sensor3DMap.destroy", mapContainerId);
            }
            catch { }
        }
    }
}
