/*
 * Shows one finding from a Windows server or a synthetic check, chosen by the numeric id in the
 * route, together with its earlier occurrences. The finding and its history are loaded when the
 * component initializes; a missing finding sets a 404 status when an HttpContext is available.
 * Rendering uses whether Scope equals "Server" to pick breadcrumb labels, link targets and notice
 * wording. It then shows notices for unresolved findings whose scope is removed or paused, the
 * title with a severity badge, the timeline, and the explanation and recommendation. Evidence,
 * history and references appear only when non-empty.
 */
namespace OblaLin.Web.Components.Pages;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Http;
using OblaLin.Repository;
using OblaLin.Web.Components.Shared;

/// <summary>
/// The explanation behind an agentless-check or Windows-server finding: the reasoning,
/// the evidence behind it, what to do, and the finding's earlier occurrences.
/// </summary>
[Route("/servere/fund/{Id:long}")]
public class ServerFindingDetail : ComponentBase
{
    [Inject] private InsightRepository Repository { get; set; } = null!;
    [Inject] private Display Display { get; set; } = null!;

    [Parameter]
    public long Id { get; set; }

    /// <summary>
    /// The HttpContext cascades during static server-side rendering and is null otherwise, so the
    /// status code is only set when it is present.
    /// </summary>
    [CascadingParameter] private HttpContext? Http { get; set; }

    private StoredServerFinding? _finding;
    /// <summary>
    /// Starts empty so rendering can test Count without a null check; an unknown finding leaves it
    /// empty.
    /// </summary>
    private IReadOnlyList<StoredServerFinding> _history = [];

    /// <summary>
    /// Runs once per component instance, when it is initialized, rather than on every parameter
    /// change.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        _finding = await Repository.GetServerFindingAsync(Id);
        if (_finding is null)
        {
            if (Http is not null)
            {
                // The response gets a 404 status while the body still renders the "Ukendt fund"
                // page below.
                Http.Response.StatusCode = StatusCodes.Status404NotFound;
            }
        }
        else
        {
            // History is queried only for an existing finding, using the loaded finding itself.
            _history = await Repository.GetServerFindingHistoryAsync(_finding);
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (_finding is null)
        {
            builder.OpenComponent<PageTitle>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
            {
                title.AddMarkupContent(2, "Ukendt fund · OblaLin Pro");
            }));
            builder.CloseComponent();
            builder.AddMarkupContent(3, "\n    ");
            builder.AddMarkupContent(4, "<h1>Ukendt fund</h1>");
            return;
        }

        var finding = _finding;
        // Only an exact, case-sensitive "Server" counts as a server; every other scope value is
        // treated as a synthetic check.
        var isServer = finding.Scope == "Server";

        builder.OpenComponent<PageTitle>(5);
        builder.AddAttribute(6, "ChildContent", (RenderFragment)(title =>
        {
            title.AddContent(7, finding.Title);
            title.AddMarkupContent(8, " · OblaLin Pro");
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(9, "\n\n");

        builder.OpenElement(10, "p");
        builder.AddAttribute(11, "class", "crumbs");
        if (isServer)
        {
            builder.OpenElement(12, "a");
            builder.AddAttribute(13, "href", "/servere");
            builder.AddContent(14, "Windows-servere");
            builder.CloseElement();
            builder.AddMarkupContent(15, " /");
        }
        else
        {
            builder.OpenElement(16, "a");
            builder.AddAttribute(17, "href", "/syntetiske-tjek");
            builder.AddContent(18, "Syntetiske tjek");
            builder.CloseElement();
            builder.AddMarkupContent(19, " /");
        }

        // A removed scope gets its name as plain text, and no link is rendered for it.
        if (finding.ScopeRemoved)
        {
            builder.OpenElement(20, "span");
            builder.AddContent(21, finding.ScopeName);
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(22, "a");
            // ServerSetup builds the scope's page URL from its id, using the server or check
            // variant to match isServer.
            builder.AddAttribute(23, "href", isServer ? ServerSetup.ServerPage(finding.ScopeId) : ServerSetup.CheckPage(finding.ScopeId));
            builder.AddContent(24, finding.ScopeName);
            builder.CloseElement();
        }
        builder.AddContent(25, "    / ");
        builder.AddContent(26, finding.RuleId);
        builder.CloseElement();

        // Removed takes precedence over paused, and both notices apply only while the finding is
        // unresolved; a resolved finding shows neither.
        if (finding.ResolvedAt is null && finding.ScopeRemoved)
        {
            builder.OpenElement(27, "p");
            builder.AddAttribute(28, "class", "notice");
            builder.AddAttribute(29, "role", "note");
            builder.AddContent(30, isServer ? "Serveren" : "Tjekket");
            builder.AddMarkupContent(31, " er fjernet og overvåges ikke længere. Fundet er historik og løses inden for en time.");
            builder.CloseElement();
        }
        else if (finding.ResolvedAt is null && finding.ScopePaused)
        {
            builder.OpenElement(32, "p");
            builder.AddAttribute(33, "class", "notice");
            builder.AddAttribute(34, "role", "note");
            builder.AddContent(35, isServer ? "Serveren" : "Tjekket");
            builder.AddMarkupContent(36, " er sat på pause, så fundet er ikke med blandt de aktive fund og løses inden for en time.");
            builder.CloseElement();
        }

        builder.OpenElement(37, "h1");
        // The finding id is exposed as a data attribute on the heading.
        builder.AddAttribute(38, "data-finding-id", finding.FindingId);
        builder.OpenComponent<SeverityBadge>(39);
        builder.AddComponentParameter(40, "Severity", finding.Severity);
        builder.CloseComponent();
        builder.AddContent(41, " ");
        builder.AddContent(42, finding.Title);
        builder.CloseElement();
        builder.AddMarkupContent(43, "\n");

        builder.OpenElement(44, "p");
        builder.AddAttribute(45, "class", "lead");
        // The "Løst" prefix appears only when ResolvedAt has a value, ahead of the first and last
        // seen times.
        if (finding.ResolvedAt is { } resolvedAt)
        {
            builder.OpenElement(46, "span");
            builder.AddMarkupContent(47, "Løst ");
            builder.AddContent(48, Display.Time(resolvedAt));
            builder.AddMarkupContent(49, " · ");
            builder.CloseElement();
        }
        builder.AddMarkupContent(50, "    Set første gang ");
        builder.AddContent(51, Display.Time(finding.FirstSeenAt));
        builder.AddMarkupContent(52, " · senest ");
        builder.AddContent(53, Display.Time(finding.LastSeenAt));
        // Subject is appended only when it is neither null nor empty.
        if (!string.IsNullOrEmpty(finding.Subject))
        {
            builder.OpenElement(54, "span");
            builder.AddMarkupContent(55, " · ");
            builder.AddContent(56, finding.Subject);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(57, "\n\n");

        builder.OpenElement(58, "section");
        builder.AddAttribute(59, "class", "panel");
        builder.AddMarkupContent(60, "<h2>Hvorfor er det et problem?</h2>\n    ");
        builder.OpenElement(61, "p");
        builder.AddContent(62, finding.Explanation);
        builder.CloseElement();
        builder.CloseElement();

        // With no evidence the whole section is left out rather than showing an empty table.
        if (finding.Evidence.Count > 0)
        {
            builder.OpenElement(63, "section");
            builder.AddAttribute(64, "class", "panel");
            builder.AddMarkupContent(65, "<h2>Målinger</h2>\n        ");
            builder.OpenElement(66, "table");
            builder.AddAttribute(67, "class", "evidence");
            // Every row reuses the same sequence numbers, so rows are matched by position between
            // renders.
            foreach (var evidence in finding.Evidence)
            {
                builder.OpenElement(68, "tr");
                builder.OpenElement(69, "th");
                builder.AddContent(70, evidence.Name);
                builder.CloseElement();
                builder.OpenElement(71, "td");
                builder.AddContent(72, evidence.Value);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(73, "section");
        builder.AddAttribute(74, "class", "panel recommendation");
        builder.AddMarkupContent(75, "<h2>Hvad skal jeg gøre?</h2>\n    ");
        builder.OpenElement(76, "p");
        builder.AddContent(77, finding.Recommendation);
        builder.CloseElement();
        builder.AddMarkupContent(78, "\n    ");
        builder.AddMarkupContent(79, "<p class=\"muted\">OblaLin ændrer aldrig noget på serveren: den starter ikke tjenester og rydder ikke op.</p>");
        builder.CloseElement();

        if (_history.Count > 0)
        {
            builder.OpenElement(80, "section");
            builder.AddAttribute(81, "class", "panel");
            builder.AddMarkupContent(82, "<h2>Tidligere</h2>\n        ");
            builder.OpenElement(83, "ul");
            foreach (var previous in _history)
            {
                builder.OpenElement(84, "li");
                builder.OpenElement(85, "a");
                // Each entry links to that earlier occurrence's own finding page.
                builder.AddAttribute(86, "href", ServerSetup.FindingPage(previous.FindingId));
                builder.AddContent(87, Display.Time(previous.FirstSeenAt));
                builder.AddMarkupContent(88, " – ");
                // An occurrence without a resolution time is shown as running until "nu".
                builder.AddContent(89, previous.ResolvedAt is { } resolved ? Display.Time(resolved) : "nu");
                builder.CloseElement();
                builder.AddContent(90, ": ");
                builder.AddContent(91, previous.Title);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        if (finding.References.Count > 0)
        {
            builder.OpenElement(92, "section");
            builder.AddAttribute(93, "class", "panel");
            builder.AddMarkupContent(94, "<h2>Læs mere</h2>\n        ");
            builder.OpenElement(95, "ul");
            foreach (var reference in finding.References)
            {
                builder.OpenElement(96, "li");
                builder.OpenElement(97, "a");
                // Links open in a new tab, and rel="noopener noreferrer" keeps the opened page
                // from getting window.opener or a referrer.
                builder.AddAttribute(98, "href", reference.Url);
                builder.AddAttribute(99, "rel", "noopener noreferrer");
                builder.AddAttribute(100, "target", "_blank");
                builder.AddContent(101, reference.Title);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
    }
}
