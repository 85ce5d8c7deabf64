/*
 * Shows an alert box listing only the findings with rule id SQLI-SEC-001, most severe first and
 * then newest first. Each item links to its finding and, when ShowInstance is set, to the
 * instance's rights page. If no finding matches, nothing is rendered.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using OblaLin.Repository;

namespace OblaLin.Web.Components.Shared;

/// <summary>
/// An alert listing findings of new elevated privileges, most severe and newest first; nothing when there are none.
/// </summary>
public class PrivilegeAlert : ComponentBase
{
    [Parameter, EditorRequired] public IReadOnlyList<StoredFinding> Findings { get; set; } = [];
    [Parameter] public bool ShowInstance { get; set; }

    /// <summary>
    /// This list is rebuilt in OnParametersSet, so BuildRenderTree only reads the already filtered
    /// and sorted list.
    /// </summary>
    private IReadOnlyList<StoredFinding> _alerts = [];

    [Inject] private Display Display { get; set; } = null!;

    protected override void OnParametersSet()
    {
        // The rule id must match exactly. Sorting on Severity puts the highest value first, and
        // ties are ordered by the latest FirstSeenAt.
        _alerts = Findings.Where(f => f.RuleId == "SQLI-SEC-001")
            .OrderByDescending(f => f.Severity).ThenByDescending(f => f.FirstSeenAt).ToList();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // With no matches, not even the alert container is rendered.
        if (_alerts.Count == 0) return;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "alert");
        builder.AddMarkupContent(2, "<strong>Nye forhøjede rettigheder</strong>\n        ");
        builder.OpenElement(3, "ul");
        foreach (var finding in _alerts)
        {
            builder.OpenElement(4, "li");
            builder.OpenElement(5, "a");
            builder.AddAttribute(6, "href", "/fund/" + finding.FindingId);
            builder.AddContent(7, finding.Title);
            builder.CloseElement();
            if (ShowInstance)
            {
                builder.OpenElement(8, "span");
                builder.AddMarkupContent(9, " på ");
                builder.OpenElement(10, "a");
                // The escaped instance name keeps the link to that instance's rights page within
                // one path segment.
                builder.AddAttribute(11, "href", "/instanser/" + Uri.EscapeDataString(finding.InstanceName) + "/rettigheder");
                builder.AddContent(12, finding.InstanceName);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.OpenElement(13, "span");
            builder.AddAttribute(14, "class", "muted");
            builder.AddMarkupContent(15, " · opdaget ");
            builder.AddContent(16, Display.Time(finding.FirstSeenAt));
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(17, "\n        Bekræft, at ændringerne var godkendt. Se hvem og hvornår under fundet eller på siden Rettigheder.\n    ");
        builder.CloseElement();
    }
}
