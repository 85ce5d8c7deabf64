/*
 * Renders privilege changes as a table of detection time, optional instance, kind, privilege,
 * principal, who made the change and when. A row is marked bad only when an addition grants a
 * privilege that PrivilegeAnalysis.IsHighRisk reports as high risk. An empty list shows a fixed
 * message instead of the table.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using OblaLin.Core.Data;
using OblaLin.Repository;

namespace OblaLin.Web.Components.Shared;

/// <summary>Ændringer i rettigheder over tid. Højrisiko-tilføjelser er fremhævet. ShowInstance as on the other tables.</summary>
public class PrivilegeChanges : ComponentBase
{
    [Parameter, EditorRequired] public IReadOnlyList<StoredPrivilegeChange> Changes { get; set; } = [];
    [Parameter] public bool ShowInstance { get; set; }

    [Inject] private Display Display { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (Changes.Count == 0)
        {
            // This message explains that the first measurement is the baseline, so an empty list
            // right after installation is expected.
            builder.AddMarkupContent(0, "<p class=\"muted\">Ingen ændringer registreret i perioden. Den første måling efter installation er udgangspunktet; ændringer derefter vises her.</p>");
            return;
        }

        builder.OpenElement(1, "table");
        builder.OpenElement(2, "thead");
        builder.OpenElement(3, "tr");
        builder.AddMarkupContent(4, "<th>Opdaget</th>");
        // The header cell here and the instance cell in each row must share the ShowInstance
        // condition, or the columns will not line up.
        if (ShowInstance)
            builder.AddMarkupContent(5, "<th>Instans</th>");
        builder.AddMarkupContent(6, "<th>Ændring</th>");
        builder.AddMarkupContent(7, "<th>Rettighed</th>");
        builder.AddMarkupContent(8, "<th>Hvem</th>");
        builder.AddMarkupContent(9, "<th>Ændret af</th>");
        builder.AddMarkupContent(10, "<th>Ændret</th>");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(12, "tbody");
        foreach (var change in Changes)
        {
            builder.OpenElement(13, "tr");
            // Kind must equal "Tilføjet" exactly; removals and other kinds are never highlighted,
            // however risky the privilege.
            builder.AddAttribute(14, "class", change.Kind == "Tilføjet" && PrivilegeAnalysis.IsHighRisk(change.Privilege) ? "bad" : "");

            builder.OpenElement(15, "td");
            builder.AddAttribute(16, "class", "nowrap");
            builder.AddContent(17, Display.Time(change.DetectedAt));
            builder.CloseElement();

            if (ShowInstance)
            {
                builder.OpenElement(18, "td");
                builder.OpenElement(19, "a");
                builder.AddAttribute(20, "href", "/instanser/" + Uri.EscapeDataString(change.InstanceName) + "/rettigheder");
                builder.AddContent(21, change.InstanceName);
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.OpenElement(22, "td");
            builder.AddContent(23, change.Kind);
            builder.CloseElement();

            builder.OpenElement(25, "td");
            builder.AddContent(26, change.Privilege);
            builder.CloseElement();

            builder.OpenElement(28, "td");
            builder.AddAttribute(29, "class", "mono");
            builder.AddContent(30, change.Principal);
            // A principal that got the privilege through a group gets the group name as a suffix,
            // for example "user (via group)".
            builder.AddContent(31, change.ViaGroup == null ? "" : " (via " + change.ViaGroup + ")");
            builder.CloseElement();

            builder.OpenElement(33, "td");
            builder.AddAttribute(34, "class", "mono");
            // When ChangedBy is null, a grant through a group is attributed to "Active Directory",
            // and a direct grant shows "ukendt".
            builder.AddContent(35, change.ChangedBy ?? (change.ViaGroup == null ? "ukendt" : "Active Directory"));
            builder.CloseElement();

            builder.OpenElement(37, "td");
            builder.AddAttribute(38, "class", "nowrap");
            // A missing change time shows a dash, while the detection time in the first column is
            // always present.
            builder.AddContent(39, change.ChangedAt is { } changedAt ? Display.Time(changedAt) : "–");
            builder.CloseElement();

            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }
}
