using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace OblaLin.Web.Components.Shared;

/// <summary>The period choice on report pages: seven / thirty / ninety days and a year, as links carrying the parameter
/// in the query string, where the page reads it.</summary>
public class PeriodLinks : ComponentBase
{
    [Parameter] public int Days { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "p");
        builder.AddAttribute(1, "class", "report-links");
        // Each link carries only the dage query parameter, so the page reloads on its own path
        // with the new period.
        foreach (var days in new[] { 7, 30, 90, 365 })
        {
            builder.OpenElement(2, "a");
            builder.AddAttribute(3, "href", "?dage=" + days);
            // Only an exact match marks a link active; a Days value outside the four choices
            // highlights none.
            builder.AddAttribute(4, "class", days == Days ? "active" : "");
            builder.AddContent(5, days == 365 ? "1 år" : $"{days} dage");
            builder.CloseElement();
        }
        builder.CloseElement();
    }
}
