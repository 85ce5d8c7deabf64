/*
 * Renders a static error page at /fejl that sets the browser title through PageTitle and tells the
 * user that the failure was logged and that the repository database should be checked.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace OblaLin.Web.Components.Pages
{
    [Route("/fejl")]
    public class Error : ComponentBase
    {
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // All text here is fixed, so AddMarkupContent inserts it as raw HTML with no encoding.
            builder.OpenComponent<PageTitle>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "Fejl · OblaLin Pro")));
            builder.CloseComponent();
            builder.AddMarkupContent(3, "\n");
            builder.AddMarkupContent(4, "<h1>Der opstod en fejl</h1>\n");
            builder.AddMarkupContent(5, "<p>Fejlen er logget. Tjek, at repository-databasen kan nås.</p>");
        }
    }
}
