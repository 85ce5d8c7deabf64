/*
 * Renders the page at /ikke-fundet, which sets the browser title and shows a heading with a link
 * back to the root page.
 */
using Microsoft.AspNetCore.Components;

namespace OblaLin.Web.Components.Pages;

[Route("/ikke-fundet")]
public class NotFound : ComponentBase
{
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<Microsoft.AspNetCore.Components.Web.PageTitle>(0);
        __builder.AddAttribute(1, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2) =>
        {
            __builder2.AddMarkupContent(2, "Ikke fundet · OblaLin Pro");
        }
        ));

        __builder.CloseComponent();
        __builder.AddMarkupContent(3, "\n");
        __builder.AddMarkupContent(4, "<h1>Siden findes ikke</h1>\n");
        // The link goes to the site root ("/"), shown as "Tilbage til oversigten".
        __builder.AddMarkupContent(5, "<p><a href=\"/\">Tilbage til oversigten</a></p>");
    }
}
