/*
 * Builds the site navigation from a fixed table of groups and links, then matches each link
 * against the current path to decide which group opens and which link is active. On initialization
 * it stores the base-relative path without query or fragment, and asks the repository whether any
 * Dynamics AX databases exist. IsOpen and Matches both read _path, so it must be set before
 * rendering.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.Extensions.Options;
using OblaLin.Repository;

namespace OblaLin.Web.Components.Layout;

public partial class MainNav
{
    public static readonly IReadOnlyList<NavGroup> Groups =
    [
        new("overvaagning", "Overvågning", "servers",
        [
            new("Overblik", "/"),
            new("Alle fund", "/fund", "/fund/"),
            new("Fejllog", "/vaelg/fejllog", "/fejllog"),
            new("Servere og databaser", "/opsaetning/instanser", "/opsaetning/"),
        ]),
        new("servere", "Servere", "gauge",
        [
            new("Windows-servere", "/servere"),
            new("Syntetiske tjek", "/syntetiske-tjek"),
        ]),
        new("analyse", "Analyse", "chart",
        [
            new("Analyse af tidsrum", "/vaelg/analyse", "/analyse", "/sql"),
            new("Top-SQL", "/vaelg/topsql"),
            new("Ventetyper", "/vaelg/ventetyper", "/ventetyper/"),
            new("Diskhastighed", "/vaelg/disk"),
        ]),
        new("sikkerhed", "Konfiguration og sikkerhed", "shield",
        [
            new("Konfiguration", "/vaelg/konfiguration", "/konfiguration"),
            new("Rettigheder", "/rettigheder", "/rettigheder"),
        ]),
        new("rapporter", "Rapporter", "book",
        [
            new("Rapporter", "/rapporter"),
            new("Revisionsrapport", "/rapporter#rettighedsrevision"),
        ]),
        new("ax", "Dynamics AX", "cube",
        [
            new("AX-databaser", "/dynamics-ax/databaser"),
            new("Batchjob", "/dynamics-ax/batch"),
            new("Nummerserier", "/dynamics-ax/nummerserier"),
            new("RecId", "/dynamics-ax/recid"),
            new("AX-brugere bag blokering", "/dynamics-ax/blokering"),
        ]),
    ];

    [Inject] private InsightRepository Repository { get; set; } = null!;
    [Inject] private IOptions<WebOptions> Options { get; set; } = null!;
    [Inject] private NavigationManager Navigation { get; set; } = null!;

    private string _path = "/";
    private bool _dynamicsAx;

    protected override async Task OnInitializedAsync()
    {
        // Example: a base-relative address "fund/12?x=1" becomes "/fund/12".
        _path = "/" + Navigation.ToBaseRelativePath(Navigation.Uri).Split('?', '#')[0];
        // The repository is queried only if the "ax" group has items. Single throws if that key is
        // missing or appears twice.
        _dynamicsAx = Groups.Single(g => g.Key == "ax").Items.Count > 0
            && await Repository.HasDynamicsAxDatabasesAsync();
    }

    /// <summary>
    /// The monitoring group also opens as a fallback when no other group matches, for example on a
    /// path that no group lists.
    /// </summary>
    private bool IsOpen(NavGroup group) =>
        group.Items.Any(Matches) ||
        (group.Key == "overvaagning" && !Groups.Any(g => g.Key != "overvaagning" && g.Items.Any(Matches)));

    private bool Matches(NavItem item)
    {
        var href = item.Href.Split('?', '#')[0];
        // "/" matches only the exact root, or every path would match the overview link. Other
        // hrefs match by prefix, so "/fund" matches "/fund/12".
        if (href == "/" ? _path == "/" : _path.StartsWith(href, StringComparison.OrdinalIgnoreCase))
            return true;
        // Under "/instanser/", an Also entry starting with "/" may match anywhere in the path, so
        // "/instanser/3/fejllog" matches "/fejllog". Elsewhere it must be a prefix.
        return item.Also.Any(a => a.StartsWith('/') && _path.StartsWith("/instanser/", StringComparison.OrdinalIgnoreCase)
            ? _path.Contains(a, StringComparison.OrdinalIgnoreCase)
            : _path.StartsWith(a, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Also lists extra paths that mark the item active, beside its own Href.
    /// </summary>
    public sealed record NavItem(string Title, string Href, params string[] Also);
    public sealed record NavGroup(string Key, string Title, string Icon, IReadOnlyList<NavItem> Items);
}
