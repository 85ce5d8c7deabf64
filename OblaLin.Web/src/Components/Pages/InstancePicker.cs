/*
 * Lists the monitored instances as links into one area of each instance's pages, chosen by the
 * route's Area. Area is looked up case-insensitively in Areas. OnParametersSetAsync loads
 * instances only for a known area, and BuildRenderTree then renders one of three things: a
 * not-found page, an empty-state hint or a table sorted by name. Each link is built from the
 * escaped instance name followed by the area's path.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using OblaLin.Repository;

namespace OblaLin.Web.Components.Pages;

/// <summary>
/// Where the menu's per-instance items lead: the instances, each linked to its page for the chosen area.
/// </summary>
[Route("/vaelg/{Area}")]
public class InstancePicker : ComponentBase
{
    /// <summary>The areas the menu links to: the heading and where on the instance the area is.</summary>
    private static readonly IReadOnlyDictionary<string, (string Title, string Path)> Areas =
        new Dictionary<string, (string Title, string Path)>(StringComparer.OrdinalIgnoreCase)
        {
            // Path is appended directly after /instanser/{name}, so a path starting with # points
            // into the instance's own page. For instance SQL01, "ventetyper" leads to
            // /instanser/SQL01#ventetider, while "topsql" leads to
            // /instanser/SQL01/analyse#topsql.
            ["fejllog"] = ("Fejllog", "/fejllog"),
            ["analyse"] = ("Analyse af tidsrum", "/analyse"),
            ["topsql"] = ("Top-SQL", "/analyse#topsql"),
            ["ventetyper"] = ("Ventetyper", "#ventetider"),
            ["disk"] = ("Diskhastighed", "#disk"),
            ["konfiguration"] = ("Konfiguration", "/konfiguration"),
        };

    [Parameter] public string Area { get; set; } = string.Empty;
    [Inject] private InsightRepository Repository { get; set; } = null!;
    [Inject] private Display Display { get; set; } = null!;

    private IReadOnlyList<InstanceOverview> _instances = [];

    protected override async Task OnParametersSetAsync()
    {
        // This runs on every parameter change, so moving between areas reloads the list. An
        // unknown area skips the database call, and BuildRenderTree shows the not-found text for
        // it anyway.
        _instances = Areas.ContainsKey(Area) ? await Repository.GetInstancesAsync() : [];
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The dictionary ignores case, so /vaelg/Fejllog finds the same area as /vaelg/fejllog.
        if (!Areas.TryGetValue(Area, out var area))
        {
            builder.AddMarkupContent(0, "<h1>Siden findes ikke</h1>\n<p><a href=\"/\">Tilbage til oversigten</a></p>");
            return;
        }

        builder.OpenComponent<PageTitle>(1);
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(title => title.AddContent(3, area.Title + " · OblaLin Pro")));
        builder.CloseComponent();
        builder.OpenElement(4, "h1");
        builder.AddContent(5, area.Title);
        builder.CloseElement();

        // No instances at all gives the setup hint instead of an empty table.
        if (_instances.Count == 0)
        {
            builder.AddMarkupContent(6, "<div class=\"empty\"><p>Der er endnu ingen data. Tilføj en server under <a href=\"/opsaetning/instanser\">Servere og databaser</a>, og tjek, at OblaLin Agent kører.</p></div>");
            return;
        }

        builder.AddMarkupContent(7, "<p class=\"lead\">Vælg en instans.</p>");
        builder.OpenElement(8, "section");
        builder.AddAttribute(9, "class", "card");
        builder.OpenElement(10, "table");
        builder.AddAttribute(11, "class", "instances");
        builder.AddMarkupContent(12, "<thead><tr><th>Instans</th><th>Sidst set</th></tr></thead>");
        builder.OpenElement(13, "tbody");
        // Rows are sorted by name ignoring case. The sequence numbers 14 to 25 repeat for each
        // row, as Blazor expects for one source position inside a loop.
        foreach (var instance in _instances.OrderBy(i => i.Name, StringComparer.OrdinalIgnoreCase))
        {
            builder.OpenElement(14, "tr");
            builder.OpenElement(15, "td");
            builder.OpenElement(16, "a");
            // The name is escaped as one path segment, so SQL01\PROD becomes SQL01%5CPROD before
            // the area path is added.
            builder.AddAttribute(17, "href", "/instanser/" + Uri.EscapeDataString(instance.Name) + area.Path);
            builder.OpenElement(18, "strong");
            builder.AddContent(19, instance.Name);
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "class", "muted");
            builder.AddContent(22, instance.ServerName);
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(23, "td");
            // The cell shows the relative age as text, with the full time of the same LastSeenAt
            // as its tooltip.
            builder.AddAttribute(24, "title", Display.Time(instance.LastSeenAt));
            builder.AddContent(25, Display.Ago(instance.LastSeenAt));
            builder.CloseElement();
            builder.CloseElement();
        }
        // Closes tbody, table and section, in reverse order of opening.
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }
}
