/*
 * Renders the Blazor Router by hand. It scans this assembly for routable components, shows a
 * matched one through RouteView, and otherwise prints a fixed alert paragraph.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;

namespace ElriRia.SensorTerminal.Components;

/// <summary>
/// Routes to the pages' [Route]s in this assembly; an unknown address shows a short text.
/// </summary>
public class Routes : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<Router>(0);
        builder.AddAttribute(1, "AppAssembly", typeof(Routes).Assembly);
        // Found is a template: the router passes in the matched RouteData, and RouteView renders
        // that page with its route parameters.
        builder.AddAttribute(2, "Found", (RenderFragment<RouteData>)(routeData => found =>
        {
            found.OpenComponent<RouteView>(3);
            found.AddAttribute(4, "RouteData", routeData);
            found.CloseComponent();
        }));
        builder.AddAttribute(5, "NotFound", (RenderFragment)(notFound =>
            notFound.AddMarkupContent(6, "<p role=\"alert\">Sorry, there's nothing at this address.</p>")));
        builder.CloseComponent();
    }
}
