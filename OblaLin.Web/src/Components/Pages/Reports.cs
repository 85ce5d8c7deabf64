/*
 * Renders a fixed report catalogue page with no data loading. Its only input is the organization
 * name from injected web options. Two panels each offer PDF links for 30, 90 and 365 days: one for
 * the operations report and one for the privilege audit across all instances.
 */
namespace OblaLin.Web.Components.Pages;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Options;

/// <summary>
/// The report catalogue: the operations report and the privilege audit, each
/// downloadable as a PDF for a chosen period.
/// </summary>
[Route("/rapporter")]
public class Reports : ComponentBase
{
    /// <summary>
    /// Used only for the organization name in the operations-report heading.
    /// </summary>
    [Inject] private IOptions<WebOptions> Options { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddMarkupContent(2, "Rapporter · OblaLin Pro");
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");
        builder.AddMarkupContent(4, "<h1>Rapporter</h1>\n");
        builder.AddMarkupContent(5, "<p class=\"lead\">Driftsrapport til ledelse og revision som PDF: nøgletal, en sammenfatning i almindeligt sprog, kontroller (backup, integritetstjek, supporteret version, hærdning …), instanser og de alvorligste fund.</p>\n\n");

        builder.OpenElement(6, "section");
        builder.AddAttribute(7, "class", "panel");
        builder.OpenElement(8, "h2");
        builder.AddContent(9, "Driftsrapport for ");
        // AddContent encodes the configured name, so it appears as text even if it contains markup
        // characters.
        builder.AddContent(10, Options.Value.Organization);
        builder.CloseElement();
        builder.AddMarkupContent(11, "\n    ");
        builder.AddMarkupContent(12, "<p>Vælg periode. Nye og løste fund tælles i perioden; aktive fund og kontroller viser situationen nu.</p>\n    ");
        // The periods are fixed dage values in the markup and are not read from options; changing
        // the choices means editing these links.
        builder.AddMarkupContent(13, "<p class=\"report-links\"><a class=\"button\" href=\"/rapporter/driftsrapport.pdf?dage=30\">Seneste 30 dage</a>\n        <a class=\"button\" href=\"/rapporter/driftsrapport.pdf?dage=90\">Seneste kvartal</a>\n        <a class=\"button\" href=\"/rapporter/driftsrapport.pdf?dage=365\">Seneste år</a></p>\n    ");
        builder.AddMarkupContent(14, "<p class=\"muted\">Rapporten kan også sendes automatisk hver måned. Se <code>OblaLin:Reports</code> i agentens konfiguration.</p>");
        builder.CloseElement();
        builder.AddMarkupContent(15, "\n\n");

        // The privilege audit panel is a single markup block. Its links omit the instans
        // parameter, whereas the privilege page's button adds the escaped instance name. The id on
        // the heading gives other pages an anchor to this section.
        builder.AddMarkupContent(16, "<section class=\"panel\"><h2 id=\"rettighedsrevision\">Rettighedsrevision</h2>\n    <p>Hvem har sysadmin og de øvrige forhøjede serverrettigheder nu (Windows-grupper foldet ud til personer), hvem der har fået eller mistet dem i perioden og af hvem, sa-kontoen, SQL-logins uden adgangskodepolitik og default trace. Indeholder navne: rapporten dannes her og sendes ikke nogen steder hen.</p>\n    <p class=\"report-links\"><a class=\"button\" href=\"/rapporter/rettigheder.pdf?dage=30\">Seneste 30 dage</a>\n        <a class=\"button\" href=\"/rapporter/rettigheder.pdf?dage=90\">Seneste kvartal</a>\n        <a class=\"button\" href=\"/rapporter/rettigheder.pdf?dage=365\">Seneste år</a></p>\n    <p class=\"muted\">For én instans: brug knappen på instansens side under Rettigheder. Se også <a href=\"/rettigheder\">Rettigheder for alle instanser</a>.</p></section>");
    }
}
