/*
 * Renders the privilege overview for all instances over a period of Dage days taken from the query
 * string. OnParametersSetAsync runs on every parameter set: it normalises Dage, loads a
 * PrivilegeAudit for the span ending now, and flattens every instance's changes into one list
 * sorted newest first. BuildRenderTree always draws the PDF report link. Once the audit exists, it
 * adds a per-instance table and a change log with period links.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using OblaLin.Core.Data;
using OblaLin.Repository;
using OblaLin.Reports;
using OblaLin.Web.Components.Shared;

namespace OblaLin.Web.Components.Pages;

/// <summary>Rettigheder-overblikket: sysadmin og øvrige forhøjede serverrettigheder på alle instanser, med
/// ændringerne pr. instans.</summary>
[Route("/rettigheder")]
public class AllPrivileges : ComponentBase
{
    [Inject] private InsightRepository Repository { get; set; } = null!;
    /// <summary>
    /// Arrives as null when the query has no value; OnParametersSetAsync overwrites it with a
    /// clamped value, and the rendering below relies on that.
    /// </summary>
    [SupplyParameterFromQuery] public int? Dage { get; set; }

    private PrivilegeAudit? _audit;
    private IReadOnlyList<StoredPrivilegeChange> _changes = [];

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "Rettigheder · OblaLin Pro")));
        builder.CloseComponent();

        builder.AddMarkupContent(4, "<h1>Rettigheder</h1>\n");
        builder.AddMarkupContent(5, "<p class=\"lead\">Sysadmin og de øvrige forhøjede serverrettigheder på alle instanser, og hvem der har fået eller mistet dem.</p>\n");

        builder.OpenElement(6, "p");
        builder.AddAttribute(7, "class", "report-links");
        builder.OpenElement(8, "a");
        builder.AddAttribute(9, "class", "button");
        // The report link carries the same period as the page, so the PDF covers the days shown
        // here.
        builder.AddAttribute(10, "href", $"/rapporter/rettigheder.pdf?dage={Dage}");
        builder.AddContent(11, "Revisionsrapport for alle instanser (PDF)");
        builder.CloseElement();
        builder.CloseElement();

        // Until the audit has loaded only the title, lead and report link render; this also keeps
        // the Dage!.Value below from running before Dage is set.
        if (_audit is null)
            return;

        builder.OpenElement(12, "section");
        builder.AddAttribute(13, "class", "card");
        builder.AddMarkupContent(14, "<div class=\"card-head\"><h2>Instanser</h2></div>\n        ");
        builder.OpenElement(15, "table");
        builder.AddMarkupContent(16, "<thead><tr><th>Instans</th><th class=\"num\">Sysadmin</th><th class=\"num\">Grænse</th><th>sa</th><th class=\"num\">SQL-logins uden politik</th><th>Default trace</th><th class=\"num\">Ændringer</th></tr></thead>\n            ");
        builder.OpenElement(17, "tbody");
        foreach (var instance in _audit.Instances)
        {
            builder.OpenElement(18, "tr");

            builder.OpenElement(19, "td");
            builder.OpenElement(20, "a");
            // The name is escaped as a path segment, so names with characters such as a backslash
            // still form a single URL segment.
            builder.AddAttribute(21, "href", "/instanser/" + Uri.EscapeDataString(instance.Instance.Name) + "/rettigheder");
            builder.OpenElement(22, "strong");
            builder.AddContent(23, instance.Instance.Name);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            var snapshot = instance.Snapshot;
            if (snapshot is null)
            {
                // The five cells under Sysadmin, Grænse, sa, logins and trace are merged into one,
                // leaving the Ændringer cell to follow as usual.
                builder.AddMarkupContent(24, "<td colspan=\"5\" class=\"muted\">endnu ikke målt</td>");
            }
            else
            {
                builder.OpenElement(25, "td");
                // Marked bad only when the count exceeds the limit: with a limit of 3, four
                // sysadmins give "num bad", while exactly three give "num ".
                builder.AddAttribute(26, "class", "num " + (instance.Sysadmins.Count > snapshot.MaxSysadminAccounts ? "bad" : ""));
                builder.AddContent(27, instance.Sysadmins.Count);
                // The "+" means the count may be too low; the footnote after the table explains
                // it.
                builder.AddContent(28, PrivilegeAnalysis.UnfoldedGroupsMissing(snapshot, "sysadmin").Count > 0 ? "+" : "");
                builder.CloseElement();

                builder.OpenElement(30, "td");
                builder.AddAttribute(31, "class", "num");
                builder.AddContent(32, snapshot.MaxSysadminAccounts);
                builder.CloseElement();

                builder.OpenElement(34, "td");
                // A missing sa login is not marked bad; only an existing login that is not
                // disabled is.
                builder.AddAttribute(35, "class", instance.Sa is { IsDisabled: false } ? "bad" : "");
                builder.AddContent(36, SaShort(instance.Sa));
                builder.CloseElement();

                builder.OpenElement(38, "td");
                builder.AddAttribute(39, "class", "num " + (instance.LoginsWithoutPolicy.Count > 0 ? "bad" : ""));
                builder.AddContent(40, instance.LoginsWithoutPolicy.Count);
                builder.CloseElement();

                builder.OpenElement(42, "td");
                // Only an explicit false is flagged; an unknown state (null) shows "ukendt"
                // without the bad class.
                builder.AddAttribute(43, "class", snapshot.DefaultTraceEnabled == false ? "bad" : "");
                builder.AddContent(44, snapshot.DefaultTraceEnabled switch
                {
                    true => "til",
                    false => "fra",
                    null => "ukendt",
                });
                builder.CloseElement();
            }

            builder.OpenElement(45, "td");
            builder.AddAttribute(46, "class", "num");
            builder.AddContent(47, instance.Changes.Count);
            builder.CloseElement();

            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(49, "<p class=\"muted\">\"+\" efter antallet: en Windows-gruppe med sysadmin kunne ikke foldes ud, så der kan være flere.</p>");
        builder.CloseElement();

        builder.OpenElement(50, "section");
        builder.AddAttribute(51, "class", "card");
        builder.OpenElement(52, "div");
        builder.AddAttribute(53, "class", "card-head");
        builder.AddMarkupContent(54, "<h2>Ændringslog</h2>");
        builder.OpenElement(55, "span");
        builder.AddAttribute(56, "class", "muted");
        builder.AddContent(57, "seneste ");
        builder.AddContent(58, Dage);
        builder.AddContent(59, " dage");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenComponent<PeriodLinks>(61);
        // Safe to unwrap here because Dage was clamped before the audit was assigned.
        builder.AddComponentParameter(62, "Days", Dage!.Value);
        builder.CloseComponent();

        builder.OpenComponent<PrivilegeChanges>(64);
        builder.AddComponentParameter(65, "Changes", _changes);
        builder.AddComponentParameter(66, "ShowInstance", true);
        builder.CloseComponent();
        builder.CloseElement();
    }

    protected override async Task OnParametersSetAsync()
    {
        // A missing value becomes 90, 0 becomes 1 and 500 becomes 366, so the span is always
        // between one day and a year.
        Dage = Math.Clamp(Dage ?? 90, 1, 366);

        // Taking the current time once makes the start and end of the span differ by exactly Dage
        // days.
        var to = DateTimeOffset.UtcNow;
        _audit = await PrivilegeAudit.LoadAsync(Repository, null, to.AddDays(-Dage.Value), to);
        // The per-instance change lists are merged into one log sorted by DetectedAt, newest
        // first. The same changes also give the table's per-instance counts.
        _changes = _audit.Instances.SelectMany(i => i.Changes).OrderByDescending(c => c.DetectedAt).ToList();
    }

    /// <summary>
    /// Maps the sa login to a short label: no login gives "findes ikke", a disabled one gives
    /// "deaktiveret" and any other gives "aktiv".
    /// </summary>
    private static string SaShort(SqlLoginInfo? sa) => sa switch
    {
        null => "findes ikke",
        { IsDisabled: true } => "deaktiveret",
        _ => "aktiv",
    };
}
