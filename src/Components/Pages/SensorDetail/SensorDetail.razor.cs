/*
 * Renders a sensor detail page as a hand-built Blazor render tree with three parts: a header, a
 * sidebar of metric cards, and a stage that shows either a telemetry chart or one of three child
 * tab components. On initialization it requires a logged-in user, loads the sensor by its route
 * id, picks the active metric from the route, and loads history for a one-day window. Preset
 * buttons, metric cards and the date handlers all lead into LoadMetricHistoryData, which stores
 * raw readings in metricHistory and uses a request counter so only the latest fetch is kept.
 * Rendering derives everything from that list on each pass: minimum, maximum and average cards,
 * readings averaged into minute, hour, day or month buckets, SVG coordinates in a 920 by 280
 * viewBox, sampled axis labels and a hover tooltip. The same raw readings can be exported as CSV,
 * which is shared through the system share sheet on Android and iOS and handed to a JavaScript
 * download function elsewhere.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Microsoft.Extensions.Localization;
using ElriRia.SensorTerminal.Resources.Localization;
using ElriRia.SensorTerminal.Services;
using ElriRia.SensorTerminal.Models;
using System.Text;
using System.Globalization;
using Microsoft.Maui.Storage;
using Microsoft.Maui.Devices;
using Microsoft.Maui.ApplicationModel.DataTransfer;

namespace ElriRia.SensorTerminal.Components.Pages.SensorDetail
{
    /// <summary>
    /// Both routes require a GUID id, so a URL with a non-GUID segment does not reach this page.
    /// The second route adds a metric key segment, which LoadSensorPageData matches against the
    /// sensor's available tabs.
    /// </summary>
    [Route("/sensor/{SensorId:guid}")]
    [Route("/sensor/{SensorId:guid}/{MetricKey}")]
    public class SensorDetail : ComponentBase
    {
        [Parameter] public Guid SensorId { get; set; }
        /// <summary>
        /// Null when the page is reached through the shorter route. LoadSensorPageData treats null
        /// and empty alike and falls back to the first available tab.
        /// </summary>
        [Parameter] public string MetricKey { get; set; }

        [Inject] private IStringLocalizer<AppResources> Loc { get; set; } = default!;
        [Inject] private IJSRuntime JS { get; set; } = default!;
        [Inject] private NavigationManager NavManager { get; set; } = default!;
        [Inject] private SensorService SensorService { get; set; } = default!;
        [Inject] private AuthService AuthService { get; set; } = default!;

        /// <summary>
        /// Null while loading, and also when the service returns no sensor for the id. In the
        /// second case BuildRenderTree shows the not-found state once isLoading is false.
        /// </summary>
        private SensorModel? sensor;
        /// <summary>
        /// Must equal a tab key exactly, because GetCurrentTab compares with ==. LoadSensorPageData
        /// keeps this true by storing the matched tab's own key rather than the route text.
        /// </summary>
        private string activeMetricKey = "Temperature";
        /// <summary>
        /// The values used are graph, map, responsible and notes. Any other value renders only the
        /// toolbar in the stage panel.
        /// </summary>
        private string activeViewMode = "graph"; // Initial tab: Graph
        /// <summary>
        /// Holds the raw readings for the active metric and time window as the service returned
        /// them. The summary cards, the chart and the CSV export all read this list.
        /// </summary>
        private List<SensorHistoryPoint> metricHistory = new();
        private bool isChartLoading = false;
        /// <summary>
        /// Incremented once per history fetch. Only the fetch that holds the latest number may
        /// store its result.
        /// </summary>
        private int historyRequest = 0;
        /// <summary>
        /// Starts true, so the first render, which happens before OnInitializedAsync finishes,
        /// shows the loading state instead of the not-found state.
        /// </summary>
        private bool isLoading = true;

        /// <summary>
        /// The date handlers set "custom". "1h" is the only value that uses clock time instead of
        /// whole days when the fetch window is built.
        /// </summary>
        private string selectedPreset = "1d"; // 1h, 1d, 7d, 30d, 1y, custom
        /// <summary>
        /// For every preset except 1h only the date part is used. LoadMetricHistoryData widens the
        /// range to run from midnight of fromDate through 23:59:59 of toDate.
        /// </summary>
        private DateTime fromDate = DateTime.Today;
        private DateTime toDate = DateTime.Today;
        /// <summary>
        /// Cleared on each new fetch, because the chart points it refers to are rebuilt from the
        /// new history.
        /// </summary>
        private PageChartPoint? hoveredPoint = null;

        /// <summary>
        /// One chart bucket: its axis label and the average of the readings that fell into it.
        /// </summary>
        private record AggregatedItem(string Label, double Value);

        /// <summary>
        /// X and Y are SVG coordinates inside the 920 by 280 viewBox. Value is the bucket average
        /// shown in the tooltip, and TimeString is the bucket's label.
        /// </summary>
        public record PageChartPoint(double X, double Y, double Value, string TimeString);

        /// <summary>
        /// LinePath and FillPath hold SVG path data. FillPath is LinePath closed down to the
        /// baseline at y 255 so the gradient can fill the area under the line.
        /// </summary>
        private record PageChartData(string LinePath, string FillPath, List<PageChartPoint> Points);

        /// <summary>
        /// Each sequence number is a fixed literal tied to its place in the source, as Blazor's
        /// diffing requires. The helpers own separate ranges: loading 2–5, not-found 6–16, header
        /// 17–48, layout 49–50 and 85, sidebar 51–84, and the stage from 86 up. New markup
        /// therefore needs unused numbers rather than renumbering existing ones.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "wall-container");

            // isLoading is checked before sensor, so a sensor that is still null during loading is
            // not reported as missing.
            if (isLoading)
            {
                RenderLoadingState(builder);
            }
            else if (sensor == null)
            {
                RenderNotFoundState(builder);
            }
            else
            {
                RenderHeader(builder, sensor);

                builder.OpenElement(49, "div");
                builder.AddAttribute(50, "class", "detail-main-layout");
                RenderMetricSidebar(builder, sensor);
                builder.AddMarkupContent(85, "\r\n\r\n            \r\n            ");
                RenderStagePanel(builder, sensor);
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        private void RenderLoadingState(RenderTreeBuilder builder)
        {
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "wall-empty-state");
            builder.AddMarkupContent(4, "\r\n            ⏳ ");
            builder.AddContent(5, Loc["FetchingData"].Value);
            builder.CloseElement();
        }

        private void RenderNotFoundState(RenderTreeBuilder builder)
        {
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "wall-empty-state");
            builder.AddMarkupContent(8, "\r\n            ⚠\uFE0F ");
            builder.AddContent(9, Loc["SensorNotFound"].Value);
            builder.AddMarkupContent(10, "\r\n            ");

            builder.OpenElement(11, "div");
            builder.AddAttribute(12, "class", "modal-footer-box");
            builder.OpenElement(13, "button");
            builder.AddAttribute(14, "class", "touch-btn btn-primary");
            // Returns to the dashboard root through NavigateBack, the same handler the header's
            // back button uses.
            builder.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, NavigateBack));
            builder.AddContent(16, Loc["ReturnToDashboard"].Value);
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }

        private void RenderHeader(RenderTreeBuilder builder, SensorModel current)
        {
            builder.OpenElement(17, "div");
            builder.AddAttribute(18, "class", "wall-header");

            builder.OpenElement(19, "div");
            builder.AddAttribute(20, "class", "wall-brand");
            builder.OpenElement(21, "button");
            builder.AddAttribute(22, "class", "icon-only-btn back-icon-btn");
            builder.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, NavigateBack));
            builder.AddAttribute(24, "title", Loc["ReturnToDashboard"].Value);
            builder.AddMarkupContent(25, "<span class=\"material-symbols-outlined\">arrow_back</span>");
            builder.CloseElement();
            builder.AddMarkupContent(26, "\r\n                <img src=\"images/logo.png\" class=\"wall-brand-logo\" alt=\"GaltaVan Logo\">\r\n                ");
            builder.OpenElement(27, "span");
            builder.AddAttribute(28, "class", "wall-brand-title");
            builder.AddContent(29, current.Name);
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(30, "\r\n            ");

            builder.OpenElement(31, "div");
            builder.AddAttribute(32, "class", "wall-header-actions");

            builder.OpenElement(33, "div");
            builder.AddAttribute(34, "class", "detail-header-meta");
            // The location chip is left out when the location name is null or empty. The MAC chip
            // that follows is drawn in both cases.
            if (!string.IsNullOrEmpty(current.LocationName))
            {
                builder.OpenElement(35, "span");
                builder.AddAttribute(36, "class", "meta-chip");
                builder.AddMarkupContent(37, "📍 ");
                builder.AddContent(38, current.LocationName);
                builder.CloseElement();
            }
            builder.OpenElement(39, "span");
            builder.AddAttribute(40, "class", "meta-chip mac-chip");
            builder.AddContent(41, "MAC: ");
            builder.AddContent(42, current.MacAddress);
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(43, "\r\n                ");

            builder.OpenElement(44, "div");
            // StatusBadgeClass is appended to the base class list, so an empty value leaves a
            // plain capsule badge.
            builder.AddAttribute(45, "class", "capsule-badge " + current.StatusBadgeClass);
            builder.AddMarkupContent(46, "<span class=\"badge-dot\"></span>\r\n                    ");
            builder.OpenElement(47, "span");
            builder.AddContent(48, current.StatusText);
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }

        private void RenderMetricSidebar(RenderTreeBuilder builder, SensorModel current)
        {
            builder.OpenElement(51, "aside");
            builder.AddAttribute(52, "class", "detail-sidebar-panel");

            builder.OpenElement(53, "div");
            builder.AddAttribute(54, "class", "sidebar-panel-header");
            builder.AddMarkupContent(55, "<span class=\"material-symbols-outlined\">tune</span>\r\n                    ");
            builder.OpenElement(56, "span");
            builder.AddContent(57, Loc["SensorMetrics"].Value);
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(58, "\r\n\r\n                ");

            builder.OpenElement(59, "div");
            builder.AddAttribute(60, "class", "sidebar-metrics-list");
            // The tabs are read from the sensor on every render, so the values shown follow
            // whatever the model holds at that moment.
            foreach (var tab in current.GetAvailableMetricTabs())
            {
                // A card is highlighted only in graph mode. In the map, team or notes views no
                // card is active, even though activeMetricKey keeps its value.
                bool isActive = activeViewMode == "graph" && activeMetricKey == tab.Key;

                builder.OpenElement(61, "button");
                builder.AddAttribute(62, "class", "sidebar-metric-card " + (isActive ? "active" : ""));
                // The foreach variable gets a new scope on each iteration, so each lambda captures
                // its own tab key.
                builder.AddAttribute(63, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectMetricTab(tab.Key)));

                builder.OpenElement(64, "div");
                builder.AddAttribute(65, "class", "metric-card-left");
                builder.OpenElement(66, "span");
                builder.AddAttribute(67, "class", "material-symbols-outlined metric-icon");
                builder.AddContent(68, tab.Icon);
                builder.CloseElement();
                builder.AddMarkupContent(69, "\r\n                                ");
                builder.OpenElement(70, "div");
                builder.AddAttribute(71, "class", "metric-name-box");
                builder.OpenElement(72, "span");
                builder.AddAttribute(73, "class", "metric-name");
                builder.AddContent(74, tab.Name);
                builder.CloseElement();
                builder.AddMarkupContent(75, "\r\n                                    ");
                builder.OpenElement(76, "span");
                builder.AddAttribute(77, "class", "metric-unit");
                builder.AddContent(78, tab.Unit);
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();

                builder.AddMarkupContent(79, "\r\n                            ");

                builder.OpenElement(80, "div");
                builder.AddAttribute(81, "class", "metric-card-right");
                builder.OpenElement(82, "span");
                builder.AddAttribute(83, "class", "metric-val");
                // N1 formats in the current culture with one decimal place and group separators.
                // For example, 1234.56 shows as "1,234.6" in an English culture. A missing value
                // shows as a dash.
                builder.AddContent(84, tab.Value.HasValue ? tab.Value.Value.ToString("N1") : "—");
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();

            builder.CloseElement();
        }

        private void RenderStagePanel(RenderTreeBuilder builder, SensorModel current)
        {
            builder.OpenElement(86, "main");
            builder.AddAttribute(87, "class", "detail-stage-panel");

            builder.OpenElement(88, "div");
            builder.AddAttribute(89, "class", "stage-toolbar-row");
            // The view-mode bar is shown in every mode. The range presets and the export button
            // appear only with the graph.
            RenderViewModeBar(builder);
            if (activeViewMode == "graph")
            {
                RenderGraphFilters(builder);
            }
            builder.CloseElement();

            // At most one content branch renders. An unrecognized mode leaves the panel with only
            // its toolbar.
            if (activeViewMode == "graph")
            {
                RenderSummaryCards(builder, current);
                RenderChartBox(builder);
            }
            else if (activeViewMode == "map")
            {
                // The child components use sequence numbers from 361 up, which is above every
                // number the graph helpers use.
                builder.OpenComponent<_Sensor3DMapTab>(361);
                builder.AddComponentParameter(362, "Sensor", current);
                builder.AddComponentParameter(363, "SensorId", current.Id);
                builder.CloseComponent();
            }
            else if (activeViewMode == "responsible")
            {
                builder.OpenComponent<_SensorResponsibleTab>(364);
                builder.AddComponentParameter(365, "SensorId", current.Id);
                builder.AddComponentParameter(366, "SensorName", current.Name);
                builder.CloseComponent();
            }
            else if (activeViewMode == "notes")
            {
                builder.OpenComponent<_SensorNotesTab>(367);
                builder.AddComponentParameter(368, "SensorId", current.Id);
                builder.AddComponentParameter(369, "SensorName", current.Name);
                builder.CloseComponent();
            }

            builder.CloseElement();
        }

        private void RenderViewModeBar(RenderTreeBuilder builder)
        {
            builder.OpenElement(90, "div");
            builder.AddAttribute(91, "class", "view-mode-segmented-bar");

            // RenderViewModeButton uses sequence through sequence + 8. The buttons therefore start
            // ten apart, at 92, 102 and 112, and the separator markup fills the gaps at 101, 111
            // and 121.
            RenderViewModeButton(builder, 92, "graph", "monitoring", "TelemetryGraph", "Graph");
            builder.AddMarkupContent(101, "\r\n                        ");
            RenderViewModeButton(builder, 102, "map", "map", "FloorPlanMap", "Map");
            builder.AddMarkupContent(111, "\r\n                        ");
            RenderViewModeButton(builder, 112, "responsible", "group", "ResponsibleCaretakers", "Team");
            builder.AddMarkupContent(121, "\r\n                        ");

            // The Notes button is built inline with fixed English labels rather than through
            // RenderViewModeButton, and it uses numbers 122 to 127.
            builder.OpenElement(122, "button");
            builder.AddAttribute(123, "class", "view-mode-seg-btn " + (activeViewMode == "notes" ? "active" : ""));
            builder.AddAttribute(124, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetViewMode("notes")));
            builder.AddMarkupContent(125, "<span class=\"material-symbols-outlined\">edit_note</span>\r\n                            ");
            builder.AddMarkupContent(126, "<span class=\"seg-btn-text-full\">Notes</span>\r\n                            ");
            builder.AddMarkupContent(127, "<span class=\"seg-btn-text-short\">Notes</span>");
            builder.CloseElement();

            builder.CloseElement();
        }

        /// <summary>
        /// The full label is looked up in the localizer by fullLabelKey. The short label and the
        /// icon name are concatenated into raw markup as given, so callers pass plain literal text.
        /// </summary>
        private void RenderViewModeButton(RenderTreeBuilder builder, int sequence, string mode, string icon, string fullLabelKey, string shortLabel)
        {
            builder.OpenElement(sequence, "button");
            builder.AddAttribute(sequence + 1, "class", "view-mode-seg-btn " + (activeViewMode == mode ? "active" : ""));
            // mode is a method parameter, so each button's closure keeps the mode it was built
            // with.
            builder.AddAttribute(sequence + 2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetViewMode(mode)));
            builder.AddMarkupContent(sequence + 3, "<span class=\"material-symbols-outlined\">" + icon + "</span>\r\n                            ");
            builder.OpenElement(sequence + 4, "span");
            builder.AddAttribute(sequence + 5, "class", "seg-btn-text-full");
            builder.AddContent(sequence + 6, Loc[fullLabelKey].Value);
            builder.CloseElement();
            builder.AddMarkupContent(sequence + 7, "\r\n                            ");
            builder.AddMarkupContent(sequence + 8, "<span class=\"seg-btn-text-short\">" + shortLabel + "</span>");
            builder.CloseElement();
        }

        private void RenderGraphFilters(RenderTreeBuilder builder)
        {
            builder.OpenElement(128, "div");
            builder.AddAttribute(129, "class", "wall-toolbar-filters");

            builder.OpenElement(130, "div");
            builder.AddAttribute(131, "class", "range-preset-group");
            // Each preset button uses four numbers, sequence through sequence + 3. The calls are
            // five apart, and the separator markup takes the fifth number.
            RenderPresetButton(builder, 132, "1h", "1h");
            builder.AddMarkupContent(136, "\r\n                                ");
            // The "1d" preset is labelled 24h. SelectPreset gives it, like any key it does not
            // list, a range that starts and ends today.
            RenderPresetButton(builder, 137, "1d", "24h");
            builder.AddMarkupContent(141, "\r\n                                ");
            RenderPresetButton(builder, 142, "7d", "7d");
            builder.AddMarkupContent(146, "\r\n                                ");
            RenderPresetButton(builder, 147, "30d", "30d");
            builder.AddMarkupContent(151, "\r\n                                ");
            RenderPresetButton(builder, 152, "1y", "1y");
            builder.CloseElement();

            builder.AddMarkupContent(156, "\r\n                            ");

            builder.OpenElement(157, "button");
            builder.AddAttribute(158, "class", "icon-only-btn export-btn");
            // The export writes the raw readings of the current window, not the averaged chart
            // buckets.
            builder.AddAttribute(159, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ExportCsvData));
            builder.AddAttribute(160, "title", "Export CSV Data");
            builder.AddMarkupContent(161, "<span class=\"material-symbols-outlined\">download</span>");
            builder.CloseElement();

            builder.CloseElement();
        }

        private void RenderPresetButton(RenderTreeBuilder builder, int sequence, string preset, string label)
        {
            builder.OpenElement(sequence, "button");
            builder.AddAttribute(sequence + 1, "class", "preset-pill-btn " + (selectedPreset == preset ? "active" : ""));
            builder.AddAttribute(sequence + 2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectPreset(preset)));
            builder.AddContent(sequence + 3, label);
            builder.CloseElement();
        }

        private void RenderSummaryCards(RenderTreeBuilder builder, SensorModel current)
        {
            builder.OpenElement(162, "div");
            builder.AddAttribute(163, "class", "detail-summary-grid");

            // All three range statistics read metricHistory. With no readings each one falls back
            // to the current tab value, so the three range cards then show the same number as the
            // current reading.
            var tab = GetCurrentTab();
            double? currentValue = tab.Value;
            double lowest = GetMinVal();
            double highest = GetMaxVal();
            double average = GetAvgVal();

            builder.OpenElement(164, "div");
            builder.AddAttribute(165, "class", "elriria-card summary-card");
            // The current reading comes from the tab's live value, not from the history list. It
            // does not change when the period changes.
            builder.AddMarkupContent(166, "<div class=\"summary-card-label\">Current Reading</div>\r\n                            ");
            builder.OpenElement(167, "div");
            builder.AddAttribute(168, "class", "summary-card-value");
            builder.OpenElement(169, "span");
            builder.AddAttribute(170, "class", "material-symbols-outlined");
            builder.AddContent(171, tab.Icon);
            builder.CloseElement();
            builder.AddMarkupContent(172, "\r\n                                ");
            builder.OpenElement(173, "span");
            builder.AddContent(174, currentValue.HasValue ? currentValue.Value.ToString("N1") : "—");
            builder.AddContent(175, " ");
            builder.AddContent(176, tab.Unit);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(177, "\r\n                            ");
            builder.OpenElement(178, "div");
            builder.AddAttribute(179, "class", "summary-card-sub");
            builder.AddContent(180, "Updated ");
            builder.AddContent(181, current.FormattedLastUpdate);
            builder.AddContent(182, " ago");
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(183, "\r\n\r\n                        ");
            // RenderRangeStatCard uses sequence through sequence + 16, so the cards start at 184,
            // 202 and 220. The last card ends at 236, just below the chart box's first number,
            // 237.
            RenderRangeStatCard(builder, 184, "Lowest (", "arrow_downward", lowest, tab.Unit, "Minimum recorded");
            builder.AddMarkupContent(201, "\r\n\r\n                        ");
            RenderRangeStatCard(builder, 202, "Highest (", "arrow_upward", highest, tab.Unit, "Maximum recorded");
            builder.AddMarkupContent(219, "\r\n\r\n                        ");
            RenderRangeStatCard(builder, 220, "Average (", "analytics", average, tab.Unit, "Mean telemetry value");

            builder.CloseElement();
        }

        /// <summary>
        /// The caption is joined with the period label and a closing parenthesis; for example,
        /// "Lowest (" becomes "Lowest (24 Hours)" for the 1d preset. The icon and footnote are
        /// concatenated into raw markup, so they must be plain literal text.
        /// </summary>
        private void RenderRangeStatCard(RenderTreeBuilder builder, int sequence, string caption, string icon, double value, string unit, string footnote)
        {
            builder.OpenElement(sequence, "div");
            builder.AddAttribute(sequence + 1, "class", "elriria-card summary-card");

            builder.OpenElement(sequence + 2, "div");
            builder.AddAttribute(sequence + 3, "class", "summary-card-label");
            builder.AddContent(sequence + 4, caption);
            builder.AddContent(sequence + 5, GetPeriodRangeLabel());
            builder.AddContent(sequence + 6, ")");
            builder.CloseElement();

            builder.AddMarkupContent(sequence + 7, "\r\n                            ");

            builder.OpenElement(sequence + 8, "div");
            builder.AddAttribute(sequence + 9, "class", "summary-card-value");
            builder.AddMarkupContent(sequence + 10, "<span class=\"material-symbols-outlined\">" + icon + "</span>\r\n                                ");
            builder.OpenElement(sequence + 11, "span");
            // Formatted with N1 in the current culture, the same format the sidebar and the
            // current-reading card use.
            builder.AddContent(sequence + 12, value.ToString("N1"));
            builder.AddContent(sequence + 13, " ");
            builder.AddContent(sequence + 14, unit);
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(sequence + 15, "\r\n                            ");
            builder.AddMarkupContent(sequence + 16, "<div class=\"summary-card-sub\">" + footnote + "</div>");

            builder.CloseElement();
        }

        private void RenderChartBox(RenderTreeBuilder builder)
        {
            builder.OpenElement(237, "div");
            builder.AddAttribute(238, "class", "detail-page-chart-box");

            builder.OpenElement(239, "div");
            builder.AddAttribute(240, "class", "chart-box-header");
            builder.OpenElement(241, "div");
            builder.OpenElement(242, "h3");
            builder.AddAttribute(243, "class", "chart-box-title");
            builder.AddContent(244, GetCurrentTab().Name);
            builder.AddContent(245, " Telemetry Trend");
            builder.CloseElement();
            builder.AddMarkupContent(246, "\r\n                                ");
            builder.OpenElement(247, "span");
            builder.AddAttribute(248, "class", "chart-box-sub");
            // The description and the date range are computed from the same day span that
            // GetPageChartData passes to the bucketing code, so the subtitle names the grouping
            // actually drawn. The dates use the current culture's month names.
            builder.AddContent(249, GetAggregationDescription());
            builder.AddMarkupContent(250, " • Range: ");
            builder.AddContent(251, fromDate.ToString("dd MMM yyyy"));
            builder.AddContent(252, " - ");
            builder.AddContent(253, toDate.ToString("dd MMM yyyy"));
            builder.CloseElement();
            builder.CloseElement();
            if (isChartLoading)
            {
                builder.AddMarkupContent(254, "<span class=\"chart-loading-tag\">⏳ Syncing history...</span>");
            }
            builder.CloseElement();

            // The loading branch is checked first, so the previous history is not drawn while a
            // new fetch is in flight.
            if (isChartLoading)
            {
                builder.OpenElement(255, "div");
                builder.AddAttribute(256, "class", "chart-empty-state");
                builder.AddMarkupContent(257, "<span class=\"material-symbols-outlined animate-spin\">sync</span>\r\n                                ");
                builder.OpenElement(258, "span");
                builder.AddContent(259, "Loading ");
                builder.AddContent(260, GetCurrentTab().Name);
                builder.AddContent(261, " history...");
                builder.CloseElement();
                builder.CloseElement();
            }
            else if (!HasHistoryData())
            {
                builder.OpenElement(262, "div");
                builder.AddAttribute(263, "class", "chart-empty-state");
                builder.AddMarkupContent(264, "\r\n                                No ");
                builder.AddContent(265, GetCurrentTab().Name);
                builder.AddMarkupContent(266, " records available for selected period.\r\n                            ");
                builder.CloseElement();
            }
            else
            {
                // Chart data is rebuilt from metricHistory on every render. No copy is cached
                // between renders.
                RenderChartViewport(builder, GetPageChartData());
            }

            builder.CloseElement();
        }

        private void RenderChartViewport(RenderTreeBuilder builder, PageChartData chart)
        {
            builder.OpenElement(267, "div");
            builder.AddAttribute(268, "class", "sparkline-chart-viewport");

            // preserveAspectRatio none stretches the 920 by 280 coordinate space to fill the box.
            // The plot uses x from 50 to 880, y from 25 (highest value) to 255 (lowest value), and
            // places time labels at y 268.
            builder.OpenElement(269, "svg");
            builder.AddAttribute(270, "class", "detail-sparkline-svg");
            builder.AddAttribute(271, "viewBox", "0 0 920 280");
            builder.AddAttribute(272, "preserveAspectRatio", "none");
            // The gradient id is referenced by the fill path through url(#detail-page-chart-fill),
            // so renaming one requires renaming the other. The fill fades from 25% opacity at the
            // top to fully transparent at the bottom.
            builder.AddMarkupContent(273, "<defs><linearGradient id=\"detail-page-chart-fill\" x1=\"0\" x2=\"0\" y1=\"0\" y2=\"1\"><stop offset=\"0%\" stop-color=\"var(--primary)\" stop-opacity=\"0.25\"></stop>\r\n                                            <stop offset=\"100%\" stop-color=\"var(--primary)\" stop-opacity=\"0.0\"></stop></linearGradient></defs>");

            // The grid is emitted first because SVG paints in document order. This keeps the grid
            // lines under the filled area and the data line.
            RenderValueGridLines(builder);

            builder.OpenElement(293, "path");
            builder.AddAttribute(294, "d", chart.FillPath);
            builder.AddAttribute(295, "fill", "url(#detail-page-chart-fill)");
            builder.CloseElement();
            builder.AddMarkupContent(296, "\r\n                                    ");
            builder.OpenElement(297, "path");
            builder.AddAttribute(298, "d", chart.LinePath);
            builder.AddAttribute(299, "fill", "none");
            builder.AddAttribute(300, "stroke", "var(--primary)");
            builder.AddAttribute(301, "stroke-width", "2.5");
            builder.AddAttribute(302, "stroke-linecap", "round");
            builder.AddAttribute(303, "stroke-linejoin", "round");
            builder.CloseElement();

            // Only a sampled subset of points gets a time label, which keeps the labels from
            // crowding. Each label is centered under its point's x position.
            foreach (var label in GetSampledTimePoints(chart.Points))
            {
                builder.OpenElement(304, "g");
                builder.OpenElement(305, "text");
                builder.AddAttribute(306, "x", label.X.ToString("F1", CultureInfo.InvariantCulture));
                builder.AddAttribute(307, "y", "268");
                builder.AddAttribute(308, "text-anchor", "middle");
                builder.AddAttribute(309, "font-size", "11");
                builder.AddAttribute(310, "fill", "var(--on-surface-variant)");
                builder.AddAttribute(311, "font-family", "Manrope");
                builder.AddContent(312, label.TimeString);
                builder.CloseElement();
                builder.CloseElement();
            }

            // Each point gets a small visible dot and, on top of it, a transparent circle of
            // radius 14 that receives the mouse events. This gives a larger target than the
            // 4.5-radius dot.
            foreach (var pt in chart.Points)
            {
                builder.OpenElement(313, "circle");
                builder.AddAttribute(314, "cx", pt.X.ToString("F1", CultureInfo.InvariantCulture));
                builder.AddAttribute(315, "cy", pt.Y.ToString("F1", CultureInfo.InvariantCulture));
                builder.AddAttribute(316, "r", "4.5");
                builder.AddAttribute(317, "fill", "var(--primary)");
                builder.AddAttribute(318, "stroke", "white");
                builder.AddAttribute(319, "stroke-width", "2");
                builder.CloseElement();
                builder.AddMarkupContent(320, "\r\n                                        ");
                builder.OpenElement(321, "circle");
                builder.AddAttribute(322, "cx", pt.X.ToString("F1", CultureInfo.InvariantCulture));
                builder.AddAttribute(323, "cy", pt.Y.ToString("F1", CultureInfo.InvariantCulture));
                builder.AddAttribute(324, "r", "14");
                builder.AddAttribute(325, "fill", "transparent");
                builder.AddAttribute(326, "class", "chart-hitbox");
                // pt is the loop variable of this iteration, so each hitbox sets its own point as
                // hovered.
                builder.AddAttribute(327, "onmouseover", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetHoveredPoint(pt)));
                builder.AddAttribute(328, "onmouseleave", EventCallback.Factory.Create<MouseEventArgs>(this, ClearHoveredPoint));
                builder.CloseElement();
            }

            // The tooltip is drawn last so it paints above every dot and hitbox.
            if (hoveredPoint != null)
            {
                RenderHoverTooltip(builder, hoveredPoint);
            }

            builder.CloseElement();
            builder.CloseElement();
        }

        private void RenderValueGridLines(RenderTreeBuilder builder)
        {
            double lower = GetMinVal();
            double upper = GetMaxVal();
            // A flat series would give a zero span and five identical tick labels, so the range is
            // widened by one unit each way. A non-negative lower bound is clamped at 0, so for a
            // flat reading of 0.5 the ticks run 0 to 1.5; a flat -5 runs -6 to -4.
            if (Math.Abs(upper - lower) < 0.01)
            {
                upper = lower + 1;
                lower = lower < 0 ? lower - 1 : Math.Max(0, lower - 1);
            }
            double span = upper - lower;

            // Draws five grid lines from y 240 up to y 30, 52.5 apart. The tick values rise from
            // lower to upper in quarters; for example, a lower value of 10 and an upper value of
            // 30 give 10, 15, 20, 25 and 30.
            for (int step = 0; step <= 4; step++)
            {
                double lineY = 240 - step * 52.5;
                double tickValue = lower + span * (step / 4.0);
                string lineYText = lineY.ToString("F1", CultureInfo.InvariantCulture);

                builder.OpenElement(274, "line");
                builder.AddAttribute(275, "x1", "60");
                builder.AddAttribute(276, "y1", lineYText);
                builder.AddAttribute(277, "x2", "880");
                builder.AddAttribute(278, "y2", lineYText);
                builder.AddAttribute(279, "stroke", "var(--surface-variant)");
                builder.AddAttribute(280, "stroke-dasharray", "4,4");
                builder.AddAttribute(281, "stroke-width", "1");
                builder.CloseElement();
                builder.AddMarkupContent(282, "\r\n                                        ");
                builder.OpenElement(283, "g");
                builder.OpenElement(284, "text");
                // The labels end at x 50, just left of the lines, which start at x 60. They sit 4
                // units below each line so the text appears vertically centered on it.
                builder.AddAttribute(285, "x", "50");
                builder.AddAttribute(286, "y", (lineY + 4).ToString("F1", CultureInfo.InvariantCulture));
                builder.AddAttribute(287, "text-anchor", "end");
                builder.AddAttribute(288, "font-size", "11");
                builder.AddAttribute(289, "font-weight", "600");
                builder.AddAttribute(290, "fill", "var(--on-surface-variant)");
                builder.AddAttribute(291, "font-family", "Manrope");
                builder.AddContent(292, tickValue.ToString("N1"));
                builder.CloseElement();
                builder.CloseElement();
            }
        }

        private void RenderHoverTooltip(RenderTreeBuilder builder, PageChartPoint point)
        {
            // Draws a dashed vertical guide at the point's x position, from y 20 down to y 240.
            builder.OpenElement(329, "line");
            builder.AddAttribute(330, "x1", point.X.ToString("F1", CultureInfo.InvariantCulture));
            builder.AddAttribute(331, "y1", "20");
            builder.AddAttribute(332, "x2", point.X.ToString("F1", CultureInfo.InvariantCulture));
            builder.AddAttribute(333, "y2", "240");
            builder.AddAttribute(334, "stroke", "var(--primary)");
            builder.AddAttribute(335, "stroke-dasharray", "3,3");
            builder.AddAttribute(336, "stroke-width", "1.5");
            builder.CloseElement();
            builder.AddMarkupContent(337, "\r\n                                        ");
            builder.OpenElement(338, "circle");
            builder.AddAttribute(339, "cx", point.X.ToString("F1", CultureInfo.InvariantCulture));
            builder.AddAttribute(340, "cy", point.Y.ToString("F1", CultureInfo.InvariantCulture));
            builder.AddAttribute(341, "r", "6.5");
            builder.AddAttribute(342, "fill", "var(--primary)");
            builder.AddAttribute(343, "stroke", "white");
            builder.AddAttribute(344, "stroke-width", "2.5");
            builder.CloseElement();

            // The 130-wide box is centered on the point (X − 65) and then clamped to the range 60
            // to 740, so it stays between x 60 and x 870. For example, a point at x 880 gives 815,
            // which is clamped to 740.
            double boxX = Math.Min(Math.Max(point.X - 65, 60), 740);
            // The box is placed 45 units above the point but never higher than y 10. For example,
            // a point at the top, y 25, gives −20, which is clamped to 10.
            double boxY = Math.Max(point.Y - 45, 10);

            builder.OpenElement(345, "g");
            builder.AddAttribute(346, "transform", "translate(" + boxX.ToString("F1", CultureInfo.InvariantCulture) + ", " + boxY.ToString("F1", CultureInfo.InvariantCulture) + ")");
            builder.AddMarkupContent(347, "<rect width=\"130\" height=\"34\" rx=\"6\" fill=\"var(--inverse-surface)\" opacity=\"0.92\"></rect>\r\n                                            ");
            builder.OpenElement(348, "text");
            // The text is centered in the 130-wide box at x 65, half its width.
            builder.AddAttribute(349, "x", "65");
            builder.AddAttribute(350, "y", "21");
            builder.AddAttribute(351, "text-anchor", "middle");
            builder.AddAttribute(352, "fill", "#ffffff");
            builder.AddAttribute(353, "font-size", "11");
            builder.AddAttribute(354, "font-weight", "600");
            builder.AddAttribute(355, "font-family", "Manrope");
            builder.AddContent(356, point.TimeString);
            builder.AddContent(357, " | ");
            builder.AddContent(358, point.Value.ToString("N1"));
            builder.AddContent(359, " ");
            builder.AddContent(360, GetCurrentTab().Unit);
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// When the user is not logged in, the method redirects and returns without loading.
        /// isLoading stays true, so only the loading state renders until the navigation takes over.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            // Force user to login before allowing detail views
            if (!AuthService.IsLoggedIn)
            {
                // The two false arguments are forceLoad and replace. The navigation happens on the
                // client side and adds a history entry.
                NavManager.NavigateTo("/login", false, false);
                return;
            }

            await LoadSensorPageData();
        }

        /// <summary>
        /// Called only from OnInitializedAsync. isLoading stays true across both the sensor fetch
        /// and the first history fetch, so the page appears with the chart already filled. An
        /// exception from GetSensorByIdAsync propagates and leaves isLoading true.
        /// </summary>
        private async Task LoadSensorPageData()
        {
            isLoading = true;
            sensor = await SensorService.GetSensorByIdAsync(SensorId);
            if (sensor != null)
            {
                // Validate active metric is one available, else default
                var tabs = sensor.GetAvailableMetricTabs();
                // The route MetricKey is matched case-insensitively, and the key of the tab that
                // matched is stored.
                activeMetricKey = string.IsNullOrEmpty(MetricKey) || !tabs.Any(t => t.Key.Equals(MetricKey, StringComparison.OrdinalIgnoreCase)) 
                    ? (tabs.FirstOrDefault()?.Key ?? "Temperature") 
                    : tabs.First(t => t.Key.Equals(MetricKey, StringComparison.OrdinalIgnoreCase)).Key;

                await SelectPreset("1d"); // Default range 24h
            }
            // This line is also reached when no sensor was found. That lets the not-found state
            // render.
            isLoading = false;
        }

        /// <summary>
        /// Every preset ends today, and fromDate counts back so that today is included. 7d starts
        /// six days back for seven calendar days, 30d starts 29 days back for thirty days, and 1y
        /// starts one year back. 1h and 1d both start today; 1h ignores these dates when the fetch
        /// window is built.
        /// </summary>
        private async Task SelectPreset(string preset)
        {
            selectedPreset = preset;
            toDate = DateTime.Today;
            fromDate = preset switch
            {
                "7d" => DateTime.Today.AddDays(-6),
                "30d" => DateTime.Today.AddDays(-29),
                "1y" => DateTime.Today.AddYears(-1),
                _ => DateTime.Today
            };

            // Called after the dates are set, so LoadMetricHistoryData builds its window from the
            // new range. History is fetched again even when the same preset is clicked twice.
            await LoadMetricHistoryData(activeMetricKey);
        }

        /// <summary>
        /// The input is parsed with the current culture. A null or unparsable value leaves the
        /// range and preset unchanged and fetches nothing.
        /// </summary>
        private async Task OnFromDateChanged(ChangeEventArgs e)
        {
            if (DateTime.TryParse(e.Value?.ToString(), out var d))
            {
                fromDate = d;
                selectedPreset = "custom";
                await LoadMetricHistoryData(activeMetricKey);
            }
        }

        /// <summary>
        /// With the preset set to custom, the fetch then runs from midnight of fromDate to the last
        /// second of this new end day.
        /// </summary>
        private async Task OnToDateChanged(ChangeEventArgs e)
        {
            if (DateTime.TryParse(e.Value?.ToString(), out var d))
            {
                toDate = d;
                selectedPreset = "custom";
                await LoadMetricHistoryData(activeMetricKey);
            }
        }

        /// <summary>
        /// Only the view changes here; nothing is fetched. Returning to the graph shows the history
        /// already held.
        /// </summary>
        private void SetViewMode(string mode)
        {
            activeViewMode = mode;
        }

        /// <summary>
        /// The view is switched to graph before the key check. Clicking the active card from
        /// another view therefore just returns to the chart, without refetching or changing the
        /// URL.
        /// </summary>
        private async Task SelectMetricTab(string key)
        {
            activeViewMode = "graph";
            if (activeMetricKey == key) return;
            activeMetricKey = key;

            // Update browser URL silently
            NavManager.NavigateTo($"/sensor/{SensorId}/{key}", forceLoad: false);

            // key now equals activeMetricKey. It is passed so the fetch asks for the metric that
            // was just chosen.
            await LoadMetricHistoryData(key);
        }

        private void SelectMapTab()
        {
            SetViewMode("map");
        }

        private async Task LoadMetricHistoryData(string key)
        {
            // The spinner flag and the hover reset are rendered before the await, so the old chart
            // is replaced by the loading state right away.
            isChartLoading = true;
            hoveredPoint = null;
            StateHasChanged();
            // Only the latest request may store its result, so a slower earlier fetch for another
            // metric or period cannot overwrite it.
            int request = ++historyRequest;

            try
            {
                // The 1h preset uses the current clock time for both ends. Other presets use whole
                // local days, from midnight of fromDate to one second before the midnight that
                // follows toDate. For example, the 1d preset covers today from 00:00:00 through
                // 23:59:59.
                DateTime start = selectedPreset == "1h" 
                    ? DateTime.Now.AddHours(-1) 
                    : fromDate.Date;
                
                DateTime end = selectedPreset == "1h" 
                    ? DateTime.Now 
                    : toDate.Date.AddDays(1).AddSeconds(-1);

                var history = await SensorService.FetchSensorHistoryRangeAsync(SensorId, key, start, end);
                // A response from an older request is dropped, because a newer request has already
                // changed historyRequest.
                if (request == historyRequest) metricHistory = history;
            }
            catch (Exception)
            {
                // A failed fetch empties the list, so the chart shows the no-records message and
                // the summary cards fall back to the current value.
                metricHistory = new List<SensorHistoryPoint>();
            }
            finally
            {
                // Runs after both success and failure, so the spinner always clears and the page
                // re-renders with the result.
                isChartLoading = false;
                StateHasChanged();
            }
        }

        private MetricTab GetCurrentTab()
        {
            // Before the sensor is loaded an empty tab is returned. This lets render code read
            // Name, Unit and Value without null checks.
            if (sensor == null) return new MetricTab();
            var tabs = sensor.GetAvailableMetricTabs();
            // Falls back to the first tab when the key does not match, and to an empty tab when
            // the sensor offers no metric tabs at all.
            return tabs.FirstOrDefault(t => t.Key == activeMetricKey) ?? tabs.FirstOrDefault() ?? new MetricTab();
        }

        private bool HasHistoryData()
        {
            return metricHistory != null && metricHistory.Count > 0;
        }

        private double GetMinVal()
        {
            // Falls back to the tab's live value, and to 0 when that is null too. GetMaxVal and
            // GetAvgVal below use the same fallback.
            if (!HasHistoryData()) return GetCurrentTab().Value ?? 0;
            return metricHistory!.Min(h => h.Value);
        }

        private double GetMaxVal()
        {
            if (!HasHistoryData()) return GetCurrentTab().Value ?? 0;
            return metricHistory!.Max(h => h.Value);
        }

        private double GetAvgVal()
        {
            if (!HasHistoryData()) return GetCurrentTab().Value ?? 0;
            return metricHistory!.Average(h => h.Value);
        }

        private void SetHoveredPoint(PageChartPoint pt)
        {
            hoveredPoint = pt;
        }

        private void ClearHoveredPoint()
        {
            hoveredPoint = null;
        }

        /// <summary>
        /// The span counts whole calendar days between the two dates, so the presets give 0, 6, 29,
        /// and 365 or 366. Spans up to 1 read "24 Hours", up to 7 "7 Days", up to 31 "30 Days", and
        /// longer spans "1 Year". A custom three-day range is therefore labelled "7 Days".
        /// </summary>
        private string GetPeriodRangeLabel()
        {
            if (selectedPreset == "1h") return "1 Hour";
            var days = (toDate.Date - fromDate.Date).TotalDays;
            return days <= 1 ? "24 Hours" :
                   days <= 7 ? "7 Days" :
                   days <= 31 ? "30 Days" :
                   "1 Year";
        }

        /// <summary>
        /// The thresholds 1 and 31 match AggregateHistoryPoints, so the subtitle names the grouping
        /// that is drawn. Both places must change together.
        /// </summary>
        private string GetAggregationDescription()
        {
            if (selectedPreset == "1h") return "Minute Readings";
            var days = (toDate.Date - fromDate.Date).TotalDays;
            return days <= 1 ? "Hourly Average" :
                   days <= 31 ? "Daily Average" :
                   "Monthly Average";
        }

        private PageChartData GetPageChartData()
        {
            // Passes the same day span and preset that the period label and subtitle use.
            return BuildPageChartData(metricHistory ?? new List<SensorHistoryPoint>(), (toDate.Date - fromDate.Date).TotalDays, selectedPreset);
        }

        private static PageChartData BuildPageChartData(List<SensorHistoryPoint> histories, double daysRange, string preset)
        {
            // With no readings, returns a flat line across the middle at y 140 and a rectangle
            // down to the baseline at 255, with no points.
            if (histories.Count == 0)
            {
                return new PageChartData("M50,140 L880,140", "M50,140 L880,140 L880,255 L50,255 Z", new List<PageChartPoint>());
            }

            // The count passed is the bucket count, which is always at least one here because the
            // raw list is not empty.
            var timeSeries = AggregateHistoryPoints(histories, daysRange, preset);
            var points = ComputePageChartPoints(timeSeries, timeSeries.Count);

            // Invariant formatting keeps a decimal dot, because a comma would split the SVG
            // coordinate pairs. For example, three points give "M 50.0,255.0 L 465.0,140.0 L
            // 880.0,25.0".
            string pathData = "M " + string.Join(" L ", points.Select(p => FormattableString.Invariant($"{p.X:F1},{p.Y:F1}")));
            // Closing the path drops from the last point to the bottom-right corner, runs across
            // to the bottom-left corner, and returns to the first point. With points spanning x 50
            // to 880, this shades the whole area under the line.
            string fillPath = pathData + " L 880,255 L 50,255 Z";
            return new PageChartData(pathData, fillPath, points);
        }

        /// <summary>
        /// Chooses the bucket size: per minute for 1h, per hour for spans up to 1 day, per day up
        /// to 31 days, and per calendar month beyond that. Each bucket is the average of its
        /// readings, and buckets are returned in time order.
        /// </summary>
        private static List<AggregatedItem> AggregateHistoryPoints(List<SensorHistoryPoint> raw, double daysRange, string preset)
        {
            if (preset == "1h")
            {
                // Groups by the minute's time, so a one-hour window that crosses midnight stays in
                // time order; each bucket is labelled HH:mm.
                return raw.GroupBy(p => p.FormattedTime.Date.AddHours(p.FormattedTime.Hour).AddMinutes(p.FormattedTime.Minute))
                    .OrderBy(g => g.Key)
                    .Select(g => new AggregatedItem(g.Key.ToString("HH:mm"), g.Average(p => p.Value)))
                    .ToList();
            }
            else if (daysRange <= 1)
            {
                // Buckets are keyed by hour of day only. With a span of 1 (two calendar dates),
                // readings at the same hour on both dates therefore fall into one bucket, ordered
                // from 00:00 to 23:00.
                return raw.GroupBy(p => p.FormattedTime.Hour)
                    .OrderBy(g => g.Key)
                    .Select(g => new AggregatedItem($"{g.Key:D2}:00", g.Average(p => p.Value)))
                    .ToList();
            }
            else if (daysRange <= 31)
            {
                // Labels use day and month only. Buckets are still ordered by full date, so a
                // range that crosses a year end stays in time order.
                return raw.GroupBy(p => p.FormattedTime.Date)
                    .OrderBy(g => g.Key)
                    .Select(g => new AggregatedItem(g.Key.ToString("dd/MM"), g.Average(p => p.Value)))
                    .ToList();
            }
            else
            {
                // Year and month are keyed together and ordered by year, then month. Each bucket
                // is labelled with the culture's abbreviated month name and a four-digit year.
                return raw.GroupBy(p => new { p.FormattedTime.Year, p.FormattedTime.Month })
                    .OrderBy(g => g.Key.Year).ThenBy(g => g.Key.Month)
                    .Select(g => new AggregatedItem(new DateTime(g.Key.Year, g.Key.Month, 1).ToString("MMM yyyy"), g.Average(p => p.Value)))
                    .ToList();
            }
        }

        /// <summary>
        /// items must not be empty, because Min and Max throw on an empty sequence. count is the
        /// caller's items.Count.
        /// </summary>
        private static List<PageChartPoint> ComputePageChartPoints(List<AggregatedItem> items, int count)
        {
            var points = new List<PageChartPoint>();
            double minVal = items.Min(h => h.Value);
            // The value range (max minus min) is the divisor for the y scale.
            double range = items.Max(h => h.Value) - minVal;

            for (int i = 0; i < count; i++)
            {
                // Buckets are spread evenly across the 830 units from x 50 to x 880. A single
                // bucket sits at 465, the midpoint.
                double currentX = count > 1 ? 50 + i * (830.0 / (count - 1)) : 465;
                double value = items[i].Value;
                // The minimum maps to y 255 and the maximum to y 25 (a 230-unit band). A flat
                // series is drawn at y 140. For example, values 10, 20 and 30 give y 255, 140 and
                // 25.
                double y = range > 0 ? 255 - ((value - minVal) / range * 230) : 140;

                points.Add(new PageChartPoint(currentX, y, value, items[i].Label));
            }
            return points;
        }

        /// <summary>
        /// Up to seven points are returned as they are. For more, every step-th point from the
        /// first is taken, with step equal to the ceiling of n/6, and the last point is added if it
        /// was not picked. For example, 24 hourly points give step 4, indices 0, 4, 8, 12, 16, 20,
        /// plus 23 for seven labels; 8 points give step 2, indices 0, 2, 4, 6, plus 7.
        /// </summary>
        private static List<PageChartPoint> GetSampledTimePoints(List<PageChartPoint> points)
        {
            if (points.Count <= 7) return points;

            var sampled = new List<PageChartPoint>();
            int step = (int)Math.Ceiling(points.Count / 6.0);
            for (int i = 0; i < points.Count; i += step)
            {
                sampled.Add(points[i]);
            }
            // Contains uses record value equality. The last point is added unless the stepping
            // already landed on its index.
            if (!sampled.Contains(points.Last()))
            {
                sampled.Add(points.Last());
            }
            return sampled;
        }

        /// <summary>
        /// Nothing happens before a sensor is loaded. With an empty history the file contains only
        /// the header row.
        /// </summary>
        private async Task ExportCsvData()
        {
            if (sensor == null || metricHistory == null) return;
            var tab = GetCurrentTab();

            var sb = new StringBuilder();
            // The seven header columns appear in the same order as the fields written in each row
            // below.
            sb.AppendLine("Timestamp,Sensor Name,Location,MAC Address,Metric,Value,Unit");
            foreach (var point in metricHistory)
            {
                // Text fields are wrapped in quotes, with quotes inside them doubled, so that commas
                // and quotes in names or locations do not split columns. The value is written
                // unquoted with two decimals and a dot in every culture.
                sb.AppendLine($"\"{point.FormattedTime:yyyy-MM-dd HH:mm:ss}\",\"{sensor.Name.Replace("\"", "\"\"")}\",\"{sensor.LocationName.Replace("\"", "\"\"")}\",\"{sensor.MacAddress}\",\"{tab.Name}\",{point.Value.ToString("F2", CultureInfo.InvariantCulture)},\"{tab.Unit}\"");
            }

            // The file name uses fromDate and toDate as stored, even for the 1h preset, whose
            // fetch used clock time instead.
            string fileName = $"{sensor.Name}_{tab.Name}_{fromDate:yyyyMMdd}_to_{toDate:yyyyMMdd}.csv";
            var csvContent = sb.ToString();

            try
            {
                // The helper returns a success flag and a path. Only the path is read, and only on
                // mobile platforms.
                var (success, savedPath) = await FileExportHelper.SaveFileToDeviceAsync(fileName, csvContent);

                // On Android and iOS a file is offered through the share sheet. If the helper's
                // path is empty or the file does not exist, the CSV is written as UTF-8 to the app
                // cache directory under the same name, so the share request points at an existing
                // file.
                if (DeviceInfo.Platform == DevicePlatform.Android || DeviceInfo.Platform == DevicePlatform.iOS)
                {
                    string targetPath = savedPath;
                    if (string.IsNullOrEmpty(targetPath) || !File.Exists(targetPath))
                    {
                        targetPath = Path.Combine(FileSystem.CacheDirectory, fileName);
                        await File.WriteAllTextAsync(targetPath, csvContent, Encoding.UTF8);
                    }

                    await Share.Default.RequestAsync(new ShareFileRequest
                    {
                        Title = $"Export {tab.Name} Telemetry: {fileName}",
                        File = new ShareFile(targetPath)
                    });
                }
                else
                {
                    // On other platforms the file name and CSV text are passed to a page-side
                    // JavaScript function, downloadCsvFile.
                    await JS.InvokeVoidAsync("downloadCsvFile", fileName, csvContent);
                }
            }
            catch (Exception ex)
            {
                // Any failure while saving or sharing is written to the console, and the
                // JavaScript download is then tried as a fallback. Errors from that fallback are
                // swallowed, so the click handler does not throw.
                Console.WriteLine($"[SensorDetail] ExportCsvData error: {ex.Message}");
                try
                {
                    await JS.InvokeVoidAsync("downloadCsvFile", fileName, csvContent);
                }
                catch { }
            }
        }

        private void NavigateBack()
        {
            // forceLoad is false, so this is a client-side navigation to the root route.
            NavManager.NavigateTo("/", forceLoad: false);
        }
    }
}
