/*
 * Renders stored findings as a table with a severity badge, a title linked to the finding's page,
 * the rule id and the first-seen time, and adds an instance column whose link goes to the instance
 * page when ShowInstance is set. An empty list renders only the Empty message.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using OblaLin.Core.Findings;
using OblaLin.Repository;

namespace OblaLin.Web.Components.Shared;

/// <summary>
/// A table of findings, with a column for the instance when ShowInstance is set.
/// </summary>
public class FindingList : ComponentBase
{
    [Parameter] [EditorRequired] public IReadOnlyList<StoredFinding> Findings { get; set; } = [];
    [Parameter] public bool ShowInstance { get; set; }
    [Parameter] public string Empty { get; set; } = "Ingen fund.";
    /// <summary>
    /// Display is resolved from dependency injection, so it must be registered as a service for
    /// this component to render.
    /// </summary>
    [Inject] private Display Display { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // An empty list gives a paragraph with the empty class and no table head at all.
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
        // The header cell and the row cell at 18 must share the same ShowInstance condition, or
        // the columns fall out of line.
        if (ShowInstance)
            builder.AddMarkupContent(8, "<th>Instans</th>");
        builder.AddMarkupContent(9, "<th>Fund</th>");
        builder.AddMarkupContent(10, "<th>Regel</th>");
        builder.AddMarkupContent(11, "<th>Set første gang</th>");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(13, "tbody");
        foreach (var finding in Findings)
        {
            builder.OpenElement(14, "tr");

            builder.OpenElement(15, "td");
            builder.OpenComponent<SeverityBadge>(16);
            builder.AddComponentParameter(17, "Severity", (Severity?)finding.Severity);
            builder.CloseComponent();
            builder.CloseElement();

            if (ShowInstance)
            {
                builder.OpenElement(18, "td");
                builder.OpenElement(19, "a");
                // The instance name is escaped so that spaces or slashes stay inside a single path
                // segment of the link.
                builder.AddAttribute(20, "href", "/instanser/" + Uri.EscapeDataString(finding.InstanceName));
                builder.AddContent(21, finding.InstanceName);
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.OpenElement(22, "td");
            builder.OpenElement(23, "a");
            // The finding id is appended without escaping, so the link assumes it is already a
            // valid path segment.
            builder.AddAttribute(24, "href", "/fund/" + finding.FindingId);
            builder.AddContent(25, finding.Title);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(27, "td");
            builder.AddAttribute(28, "class", "mono");
            builder.AddContent(29, finding.RuleId);
            builder.CloseElement();

            builder.OpenElement(31, "td");
            // The cell shows a relative age, and the title attribute shows the exact time on
            // hover.
            builder.AddAttribute(32, "title", Display.Time(finding.FirstSeenAt));
            builder.AddContent(33, Display.Ago(finding.FirstSeenAt));
            builder.CloseElement();

            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }
}
