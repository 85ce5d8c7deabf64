/*
 * Renders the privilege audit detail for one PrivilegeAuditInstance as three cards. The Sysadmin
 * card lists Entry.Sysadmins against the snapshot's limit and notes any sysadmin groups that could
 * not be expanded. The Kontroller card covers the sa account, password policy, expiration and the
 * default trace. The last card is a table of elevated server principals with their group members.
 * Most figures come from Entry.Snapshot, while the sysadmin list, the sa login and the logins
 * without policy come from Entry itself. A missing snapshot renders only a notice, and the first
 * two cards share a grid2 div that the principals card follows.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using OblaLin.Core.Data;
using OblaLin.Reports;

namespace OblaLin.Web.Components.Shared;

/// <summary>Detaljen på siden "Adgang og sikkerhed": alle forhøjede konti, gruppers medlemmer og kontrollerne.</summary>
public class PrivilegeDetails : ComponentBase
{
    /// <summary>
    /// Set by the parent; the null! initializer only silences nullability, so rendering without it
    /// throws at the first read of Snapshot.
    /// </summary>
    [Parameter, EditorRequired] public PrivilegeAuditInstance Entry { get; set; } = null!;

    [Inject] private Display Display { get; set; } = null!;

    /// <summary>
    /// Sort key for privileges is the position in PrivilegeAnalysis.Privileges, so principals
    /// follow that list's order; a privilege not in the list gets IndexOf's -1 and sorts ahead of
    /// every known one.
    /// </summary>
    private static int Order(string privilege) => PrivilegeAnalysis.Privileges.ToList().IndexOf(privilege);

    /// <summary>
    /// Sequence numbers are fixed per source position, as Blazor's diffing expects; loop bodies
    /// reuse the same numbers on each pass, and added elements need numbers that keep rising in
    /// source order.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var snapshot = Entry.Snapshot;
        // Without a snapshot nothing has been measured, so the notice is shown and rendering
        // stops, since every later section reads snapshot fields.
        if (snapshot is null)
        {
            builder.AddMarkupContent(0, "<p class=\"muted\">Rettighederne er endnu ikke målt. De læses første gang inden for 15 minutter efter opgradering til version 1.0.5.</p>");
            return;
        }

        var sysadmins = Entry.Sysadmins;

        builder.OpenElement(1, "div");
        builder.AddAttribute(2, "class", "grid2");

        builder.OpenElement(3, "section");
        builder.AddAttribute(4, "class", "card");
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "card-head");
        builder.AddMarkupContent(7, "<h2>Sysadmin</h2>");
        builder.OpenElement(8, "span");
        builder.AddAttribute(9, "class", "muted");
        builder.AddMarkupContent(10, "målt ");
        // CapturedAt is converted to a UTC DateTime before Display.Ago turns it into the relative
        // text after "målt".
        builder.AddContent(11, Display.Ago(snapshot.CapturedAt.UtcDateTime));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(12, "\n");
        builder.OpenElement(13, "p");
        // The count turns red only when it exceeds the limit: with MaxSysadminAccounts 3, four
        // accounts give class bad, while exactly three give an empty class.
        builder.AddAttribute(14, "class", sysadmins.Count > snapshot.MaxSysadminAccounts ? "bad" : "");
        builder.OpenElement(15, "strong");
        builder.AddContent(16, sysadmins.Count);
        builder.CloseElement();
        builder.AddMarkupContent(17, " personer og konti har sysadmin (grænse ");
        builder.AddContent(18, snapshot.MaxSysadminAccounts);
        builder.AddContent(19, ").");
        builder.CloseElement();

        if (sysadmins.Count > 0)
        {
            builder.OpenElement(20, "table");
            builder.AddMarkupContent(21, "<thead><tr><th>Konto</th><th>Navn</th><th>Type</th><th>Kilde</th></tr></thead>\n");
            builder.OpenElement(22, "tbody");
            foreach (var account in sysadmins)
            {
                builder.OpenElement(23, "tr");
                builder.OpenElement(24, "td");
                builder.AddAttribute(25, "class", "mono");
                builder.AddContent(26, account.Account);
                builder.CloseElement();
                builder.OpenElement(27, "td");
                builder.AddContent(28, account.DisplayName ?? "–");
                builder.CloseElement();
                builder.OpenElement(29, "td");
                builder.AddContent(30, account.Type);
                builder.CloseElement();
                builder.OpenElement(31, "td");
                // The literal source "direkte" is shown unchanged; any other value is prefixed,
                // e.g. Source "GroupA" shows as "via GroupA".
                builder.AddContent(32, account.Source == "direkte" ? "direkte" : "via " + account.Source);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        // Each group that UnfoldedGroupsMissing reports for the sysadmin privilege gets a muted
        // note with its ExpansionError, telling the reader its members are absent from the count
        // above.
        foreach (var group in PrivilegeAnalysis.UnfoldedGroupsMissing(snapshot, "sysadmin"))
        {
            builder.OpenElement(33, "p");
            builder.AddAttribute(34, "class", "muted");
            builder.AddContent(35, "Gruppen ");
            builder.OpenElement(36, "span");
            builder.AddAttribute(37, "class", "mono");
            builder.AddContent(38, group.Name);
            builder.CloseElement();
            builder.AddContent(39, " kunne ikke foldes ud: ");
            builder.AddContent(40, group.ExpansionError);
            builder.AddContent(41, " Dens medlemmer er ikke talt med.");
            builder.CloseElement();
        }
        // Closes the Sysadmin card section opened above.
        builder.CloseElement();

        builder.AddMarkupContent(42, "\n");
        builder.OpenElement(43, "section");
        builder.AddAttribute(44, "class", "card");
        builder.AddMarkupContent(45, "<div class=\"card-head\"><h2>Kontroller</h2></div>\n");
        builder.OpenElement(46, "table");
        builder.AddAttribute(47, "class", "kv");
        builder.OpenElement(48, "tbody");

        builder.OpenElement(49, "tr");
        builder.AddMarkupContent(50, "<th>sa-kontoen</th>");
        builder.OpenElement(51, "td");
        // The sa cell is flagged only when an sa login exists and is enabled; a null Entry.Sa
        // leaves the class empty, and PrivilegeAudit.SaText supplies the wording.
        var sa = Entry.Sa;
        builder.AddAttribute(52, "class", sa is not null && !sa.IsDisabled ? "bad" : "");
        builder.AddContent(53, PrivilegeAudit.SaText(Entry.Sa));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(54, "\n");

        builder.OpenElement(55, "tr");
        builder.AddMarkupContent(56, "<th>SQL-logins uden adgangskodepolitik</th>");
        builder.OpenElement(57, "td");
        builder.AddAttribute(58, "class", Entry.LoginsWithoutPolicy.Count > 0 ? "bad" : "");
        // Lists the login names separated by commas, e.g. logins a and b give "a, b"; an empty
        // list prints "Ingen".
        builder.AddContent(59, Entry.LoginsWithoutPolicy.Count == 0 ? "Ingen" : string.Join(", ", Entry.LoginsWithoutPolicy.Select(l => l.Name)));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(60, "\n");

        builder.OpenElement(61, "tr");
        builder.AddMarkupContent(62, "<th>SQL-logins med politik men uden udløb</th>");
        builder.OpenElement(63, "td");
        // Counts enabled snapshot logins that have the password policy on but expiration off;
        // disabled logins are left out, and this row shows only the number without a bad class.
        builder.AddContent(64, snapshot.SqlLogins.Count(l => !l.IsDisabled && l.PolicyChecked && !l.ExpirationChecked));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(65, "\n");

        builder.OpenElement(66, "tr");
        builder.AddMarkupContent(67, "<th>Default trace</th>");
        builder.OpenElement(68, "td");
        // Comparing with false flags only an explicit false, so any other value leaves the cell
        // unmarked; PrivilegeAudit.TraceText supplies the text.
        builder.AddAttribute(69, "class", snapshot.DefaultTraceEnabled == false ? "bad" : "");
        builder.AddContent(70, PrivilegeAudit.TraceText(snapshot));
        builder.CloseElement();
        builder.CloseElement();

        // Closes tbody, table, the Kontroller section and the grid2 div in that order, so the
        // principals card sits below the two-column grid.
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(71, "section");
        builder.AddAttribute(72, "class", "card");
        builder.AddMarkupContent(73, "<div class=\"card-head\"><h2>Forhøjede serverrettigheder</h2><span class=\"muted\">faste serverroller og CONTROL SERVER</span></div>");
        if (snapshot.Principals.Count == 0)
        {
            builder.AddMarkupContent(74, "<p class=\"muted\">Ingen.</p>");
        }
        else
        {
            builder.OpenElement(75, "table");
            builder.AddMarkupContent(76, "<thead><tr><th>Rettighed</th><th>Login eller gruppe</th><th>Type</th><th>Status</th><th>Personer i gruppen</th></tr></thead>\n");
            builder.OpenElement(77, "tbody");
            // Rows are grouped by privilege in the PrivilegeAnalysis.Privileges order, then by
            // name ignoring case, so within one privilege "abc" sorts before "Xyz".
            foreach (var principal in snapshot.Principals
                         .OrderBy(p => Order(p.Privilege))
                         .ThenBy(p => p.Name, StringComparer.OrdinalIgnoreCase))
            {
                builder.OpenElement(78, "tr");
                builder.OpenElement(79, "td");
                builder.AddContent(80, principal.Privilege);
                builder.CloseElement();
                builder.AddMarkupContent(81, "\n");
                builder.OpenElement(82, "td");
                builder.AddAttribute(83, "class", "mono");
                builder.AddContent(84, principal.Name);
                builder.CloseElement();
                builder.AddMarkupContent(85, "\n");
                builder.OpenElement(86, "td");
                builder.AddContent(87, principal.Type);
                builder.CloseElement();
                builder.AddMarkupContent(88, "\n");
                builder.OpenElement(89, "td");
                builder.AddContent(90, principal.IsDisabled ? "deaktiveret" : "aktiv");
                builder.CloseElement();
                builder.AddMarkupContent(91, "\n");
                builder.OpenElement(92, "td");
                // Only Windows groups have members to show, and other types get a dash. For a
                // group, null Members marks a failed expansion shown with its ExpansionError, and
                // an empty list says there are no members. Otherwise each member gets its own
                // line.
                if (principal.Type != "Windows-gruppe")
                {
                    builder.AddMarkupContent(93, "<span class=\"muted\">–</span>");
                }
                else if (principal.Members is null)
                {
                    builder.OpenElement(94, "span");
                    builder.AddAttribute(95, "class", "bad");
                    builder.AddContent(96, "kunne ikke foldes ud: ");
                    builder.AddContent(97, principal.ExpansionError);
                    builder.CloseElement();
                }
                else if (principal.Members.Count == 0)
                {
                    builder.AddMarkupContent(98, "<span class=\"muted\">ingen medlemmer</span>");
                }
                else
                {
                    foreach (var member in principal.Members)
                    {
                        builder.OpenElement(99, "div");
                        builder.AddAttribute(100, "class", "mono");
                        builder.AddContent(101, member.Account);
                        var name = member.DisplayName;
                        // The display name is added in parentheses only when present, and disabled
                        // members get a trailing marker, e.g. account X with name Y, disabled,
                        // reads "X (Y) – deaktiveret".
                        builder.AddContent(102, name is not null ? " (" + name + ")" : "");
                        builder.AddContent(103, member.Enabled ? "" : " – deaktiveret");
                        builder.CloseElement();
                    }
                }
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
    }
}
