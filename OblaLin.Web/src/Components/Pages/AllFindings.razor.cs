/*
 * Builds a page of active findings from all monitored instances. The data loads once in
 * OnInitializedAsync: the repository's instances yield a set of monitored instance ids and the
 * names of paused instances. The active findings are then filtered against that set before
 * FindingList renders them with their instance shown. The fields start empty, so a render before
 * loading finishes shows an empty list and no paused note.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using OblaLin.Repository;
using OblaLin.Web.Components.Shared;

namespace OblaLin.Web.Components.Pages;

/// <summary>Alle aktive fund på tværs af instanserne, sorteret efter alvor.</summary>
[Route("/fund")]
public class AllFindings : ComponentBase
{
    [Inject] private InsightRepository Repository { get; set; } = null!;

    /// <summary>
    /// Replaced, not appended to, once loading finishes; the empty initial value keeps FindingList
    /// from ever receiving null.
    /// </summary>
    private IReadOnlyList<StoredFinding> _findings = [];
    private IReadOnlyList<string> _paused = [];

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "Alle fund · OblaLin Pro")));
        builder.CloseComponent();

        builder.AddMarkupContent(4, "<h1>Alle aktive fund</h1>\n");
        builder.AddMarkupContent(5, "<p class=\"lead\">Sorteret efter alvor på tværs af alle overvågede instanser.</p>");

        // The note appears only when at least one paused, non-removed instance exists.
        if (_paused.Count > 0)
        {
            builder.OpenElement(6, "p");
            builder.AddAttribute(7, "class", "muted");
            builder.AddMarkupContent(8, "Instanser sat på pause er ikke med: ");
            builder.AddContent(9, string.Join(", ", _paused));
            builder.AddMarkupContent(10, ". Deres seneste fund står på instansens side.");
            builder.CloseElement();
        }

        builder.OpenElement(11, "section");
        builder.AddAttribute(12, "class", "card");
        builder.OpenComponent<FindingList>(13);
        builder.AddComponentParameter(14, "Findings", _findings);
        builder.AddComponentParameter(15, "ShowInstance", true);
        builder.CloseComponent();
        builder.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        // Fund på instanser der er pauset, *fjernet* eller slet aldrig overvåget, skal ikke med.
        var all = await Repository.GetInstancesAsync();
        var monitored = all.Where(i => i.IsMonitored).Select(i => i.InstanceId).ToHashSet();
        // A paused instance that is also removed is left out of this list, so the note names only
        // instances that still have a page to visit.
        _paused = all.Where(i => i.Paused && !i.Removed).Select(i => i.Name).ToList();

        var findings = await Repository.GetActiveFindingsAsync();
        // A finding whose InstanceId is not in the monitored set is dropped, whatever its
        // severity.
        _findings = findings.Where(f => monitored.Contains(f.InstanceId)).ToList();
    }
}
