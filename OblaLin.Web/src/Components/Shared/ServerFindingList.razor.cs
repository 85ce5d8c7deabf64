/*
 * Renders findings as a table with one row per finding: a severity badge, a link to the finding's
 * page, its rule id and how long ago it was first seen. An empty list renders only a paragraph
 * with the Empty text. ShowScope adds a column linking each finding to its server or check, and
 * both the header and every row test it so the cells stay aligned.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using OblaLin.Repository;

namespace OblaLin.Web.Components.Shared;

/// <summary>Tabel over registrerede fund.</summary>
public class ServerFindingList : ComponentBase
{
    [Parameter, EditorRequired] public IReadOnlyList<StoredServerFinding> Findings { get; set; } = Array.Empty<StoredServerFinding>();
    [Parameter] public bool ShowScope { get; set; }
    [Parameter] public string Empty { get; set; } = "Ingen fund.";

    [Inject] private Display Display { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // With zero findings only the empty-text paragraph is rendered, with no table header.
        if (Findings.Count == 0)
        {
            builder.OpenElement(0, "p");
            builder.AddAttribute(1, "class", "empty");
            builder.AddContent(2, Empty);
            builder.CloseElement();
            return;
        }

        builder.OpenElement(3, "table");
        builder.AddAttribute(4, "class", "findings");
        builder.OpenElement(5, "thead");
        builder.OpenElement(6, "tr");
        builder.AddMarkupContent(7, "<th>Alvor</th>");
        if (ShowScope)
        {
            builder.AddMarkupContent(8, "<th>Server / tjek</th>");
        }
        builder.AddMarkupContent(9, "<th>Fund</th>");
        builder.AddMarkupContent(10, "<th>Regel</th>");
        builder.AddMarkupContent(11, "<th>Set første gang</th>");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(12, "\n");
        builder.OpenElement(13, "tbody");
        foreach (var finding in Findings)
        {
            builder.OpenElement(14, "tr");
            builder.OpenElement(15, "td");
            builder.OpenComponent<SeverityBadge>(16);
            // The badge takes a nullable Severity parameter, so the value is cast to that type
            // before being passed.
            builder.AddComponentParameter(17, "Severity", (OblaLin.Core.Findings.Severity?)finding.Severity);
            builder.CloseComponent();
            builder.CloseElement();
            if (ShowScope)
            {
                builder.OpenElement(18, "td");
                builder.OpenElement(19, "a");
                // A Scope of exactly "Server" links to the server page; any other scope value
                // links to the check page, and both links are keyed by ScopeId.
                builder.AddAttribute(20, "href", finding.Scope == "Server" ? ServerSetup.ServerPage(finding.ScopeId) : ServerSetup.CheckPage(finding.ScopeId));
                builder.AddContent(21, finding.ScopeName);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.OpenElement(22, "td");
            builder.OpenElement(23, "a");
            builder.AddAttribute(24, "href", ServerSetup.FindingPage(finding.FindingId));
            builder.AddContent(25, finding.Title);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(26, "\n");
            builder.OpenElement(27, "td");
            builder.AddAttribute(28, "class", "mono");
            builder.AddContent(29, finding.RuleId);
            builder.CloseElement();
            builder.AddMarkupContent(30, "\n");
            builder.OpenElement(31, "td");
            // The cell shows the relative age, with the absolute time in the hover title.
            builder.AddAttribute(32, "title", Display.Time(finding.FirstSeenAt));
            builder.AddContent(33, Display.Ago(finding.FirstSeenAt));
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }
}
