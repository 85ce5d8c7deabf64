/*
 * Shows one stored SQL statement text for an instance, picked by the key in the "noegle" query
 * parameter. When parameters are set, the text is loaded by the instance's id and the key, but
 * only if the key is non-empty and the route name resolves to an instance. Rendering always draws
 * the title and breadcrumbs from the route name. It then shows either a not-found note, or the
 * database, first and last seen times formatted by Display, the text itself, its key and the
 * stored length limit.
 */
namespace OblaLin.Web.Components.Pages;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using OblaLin.Core.Data;
using OblaLin.Repository;
using OblaLin.Web.Components.Shared;

[Route("/instanser/{Name}/sql")]
public class QueryTextPage : ComponentBase
{
    [Inject] private InsightRepository Repository { get; set; } = null!;
    [Inject] private Display Display { get; set; } = null!;

    [Parameter]
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Maps the query string key "noegle" onto this property.
    /// </summary>
    [SupplyParameterFromQuery(Name = "noegle")]
    public string? Noegle { get; set; }

    /// <summary>
    /// Null when there is no key, the instance is unknown or nothing is stored under the key;
    /// rendering treats all three alike.
    /// </summary>
    private StoredQueryText? _text;

    protected override async Task OnParametersSetAsync()
    {
        // The pattern binds key only when it is non-null and non-empty, so a bare ?noegle= skips
        // both repository calls.
        if (Noegle is { Length: > 0 } key)
        {
            var instance = await Repository.GetInstanceAsync(Name);
            if (instance is not null)
            {
                // The lookup uses the resolved instance id, not the route name, so a key is only
                // looked up within that instance.
                _text = await Repository.GetQueryTextAsync(instance.InstanceId, key);
            }
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The header uses the route Name, not a stored instance name, so it renders even when no
        // instance or text was found.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddMarkupContent(2, "Sætning · ");
            title.AddContent(3, Name);
            title.AddMarkupContent(4, " · OblaLin Pro");
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(5, "\n");

        builder.OpenElement(6, "p");
        builder.AddAttribute(7, "class", "crumbs");
        builder.AddMarkupContent(8, "<a href=\"/\">Instanser</a> / ");
        builder.OpenElement(9, "a");
        // The name is escaped for the link but rendered as encoded text beside it.
        builder.AddAttribute(10, "href", "/instanser/" + Uri.EscapeDataString(Name));
        builder.AddContent(11, Name);
        builder.CloseElement();
        builder.AddMarkupContent(12, " / Sætning");
        builder.CloseElement();
        builder.AddMarkupContent(13, "\n");
        builder.AddMarkupContent(14, "<h1>Sætning</h1>");

        if (_text is null)
        {
            builder.AddMarkupContent(15, "<p class=\"muted\">Sætningen findes ikke (længere). Tekster gemmes, så længe sætningen ses, og slettes derefter sammen med de øvrige detaljerede målinger.</p>");
            return;
        }

        builder.OpenElement(16, "p");
        builder.AddAttribute(17, "class", "lead");
        // Missing database name and text each fall back to a fixed label instead of rendering
        // nothing.
        builder.AddContent(18, _text.DatabaseName ?? "Ukendt database");
        builder.AddMarkupContent(19, " · set første gang ");
        builder.AddContent(20, Display.Time(_text.FirstSeenAt));
        builder.AddContent(21, ", senest ");
        builder.AddContent(22, Display.Time(_text.LastSeenAt));
        builder.CloseElement();
        builder.AddMarkupContent(23, "\n    ");

        builder.OpenElement(24, "section");
        builder.AddAttribute(25, "class", "card");
        builder.OpenElement(26, "pre");
        builder.AddAttribute(27, "class", "sql");
        // The pre element keeps the statement's whitespace, and AddContent encodes it, so the SQL
        // is displayed literally.
        builder.AddContent(28, _text.QueryText ?? "(teksten er ikke gemt)");
        builder.CloseElement();
        builder.AddMarkupContent(29, "\n        ");
        builder.OpenElement(30, "p");
        builder.AddAttribute(31, "class", "muted small mono");
        builder.AddContent(32, _text.QueryKey);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(33, "\n    ");

        builder.OpenElement(34, "p");
        builder.AddAttribute(35, "class", "muted");
        builder.AddMarkupContent(36, "Teksten er kundens data. Den vises kun her og sendes aldrig til OblaLin Hub. Højst ");
        // The limit is read from QueryStat.MaxTextLength rather than written into the sentence, so
        // the note follows that constant.
        builder.AddContent(37, QueryStat.MaxTextLength);
        builder.AddContent(38, " tegn gemmes.");
        builder.CloseElement();
    }
}
