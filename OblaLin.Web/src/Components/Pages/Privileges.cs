/*
 * Renders the privilege page for one instance, found by the name in the route, over a look-back
 * period in days taken from the query string. Each time parameters are set, the period is clamped,
 * the instance is looked up and, only when it exists, a privilege audit is loaded for the window
 * ending now. Rendering branches on those two fields. An unknown name gets a short not-found page.
 * A known instance gets breadcrumbs and a PDF link carrying the same period and escaped name,
 * then, once the audit is loaded, the details and change log of the audit's first entry, and a
 * fixed data-source note last.
 */
namespace OblaLin.Web.Components.Pages;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using OblaLin.Repository;
using OblaLin.Reports;
using OblaLin.Web.Components.Shared;

/// <summary>
/// The route segment binds to Name, which is used as given for the lookup and in the not-found
/// message.
/// </summary>
[Route("/instanser/{Name}/rettigheder")]
public class Privileges : ComponentBase
{
    [Inject] private InsightRepository Repository { get; set; } = null!;

    [Parameter]
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Bound from the query string parameter named like the property; null when it is absent.
    /// </summary>
    [SupplyParameterFromQuery]
    public int? Dage { get; set; }

    /// <summary>
    /// Stays null when the name matches no instance, which selects the not-found branch in
    /// BuildRenderTree.
    /// </summary>
    private InstanceOverview? _instance;
    /// <summary>
    /// Assigned only after the instance lookup succeeds.
    /// </summary>
    private PrivilegeAudit? _audit;

    protected override async Task OnParametersSetAsync()
    {
        // A missing period defaults to 90 days, and any value is forced into 1–366, so ?dage=0
        // becomes 1 and ?dage=1000 becomes 366. Writing the result back into Dage means the PDF
        // link, the heading and PeriodLinks all show the clamped value.
        Dage = Math.Clamp(Dage ?? 90, 1, 366);
        _instance = await Repository.GetInstanceAsync(Name);
        if (_instance is null)
        {
            // Returning here skips the audit query entirely for an unknown name.
            return;
        }

        // One timestamp serves both ends, so the window is exactly Dage days; with Dage 90 it runs
        // from now minus 90 days to now.
        var now = DateTimeOffset.UtcNow;
        // The null-forgiving access relies on the clamp above always having assigned a value.
        _audit = await PrivilegeAudit.LoadAsync(Repository, _instance, now.AddDays(-Dage!.Value), now);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (_instance is null)
        {
            builder.OpenComponent<PageTitle>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
            {
                title.AddMarkupContent(2, "Ukendt instans · OblaLin Pro");
            }));
            builder.CloseComponent();
            builder.AddMarkupContent(3, "\n    ");
            builder.AddMarkupContent(4, "<h1>Ukendt instans</h1>\n    ");
            builder.OpenElement(5, "p");
            builder.AddContent(6, "Der findes ingen instans med navnet ");
            builder.OpenElement(7, "strong");
            // AddContent encodes the route value as text, so whatever was typed in the URL is
            // shown literally and is not parsed as markup.
            builder.AddContent(8, Name);
            builder.CloseElement();
            builder.AddContent(9, ".");
            builder.CloseElement();
            return;
        }

        var instanceName = _instance.Name;
        // Escaped once and reused in the breadcrumb link and the PDF query, so names containing
        // spaces, slashes or & cannot break either URL.
        var escapedName = Uri.EscapeDataString(instanceName);

        // Sequence numbers are fixed literals per call site and stay unique across both branches,
        // which lets the renderer match frames between renders.
        builder.OpenComponent<PageTitle>(10);
        builder.AddAttribute(11, "ChildContent", (RenderFragment)(title =>
        {
            title.AddMarkupContent(12, "Rettigheder · ");
            title.AddContent(13, instanceName);
            title.AddMarkupContent(14, " · OblaLin Pro");
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(15, "\n");

        builder.OpenElement(16, "p");
        builder.AddAttribute(17, "class", "crumbs");
        builder.AddMarkupContent(18, "<a href=\"/\">Instanser</a> / ");
        builder.OpenElement(19, "a");
        builder.AddAttribute(20, "href", "/instanser/" + escapedName);
        builder.AddContent(21, instanceName);
        builder.CloseElement();
        builder.AddContent(22, " / Rettigheder");
        builder.CloseElement();
        builder.AddMarkupContent(23, "\n");

        builder.AddMarkupContent(24, "<h1>Rettigheder</h1>\n");
        builder.AddMarkupContent(25, "<p class=\"lead\">Hvem har sysadmin og de øvrige forhøjede serverrettigheder, med Windows-grupper foldet ud til personer, og hvem der har fået eller mistet dem. Opdateres hvert 15. minut.</p>\n");

        builder.OpenElement(26, "p");
        builder.AddAttribute(27, "class", "report-links");
        builder.OpenElement(28, "a");
        builder.AddAttribute(29, "class", "button");
        // The PDF link carries the clamped period and the escaped name, so the report covers the
        // same window and instance as the page.
        builder.AddAttribute(30, "href", $"/rapporter/rettigheder.pdf?dage={Dage}&instans={escapedName}");
        builder.AddContent(31, "Revisionsrapport (PDF)");
        builder.CloseElement();
        builder.AddMarkupContent(32, "\n    ");
        builder.AddMarkupContent(33, "<a href=\"/rettigheder\">Alle instanser</a>");
        builder.CloseElement();

        if (_audit is not null)
        {
            // The audit was loaded for this single instance, so its first entry feeds both the
            // details component and the change log below.
            var entry = _audit.Instances[0];

            builder.OpenComponent<PrivilegeDetails>(34);
            builder.AddComponentParameter(35, "Entry", entry);
            builder.CloseComponent();

            builder.OpenElement(36, "section");
            builder.AddAttribute(37, "class", "card");
            builder.OpenElement(38, "div");
            builder.AddAttribute(39, "class", "card-head");
            builder.AddMarkupContent(40, "<h2>Ændringslog</h2>");
            builder.OpenElement(41, "span");
            builder.AddAttribute(42, "class", "muted");
            builder.AddContent(43, "seneste ");
            builder.AddContent(44, Dage);
            builder.AddContent(45, " dage");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(46, "\n        ");
            builder.OpenComponent<PeriodLinks>(47);
            // Safe to unwrap for the same reason as in OnParametersSetAsync: the clamp has always
            // set Dage.
            builder.AddComponentParameter(48, "Days", Dage!.Value);
            builder.CloseComponent();
            builder.AddMarkupContent(49, "\n        ");
            builder.OpenComponent<PrivilegeChanges>(50);
            builder.AddComponentParameter(51, "Changes", entry.Changes);
            builder.CloseComponent();
            builder.CloseElement();
        }

        // The data-source explanation is rendered whether or not an audit was loaded.
        builder.OpenElement(52, "section");
        builder.AddAttribute(53, "class", "card");
        builder.OpenElement(54, "details");
        builder.AddMarkupContent(55, "<summary>Datakilde og metode</summary>\n        ");
        builder.OpenElement(56, "p");
        builder.AddContent(57, "Rettighederne læses af OblaLin Agent hvert 15. minut fra SQL Servers egne kataloger: medlemmer af de faste serverroller (sys.server_role_members) og CONTROL SERVER (sys.server_permissions), loginenes type og status (sys.server_principals) og SQL-loginenes adgangskodepolitik (sys.sql_logins). Windows-grupper foldes rekursivt ud til personerne i dem ved at spørge Active Directory fra agentens maskine; kan en gruppe ikke foldes ud, står årsagen ved gruppen, og dens medlemmer tælles ikke. Ændringer findes ved at sammenligne hver måling med den forrige; den første måling efter installation er udgangspunktet. Hvem der foretog en ændring af en serverrolle, og hvornår, læses fra SQL Servers default trace (hændelse 108), når agenten har rettigheden ALTER TRACE; default trace gemmer kun de seneste hændelser (typisk dage), så et hul i agentens drift kan betyde, at hvem/hvornår er ukendt. Ændringer i Windows-gruppers medlemmer registreres, når de opdages, uden hvem i Active Directory der foretog dem. Alle navne bliver i kundens egen OblaLin-database og sendes ikke til OblaLin Hub.");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }
}
