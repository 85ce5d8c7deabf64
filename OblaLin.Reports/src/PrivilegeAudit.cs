/*
 * Builds a per-instance audit of SQL Server privileges and renders it as a Danish-language A4 PDF.
 * LoadAsync gathers, for one instance or for every instance the repository returns, the latest
 * privilege snapshot and the changes within the period. Render then walks the resulting records in
 * name order. For each instance it writes current rights, changes and control checks. The Table,
 * Header and Row helpers lay out all tables, and Row marks the cells of any row flagged as bad in
 * red.
 */
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.Rendering;
using OblaLin.Core.Data;
using OblaLin.Repository;

namespace OblaLin.Reports;

/// <summary>Kundens egen rettighedsrevision: hvem der kan gøre hvad på SQL-serverne, og hvem der har ændret det. Kilden er netop de målinger som agenten udfører, og navnene går aldrig til OblaLin Hub.</summary>
public sealed record PrivilegeAudit(DateTimeOffset From, DateTimeOffset To, IReadOnlyList<PrivilegeAuditInstance> Instances)
{
    public static async Task<PrivilegeAudit> LoadAsync(InsightRepository repository, InstanceOverview? instance, DateTimeOffset from, DateTimeOffset to, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(repository);
        // A null instance means the whole estate: every instance the repository returns. Otherwise
        // the list holds only the given instance.
        var instances = instance == null ? await repository.GetInstancesAsync(cancellationToken).ConfigureAwait(false) : [instance];
        var result = new List<PrivilegeAuditInstance>();
        // Sorting here fixes the order of the instance sections in the PDF, case-insensitively, so
        // "alpha" precedes "Beta".
        foreach (var i in instances.OrderBy(i => i.Name, StringComparer.OrdinalIgnoreCase))
        {
            // The snapshot may be null for an instance that has not been measured yet; Instance
            // renders a short note for that case instead of the tables.
            var snapshot = await repository.GetSnapshotAsync<PrivilegeSnapshot>(i.InstanceId, "privileges", cancellationToken).ConfigureAwait(false);
            // Changes are fetched per instance, capped at 5000 each, so a busy instance cannot
            // use up the cap for the others.
            var changes = await repository.GetPrivilegeChangesAsync(i.InstanceId, from, to, 5000, cancellationToken).ConfigureAwait(false);
            // The changes are filtered again on InstanceId, so any row belonging to another
            // instance is dropped even if the repository returns one.
            result.Add(new PrivilegeAuditInstance(i, snapshot,
                changes.Where(c => c.InstanceId == i.InstanceId).ToList()));
        }
        return new PrivilegeAudit(from, to, result);
    }

    /// <summary>Datakilden og metoden. Står med i rapporten, så reviseren ved hvad den hviler på.</summary>
    public const string MethodText = "Rettighederne læses af OblaLin Agent hvert 15. minut fra SQL Servers egne kataloger: medlemmer af de faste serverroller (sys.server_role_members) og CONTROL SERVER (sys.server_permissions), loginenes type og status (sys.server_principals) og SQL-loginenes adgangskodepolitik (sys.sql_logins). Windows-grupper foldes rekursivt ud til personerne i dem ved at spørge Active Directory fra agentens maskine; kan en gruppe ikke foldes ud, står årsagen ved gruppen, og dens medlemmer tælles ikke. Ændringer findes ved at sammenligne hver måling med den forrige; den første måling efter installation er udgangspunktet. Hvem der foretog en ændring af en serverrolle, og hvornår, læses fra SQL Servers default trace (hændelse 108), når agenten har rettigheden ALTER TRACE; default trace gemmer kun de seneste hændelser (typisk dage), så et hul i agentens drift kan betyde, at hvem/hvornår er ukendt. Ændringer i Windows-gruppers medlemmer registreres, når de opdages, uden hvem i Active Directory der foretog dem. Alle navne bliver i kundens egen OblaLin-database og sendes ikke til OblaLin Hub.";

    /// <summary>
    /// Returns the finished PDF as bytes; zone is required because every timestamp in the report is
    /// converted into it.
    /// </summary>
    public byte[] Render(string organization, TimeZoneInfo zone)
    {
        ArgumentNullException.ThrowIfNull(zone);
        // Called before any paragraph is built, because the styles set up below use the "Inter"
        // font.
        InterFontResolver.Install();
        var document = new MigraDocCore.DocumentObjectModel.Document();
        document.Info.Title = $"Rettighedsrevision {Time(From, zone)} – {Time(To, zone)}";
        document.Info.Author = "OblaLin Pro";
        Styles(document);

        var section = document.AddSection();
        // The page setup is cloned from the document default before it is changed, so the margins
        // apply to this section's copy.
        section.PageSetup = document.DefaultPageSetup.Clone();
        // A4 is 21 cm wide, so 1.8 cm side margins leave 17.4 cm of body width; every table below
        // has column widths that sum to exactly 17.4.
        section.PageSetup.PageFormat = PageFormat.A4;
        section.PageSetup.TopMargin = Unit.FromCentimeter(2);
        section.PageSetup.BottomMargin = Unit.FromCentimeter(2);
        section.PageSetup.LeftMargin = Unit.FromCentimeter(1.8);
        section.PageSetup.RightMargin = Unit.FromCentimeter(1.8);
        section.Headers.Primary.AddParagraph($"OblaLin Pro · {organization} · Fortroligt: indeholder navne").Style = "Muted";
        var footer = section.Footers.Primary.AddParagraph("Rettighedsrevision    Side ");
        footer.Style = "Muted";
        // The page and page-count fields are filled in at render time, giving footers such as
        // "Side 2 af 5".
        footer.AddPageField();
        footer.AddText(" af ");
        footer.AddNumPagesField();

        var title = section.AddParagraph("Rettighedsrevision");
        title.Format.Font.Size = 20;
        title.Format.Font.Bold = true;
        section.AddParagraph($"{organization} · {Time(From, zone)} – {Time(To, zone)} · {Count(Instances.Count, "instans", "instanser")}").Format.Font.Color = Brand;

        if (Instances.Count == 0)
            section.AddParagraph("Ingen instanser overvåges.");

        foreach (var entry in Instances)
            Instance(section, entry, zone);

        section.AddParagraph("Datakilde og metode", "Heading1");
        section.AddParagraph(MethodText);
        section.AddParagraph($"Udskrevet {Time(DateTimeOffset.UtcNow, zone)} ({zone.DisplayName}).", "Muted");

        var renderer = new PdfDocumentRenderer { Document = document };
        // Layout and pagination happen here. Saving with closeStream: false keeps the MemoryStream
        // open so ToArray can copy its contents afterwards.
        renderer.RenderDocument();
        using var file = new MemoryStream();
        renderer.PdfDocument.Save(file, closeStream: false);
        return file.ToArray();
    }

    /// <summary>
    /// Writes one instance's section. A missing snapshot stops after the heading and a note, so no
    /// tables are drawn for that instance.
    /// </summary>
    private static void Instance(Section section, PrivilegeAuditInstance entry, TimeZoneInfo zone)
    {
        section.AddParagraph(entry.Instance.Name, "Heading1");
        var snapshot = entry.Snapshot;
        if (snapshot == null)
        {
            section.AddParagraph("Rettighederne er endnu ikke målt på denne instans (måles hvert 15. minut fra version 1.0.5).", "Muted");
            return;
        }
        section.AddParagraph($"Målt {Time(snapshot.CapturedAt, zone)}.", "Muted");

        var sysadmins = entry.Sysadmins;
        var over = section.AddParagraph($"Personer og konti med sysadmin: {sysadmins.Count} (grænse {snapshot.MaxSysadminAccounts}).");
        // Only a count strictly above the limit turns red; a count equal to MaxSysadminAccounts
        // stays in the normal colour.
        if (sysadmins.Count > snapshot.MaxSysadminAccounts)
            over.Format.Font.Color = Bad;

        section.AddParagraph("Nuværende rettigheder", "Heading2");
        var table = Table(section, 3.2, 5.6, 3.0, 5.6);
        Header(table, "Rettighed", "Login eller gruppe", "Type", "Personer (efter udfoldning)");
        // Principals are ordered by the position of their privilege in
        // PrivilegeAnalysis.Privileges, then by name. A privilege missing from that list gets
        // IndexOf -1 and so sorts first. Only rows that are high-risk and still enabled are marked
        // red.
        foreach (var p in snapshot.Principals.OrderBy(p => PrivilegeAnalysis.Privileges.ToList().IndexOf(p.Privilege)).ThenBy(p => p.Name, StringComparer.OrdinalIgnoreCase))
            Row(table, PrivilegeAnalysis.IsHighRisk(p.Privilege) && !p.IsDisabled, p.Privilege, p.Name + (p.IsDisabled ? " (deaktiveret)" : ""), p.Type, Members(p));

        section.AddParagraph("Ændringer i perioden", "Heading2");
        if (entry.Changes.Count == 0)
        {
            section.AddParagraph("Ingen ændringer registreret i perioden.", "Muted");
        }
        else
        {
            var changes = Table(section, 2.8, 1.7, 2.6, 4.4, 3.2, 2.7);
            Header(changes, "Opdaget", "Ændring", "Rettighed", "Hvem", "Ændret af", "Ændret");
            // DetectedAt and ChangedAt are read as UTC by pairing them with a zero offset before
            // zone conversion. A red row means a high-risk privilege was added. When ChangedBy is
            // null, the row shows "ukendt" for direct changes and "Active Directory" for changes
            // that came in via a group.
            foreach (var c in entry.Changes.OrderBy(c => c.DetectedAt))
                Row(changes, c.Kind == "Tilføjet" && PrivilegeAnalysis.IsHighRisk(c.Privilege),
                    Time(new DateTimeOffset(c.DetectedAt, TimeSpan.Zero), zone), c.Kind, c.Privilege,
                    c.Principal + (c.ViaGroup == null ? "" : " (via " + c.ViaGroup + ")"),
                    c.ChangedBy ?? (c.ViaGroup == null ? "ukendt" : "Active Directory"),
                    c.ChangedAt is { } at ? Time(new DateTimeOffset(at, TimeSpan.Zero), zone) : "–");
        }

        section.AddParagraph("Kontroller", "Heading2");
        var controls = Table(section, 5.5, 11.9);
        // The sa row is red only when the login exists and is enabled; a missing or disabled sa is
        // not flagged.
        Row(controls, entry.Sa is { IsDisabled: false }, "sa-kontoen", SaText(entry.Sa));
        var noPolicy = entry.LoginsWithoutPolicy;
        Row(controls, noPolicy.Count > 0, "SQL-logins uden adgangskodepolitik", noPolicy.Count == 0 ? "Ingen" : string.Join(", ", noPolicy.Select(l => l.Name)));
        var noExpiration = snapshot.SqlLogins.Count(l => !l.IsDisabled && l.PolicyChecked && !l.ExpirationChecked);
        // This count is informational and is never marked red.
        Row(controls, false, "SQL-logins med politik men uden udløb", noExpiration.ToString(Danish));
        // Only an explicit false is red; a null value shows "Ukendt" in the normal colour.
        Row(controls, snapshot.DefaultTraceEnabled == false, "Default trace", TraceText(snapshot));
        // Enabled Windows groups whose Members is null failed expansion. They get a single red row
        // listing each name with its error, and the row is added only when at least one exists.
        var unreadable = snapshot.Principals.Where(p => p.Type == "Windows-gruppe" && p.Members == null && !p.IsDisabled).ToList();
        if (unreadable.Count > 0)
            Row(controls, true, "Grupper der ikke kunne foldes ud", string.Join("; ", unreadable.Select(g => g.Name + ": " + g.ExpansionError)));
    }

    /// <summary>
    /// The arms are tested in order, so a disabled sa without a password policy reads "Deaktiveret"
    /// rather than "uden adgangskodepolitik".
    /// </summary>
    public static string SaText(SqlLoginInfo? sa) => sa switch
    {
        null => "Findes ikke som SQL-login (kun Windows-godkendelse, eller omdøbt og ikke genkendt)",
        { IsDisabled: true } => "Deaktiveret",
        { PolicyChecked: false } => "Aktiv, uden adgangskodepolitik",
        _ => "Aktiv, med adgangskodepolitik",
    };

    public static string TraceText(PrivilegeSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        // DefaultTraceEnabled is three-state: true, false, or null for not known.
        var onOff = snapshot.DefaultTraceEnabled == true ? "Slået til" : snapshot.DefaultTraceEnabled == false ? "Slået fra: hvem der ændrer serverroller, kan ikke ses" : "Ukendt";
        return snapshot.TraceStatus == null ? onOff : onOff + ". " + snapshot.TraceStatus;
    }

    private static string Members(PrivilegedPrincipal p)
    {
        if (p.Type != "Windows-gruppe")
            return "–";
        // A null member list (expansion failed) and an empty list (group has no members) are
        // reported differently.
        return p.Members == null
            ? "kunne ikke foldes ud: " + p.ExpansionError
            : p.Members.Count == 0
                ? "ingen medlemmer"
                : string.Join(", ", p.Members.Select(m => m.Account + (m.Enabled ? "" : " (deaktiveret)")));
    }

    /// <summary>
    /// Only 1 takes the singular form; 0 and 2 give "0 instanser" and "2 instanser".
    /// </summary>
    private static string Count(int n, string one, string many) => n.ToString(Danish) + " " + (n == 1 ? one : many);

    /// <summary>
    /// Converts to the given zone before formatting. For example, 12:00 UTC in a zone at +01:00
    /// prints as 13:00.
    /// </summary>
    private static string Time(DateTimeOffset utc, TimeZoneInfo zone) => TimeZoneInfo.ConvertTime(utc, zone).ToString("dd-MM-yyyy HH:mm", Danish);

    /// <summary>
    /// Adjusts the built-in Normal, Heading1 and Heading2 styles and adds Muted. Muted derives from
    /// Normal, so it keeps the Inter font and changes only colour and size. KeepWithNext stops a
    /// heading from being left alone at the foot of a page.
    /// </summary>
    private static void Styles(MigraDocCore.DocumentObjectModel.Document document)
    {
        var normal = document.Styles["Normal"];
        normal.Font.Name = "Inter";
        normal.Font.Size = 9;
        normal.Font.Color = Text;
        normal.ParagraphFormat.SpaceAfter = Unit.FromPoint(3);

        var heading1 = document.Styles["Heading1"];
        heading1.Font.Size = 13;
        heading1.Font.Bold = true;
        heading1.ParagraphFormat.SpaceBefore = Unit.FromPoint(14);
        heading1.ParagraphFormat.SpaceAfter = Unit.FromPoint(5);
        heading1.ParagraphFormat.KeepWithNext = true;

        var heading2 = document.Styles["Heading2"];
        heading2.Font.Size = 10.5;
        heading2.Font.Bold = true;
        heading2.ParagraphFormat.SpaceBefore = Unit.FromPoint(8);
        heading2.ParagraphFormat.SpaceAfter = Unit.FromPoint(3);
        heading2.ParagraphFormat.KeepWithNext = true;

        var muted = document.Styles.AddStyle("Muted", "Normal");
        muted.Font.Color = Muted;
        muted.Font.Size = 8;
    }

    /// <summary>
    /// Widths are in centimetres, one column per value. Callers pass sets that sum to the 17.4 cm
    /// body width.
    /// </summary>
    private static MigraDocCore.DocumentObjectModel.Tables.Table Table(Section section, params double[] widthsCm)
    {
        var table = section.AddTable();
        table.Borders.Bottom = new Border { Width = 0.5, Color = Border };
        foreach (var w in widthsCm)
            table.AddColumn(Unit.FromCentimeter(w));
        return table;
    }

    /// <summary>
    /// HeadingFormat makes MigraDoc repeat this row at the top of each page the table spans. There
    /// must be no more titles than the table has columns.
    /// </summary>
    private static void Header(MigraDocCore.DocumentObjectModel.Tables.Table table, params string[] titles)
    {
        var row = table.AddRow();
        row.HeadingFormat = true;
        row.Shading.Color = Surface;
        row.Format.Font.Bold = true;
        for (var i = 0; i < titles.Length; i++)
            row.Cells[i].AddParagraph(titles[i]);
    }

    /// <summary>
    /// Row fills cells by position, so values must not outnumber the table's columns. When bad is
    /// true, every cell text in the row is coloured red.
    /// </summary>
    private static void Row(MigraDocCore.DocumentObjectModel.Tables.Table table, bool bad, params string[] values)
    {
        var row = table.AddRow();
        row.Borders.Bottom = new Border { Width = 0.25, Color = Border };
        for (var i = 0; i < values.Length; i++)
        {
            var paragraph = row.Cells[i].AddParagraph(values[i]);
            if (bad)
                paragraph.Format.Font.Color = Bad;
        }
    }

    /// <summary>
    /// The da-DK culture is used for all number and date formatting, independent of the machine's
    /// own culture.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Danish = System.Globalization.CultureInfo.GetCultureInfo("da-DK");
    private static readonly Color Text = new(16, 24, 40);
    private static readonly Color Muted = new(102, 112, 133);
    private static readonly Color Border = new(228, 231, 236);
    private static readonly Color Surface = new(245, 247, 250);
    private static readonly Color Brand = new(14, 116, 144);
    private static readonly Color Bad = new(217, 45, 32);
}
