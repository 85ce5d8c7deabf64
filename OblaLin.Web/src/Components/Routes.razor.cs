/*
 * Chooses the page component for the current URL and renders it inside the main layout.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using OblaLin.Web.Components.Layout;
using OblaLin.Web.Components.Pages;

namespace OblaLin.Web.Components;

public class Routes : ComponentBase
{
    /// <summary>
    /// Router looks for routable components in the assembly containing Program, and URLs that match
    /// none render the NotFound page. On a match, Found hands the route data to RouteView, which
    /// wraps the page in MainLayout unless the page declares its own layout.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder) { __builder.OpenComponent<global::Microsoft.AspNetCore.Components.Routing.Router>(0); __builder.AddComponentParameter(1, "AppAssembly", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Reflection.Assembly>(typeof(Program).Assembly)); __builder.AddComponentParameter(2, "NotFoundPage", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Type>(typeof(global::OblaLin.Web.Components.Pages.NotFound))); __builder.AddAttribute(3, "Found", (global::Microsoft.AspNetCore.Components.RenderFragment<global::Microsoft.AspNetCore.Components.RouteData>)((routeData) => (__builder2) => { __builder2.OpenComponent<global::Microsoft.AspNetCore.Components.RouteView>(4); __builder2.AddComponentParameter(5, "RouteData", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.RouteData>(routeData)); __builder2.AddComponentParameter(6, "DefaultLayout", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Type>(typeof(global::OblaLin.Web.Components.Layout.MainLayout))); __builder2.CloseComponent(); })); __builder.CloseComponent(); }
}
