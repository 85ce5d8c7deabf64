/*
 * Builds a Danish-language PDF management report in memory from one ReportData object and returns
 * its bytes. Render registers the embedded font resolver, sets up the styles and one A4 section,
 * and then calls the section writers in page order: title, key figures, summary, controls,
 * instances, findings, configuration changes and about. Each writer appends headings, paragraphs
 * or tables to the shared section and only reads from the data. Table, Number, Date and DateTime
 * are shared helpers that keep column headers, number colouring and time-zone-aware Danish dates
 * consistent across sections. SummarySentences is public and is also what Summary prints, so the
 * wording can be tested without rendering.
 */
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.Tables;
using MigraDocCore.Rendering;
using OblaLin.Core.Findings;
using OblaLin.Core.Instances;
using OblaLin.Repository;

namespace OblaLin.Reports;

/// <summary>Renders the monthly management report as a PDF, entirely in memory, from a <see cref="ReportData"/> the
/// server assembled under its own organisation scope.
///
/// <para>The report is deliberately plain and legible: a header on every page with the organisation and the period,
/// key figures, a short summary, the compliance controls with the instances that do not meet them, every instance,
/// every finding rated critical or high, and a changelog of configuration changes. Every number is from the data
/// passed in; nothing here queries anything.</para></summary>
public static class ManagementReport
{
    /// <summary>The most rows of one table the report lists before it says how many more there are (findings and
    /// configuration changes). A report is evidence, and a list of two hundred rows is not a report.</summary>
    public const int MaxFindingRows = 100;

    // Labels are Danish, the dates and numbers use the Danish culture, and all of it is drawn with the embedded Inter
    // font (see InterFontResolver): a report is only legible if "ikke opfyldt" prints with the same 'å'/'ø'/'æ' in
    // every PDF viewer instead of being left to a Standard-14 font.
    private static readonly System.Globalization.CultureInfo Danish = System.Globalization.CultureInfo.GetCultureInfo("da-DK");

    /// <summary>Matches the product's instance list and home view: an instance that has not been measured for half an
    /// hour is displayed as no longer responding, and the report counts it the same way instead of hiding it in a
    /// neutral bucket that reads as "everything is fine".</summary>
    private static readonly System.TimeSpan UnreachableAfter = System.TimeSpan.FromMinutes(30);

    private static readonly Color Text = new(16, 24, 40);
    private static readonly Color Muted = new(102, 112, 133);
    private static readonly Color Border = new(228, 231, 236);
    private static readonly Color Surface = new(245, 247, 250);
    private static readonly Color Brand = new(14, 116, 144);
    private static readonly Color Critical = new(217, 45, 32);
    private static readonly Color High = new(230, 106, 10);
    private static readonly Color Medium = new(181, 139, 0);
    private static readonly Color Good = new(6, 118, 71);

    /// <summary>Lays out and renders the whole report. Synchronous and CPU/memory only.</summary>
    public static byte[] Render(ReportData data)
    {
        // A null data fails here, before the font is installed or any document object exists.
        ArgumentNullException.ThrowIfNull(data);

        // Install Inter before any MigraDoc type is constructed or any document is laid out, so every Document and
        // PdfDocumentRenderer this method creates picks it up. The install is idempotent.
        InterFontResolver.Install();

        // Title and author go into the PDF's document properties, not onto the page.
        Document document = new();
        document.Info.Title = "Driftsrapport for SQL Server: " + data.Organization;
        document.Info.Author = "OblaLin Pro";
        // Styles must run before any content is added, because HeaderAndFooter and the writers
        // refer to the "Muted" style by name and that style is only added there.
        Styles(document);

        Section section = document.AddSection();
        // The section gets its own copy of the default page setup, so the size and margins below
        // change only this section. A4 is 21 cm wide, so 2 cm side margins leave 17 cm, the total
        // width most tables here are built to.
        section.PageSetup = document.DefaultPageSetup.Clone();
        section.PageSetup.PageFormat = PageFormat.A4;
        section.PageSetup.TopMargin = Unit.FromCentimeter(2.2);
        section.PageSetup.BottomMargin = Unit.FromCentimeter(2.0);
        section.PageSetup.LeftMargin = Unit.FromCentimeter(2.0);
        section.PageSetup.RightMargin = Unit.FromCentimeter(2.0);
        HeaderAndFooter(section, data);

        // Each call appends to the end of the section, so the order of these calls is the order of
        // the parts in the PDF.
        Title(section, data);
        KeyFigures(section, data);
        Summary(section, data);
        Controls(section, data);
        Instances(section, data);
        Findings(section, data);
        ConfigurationChanges(section, data);
        About(section, data);

        // RenderDocument lays out the whole document, including the page numbers for the footer
        // fields, and must finish before PdfDocument is saved.
        PdfDocumentRenderer renderer = new() { Document = document };
        renderer.RenderDocument();
        using MemoryStream stream = new();
        // The false argument keeps the memory stream open after saving, which the ToArray call
        // below relies on.
        renderer.PdfDocument.Save(stream, false);
        return stream.ToArray();
    }

    private static void Styles(Document document)
    {
        // Heading1 and the added Muted style are based on Normal, so the font name set here
        // carries over to both.
        Style normal = document.Styles["Normal"]!;
        normal.Font.Name = "Inter";
        normal.Font.Size = 9.5;
        normal.Font.Color = Text;
        normal.ParagraphFormat.SpaceAfter = Unit.FromPoint(4);

        Style heading = document.Styles["Heading1"]!;
        heading.Font.Size = 14;
        heading.Font.Bold = true;
        heading.ParagraphFormat.SpaceBefore = Unit.FromPoint(16);
        heading.ParagraphFormat.SpaceAfter = Unit.FromPoint(6);
        // KeepWithNext keeps each heading on the same page as the paragraph or table that follows
        // it.
        heading.ParagraphFormat.KeepWithNext = true;

        // Muted inherits everything from Normal and changes only colour and size; the header,
        // footer, table notes and explanatory paragraphs use it.
        Style small = document.Styles.AddStyle("Muted", "Normal");
        small.Font.Color = Muted;
        small.Font.Size = 8.5;
    }

    private static void HeaderAndFooter(Section section, ReportData data)
    {
        // The primary header and footer repeat on every page, and the report has only this one
        // section.
        Paragraph header = section.Headers.Primary.AddParagraph();
        header.Style = "Muted";
        header.AddText("OblaLin Pro · " + data.Organization);
        header.Format.Borders.Bottom = new Border { Width = 0.5, Color = Border };

        Paragraph footer = section.Footers.Primary.AddParagraph();
        footer.Style = "Muted";
        footer.AddText($"Driftsrapport {Date(data, data.From)} – {Date(data, data.To)}    Side ");
        // Page and page-count fields are filled in at render time, so the third of seven pages
        // reads "Side 3 af 7".
        footer.AddPageField();
        footer.AddText(" af ");
        footer.AddNumPagesField();
    }

    private static void Title(Section section, ReportData data)
    {
        Paragraph title = section.AddParagraph("Driftsrapport for SQL Server");
        title.Format.Font.Size = 22;
        title.Format.Font.Bold = true;
        title.Format.SpaceAfter = Unit.FromPoint(2);

        Paragraph org = section.AddParagraph(data.Organization);
        org.Format.Font.Size = 13;
        org.Format.Font.Color = Brand;

        // From and To show only the date, while GeneratedAt also shows the time; all of them are
        // converted to the report's time zone.
        Paragraph period = section.AddParagraph(
            $"Periode {Date(data, data.From)} – {Date(data, data.To)} · dannet {DateTime(data, data.GeneratedAt)}");
        period.Style = "Muted";
        period.Format.SpaceAfter = Unit.FromPoint(14);
    }

    private static void KeyFigures(Section section, ReportData data)
    {
        // Same arithmetic as the home view and the instance list: measured, no longer responding, critical, high.
        int unreachable = data.Unreachable(UnreachableAfter).Count();
        (string Value, string Label, Color Color)[] figures =
        [
            (data.Instances.Count.ToString(Danish), unreachable > 0 ? $"instanser, {unreachable} kan ikke nås" : "instanser, alle svarer",
             unreachable > 0 ? Critical : Text),
            (data.Count(Severity.Critical).ToString(Danish), "kritiske fund", data.Count(Severity.Critical) > 0 ? Critical : Good),
            (data.Count(Severity.High).ToString(Danish), "fund med høj alvor", data.Count(Severity.High) > 0 ? High : Good),
            (data.Period.Resolved.ToString(Danish), $"løst i perioden ({data.Period.Opened} nye)", Good),
        ];

        // Four columns of 4.25 cm give 17 cm, exactly the text width between the margins, with one
        // column per figure.
        Table table = section.AddTable();
        table.Borders.Visible = false;
        foreach (var _ in figures)
        {
            table.AddColumn(Unit.FromCentimeter(4.25));
        }

        // All figures share one row, so cell i holds figure i; the white left and right borders
        // draw gaps between the shaded cards.
        Row row = table.AddRow();
        for (int i = 0; i < figures.Length; i++)
        {
            Cell cell = row.Cells[i];
            cell.Shading.Color = Surface;
            cell.Borders.Left = new Border { Width = 3, Color = Colors.White };
            cell.Borders.Right = new Border { Width = 3, Color = Colors.White };
            Paragraph value = cell.AddParagraph(figures[i].Value);
            value.Format.Font.Size = 20;
            value.Format.Font.Bold = true;
            // Each figure carries its own colour, e.g. zero critical findings print in the good
            // colour and one or more in the critical colour.
            value.Format.Font.Color = figures[i].Color;
            value.Format.SpaceBefore = Unit.FromPoint(6);
            value.Format.LeftIndent = Unit.FromPoint(6);
            Paragraph label = cell.AddParagraph(figures[i].Label);
            label.Style = "Muted";
            label.Format.LeftIndent = Unit.FromPoint(6);
            label.Format.SpaceAfter = Unit.FromPoint(6);
        }
    }

    private static void Summary(Section section, ReportData data)
    {
        section.AddParagraph("Sammenfatning", "Heading1");
        foreach (string sentence in SummarySentences(data))
        {
            // A negative first-line indent equal to the left indent gives a hanging indent, so
            // wrapped lines line up under the text and not under the bullet.
            Paragraph paragraph = section.AddParagraph("• " + sentence);
            paragraph.Format.LeftIndent = Unit.FromPoint(10);
            paragraph.Format.FirstLineIndent = Unit.FromPoint(-10);
        }
    }

    /// <summary>The summary sentences the report shows, in the order they are shown. Kept apart from the page layout
    /// so the wording can be checked on its own.</summary>
    public static IReadOnlyList<string> SummarySentences(ReportData data)
    {
        ArgumentNullException.ThrowIfNull(data);

        List<string> sentences = [];
        int critical = data.Count(Severity.Critical);
        int high = data.Count(Severity.High);
        // Three cases: critical findings exist; none are critical but some are high; or there are
        // neither. With critical 0 and high 2, the second sentence is chosen, reading "2 fund".
        sentences.Add(critical > 0
            ? $"Der er {Count(critical, "kritisk fund", "kritiske fund")}, som bør håndteres straks, og {Count(high, "fund", "fund")} med høj alvor."
            : high > 0
                ? $"Der er ingen kritiske fund, men {Count(high, "fund", "fund")} med høj alvor, som bør planlægges løst."
                : "Der er hverken kritiske fund eller fund med høj alvor.");

        // The sentence is added only when at least one instance counts as unreachable under the
        // same 30-minute limit the key figures use.
        List<string> unreachable = data.Unreachable(UnreachableAfter).Select(i => i.Name).ToList();
        if (unreachable.Count > 0)
        {
            // At most five names are shown. With seven unreachable instances the count still reads
            // "7 instanser", but only the first five names are listed, followed by " …".
            sentences.Add($"{Count(unreachable.Count, "instans", "instanser")} kan ikke nås lige nu " +
                          $"({string.Join(", ", unreachable.Take(5))}{(unreachable.Count > 5 ? " …" : "")}); de kan ikke vurderes.");
        }

        // These four are Danish named references to the controls the report's own table lists below, not control
        // identifiers translated for display.
        void FailingControl(string name, Func<int, int, string> text)
        {
            // Single throws if no control, or more than one, has exactly this name, so renaming a
            // control stops the whole report here.
            ComplianceControl control = ComplianceControl.All.Single(c => c.Name == name);
            // An instance counts only when its status is NotMet; every other status adds nothing,
            // and the sentence is left out when the count is zero.
            int failing = data.Instances.Count(i => control.StatusOn(i.Name, data.RuleStates) == ControlStatus.NotMet);
            if (failing > 0) sentences.Add(text(failing, data.Instances.Count));
        }

        // The first two sentences give n out of all instances, the last two give only n, worded
        // through Count so that one instance reads "1 instans".
        FailingControl("Supporteret version", (n, total) => $"{n} af {total} instanser kører en SQL Server-version, som Microsoft ikke længere (fuldt) understøtter. Planlæg opgradering.");
        FailingControl("Opdateret", (n, total) => $"{n} af {total} instanser mangler de seneste opdateringer fra Microsoft.");
        FailingControl("Fuld backup", (n, _) => $"{Count(n, "instans", "instanser")} har databaser uden en nylig fuld backup. Det er en risiko for datatab.");
        FailingControl("Integritetstjek", (n, _) => $"{Count(n, "instans", "instanser")} mangler integritetstjek eller har registreret korrupte sider.");

        PeriodStats period = data.Period;
        // Three choices shape this sentence. Zero opened reads "ingen". The critical-or-high share
        // appears only when something was opened. With nothing resolved, the sentence ends ", og
        // ingen er løst.". An average of 2.46 days prints as "2,5" with the Danish decimal comma,
        // and a null average ends the sentence right after the resolved count.
        sentences.Add("I perioden er der kommet " + (period.Opened == 0 ? "ingen" : period.Opened.ToString(Danish)) +
                      " nye fund til" + (period.Opened > 0 ? $" ({period.OpenedCriticalOrHigh} kritiske eller høje)" : "") +
                      (period.Resolved != 0
                          ? $", og {period.Resolved} er løst" +
                            (period.AverageDaysToResolve is { } days
                                ? " efter gennemsnitligt " + days.ToString("0.#", Danish) + " dage."
                                : ".")
                          : ", og ingen er løst."));
        return sentences;
    }

    /// <summary>
    /// Only exactly 1 takes the singular form; 0 and 2 both take the plural, e.g. 0 gives "0
    /// instanser".
    /// </summary>
    private static string Count(int n, string one, string many) => n.ToString(Danish) + " " + (n == 1 ? one : many);

    private static void Controls(Section section, ReportData data)
    {
        section.AddParagraph("Kontroller", "Heading1");
        section.AddParagraph("Opfyldt betyder, at kontrollen er målt og intet fund er registreret. Ikke målt betyder, at rettighederne eller en fejl forhindrede målingen; det er ikke det samme som opfyldt. Tjek manuelt betyder, at kontrollen er relevant, men SQL Server-versionen ikke kan måle den; den skal tjekkes i hånden (se instansens side). Instanser, hvor kontrollen ikke er relevant for SQL Server-versionen, tælles ikke med.").Style = "Muted";

        // The widths add up to 17 cm, and the helper also writes the header row from these
        // captions.
        Table table = Table(section,
            ("Kontrol", 4.6), ("Opfyldt", 1.6), ("Ikke opfyldt", 1.9), ("Ikke målt", 1.7), ("Tjek manuelt", 1.9), ("Instanser, der ikke opfylder", 5.3));

        foreach (ComplianceControl control in ComplianceControl.All)
        {
            // Each instance's status for this control is computed once and then reused for all
            // four counts and for the failing list.
            List<(string InstanceName, ControlStatus Status)> statuses = data.Instances
                .Select(i => (i.Name, Status: control.StatusOn(i.Name, data.RuleStates)))
                .ToList();
            List<string> failing = statuses.Where(s => s.Status == ControlStatus.NotMet).Select(s => s.InstanceName).ToList();

            Row row = table.AddRow();
            row.Cells[0].AddParagraph(control.Name).Format.Font.Bold = true;
            row.Cells[0].AddParagraph(control.Description).Style = "Muted";
            // Met, NotMet, NotMeasured and ManualCheck each fill one column. Any other status
            // lands in no column, so a row can add up to fewer than the number of instances.
            Number(row.Cells[1], statuses.Count(s => s.Status == ControlStatus.Met), Good);
            Number(row.Cells[2], failing.Count, failing.Count > 0 ? Critical : Muted);
            Number(row.Cells[3], statuses.Count(s => s.Status == ControlStatus.NotMeasured), Muted);
            int manual = statuses.Count(s => s.Status == ControlStatus.ManualCheck);
            Number(row.Cells[4], manual, manual > 0 ? Medium : Muted);
            // At most twelve failing instances are named; with fifteen, twelve names are shown
            // followed by " og 3 flere".
            row.Cells[5].AddParagraph(failing.Count == 0
                ? "–"
                : string.Join(", ", failing.Take(12)) + (failing.Count > 12 ? $" og {failing.Count - 12} flere" : ""));
        }
    }

    private static void Instances(Section section, ReportData data)
    {
        section.AddParagraph("Instanser", "Heading1");
        Table table = Table(section,
            ("Instans", 4.2), ("Version", 5.4), ("Kontakt", 2.8), ("Kritisk", 1.8), ("Høj", 1.4), ("Middel", 1.4));

        foreach (Repository.InstanceOverview instance in data.Instances)
        {
            Row row = table.AddRow();
            row.Cells[0].AddParagraph(instance.Name).Format.Font.Bold = true;
            row.Cells[1].AddParagraph(VersionText(instance));
            // Reachability uses the same unreachable rule as the key figures and the summary, so
            // all three agree on which instances cannot be reached.
            bool reachable = data.Unreachable(UnreachableAfter).Contains(instance) is false;
            row.Cells[2].AddParagraph(reachable ? "Svarer" : "Kan ikke nås").Format.Font.Color = reachable ? Good : Critical;
            // These counts come from the instance overview itself, not from the active findings
            // list, and are coloured only when above zero.
            Number(row.Cells[3], instance.Critical, instance.Critical > 0 ? Critical : Muted);
            Number(row.Cells[4], instance.High, instance.High > 0 ? High : Muted);
            Number(row.Cells[5], instance.Medium, instance.Medium > 0 ? Medium : Muted);
        }
    }

    private static void Findings(Section section, ReportData data)
    {
        section.AddParagraph("Kritiske fund og fund med høj alvor", "Heading1");
        // Keeps only findings rated High or above, with critical ones first and, within one
        // severity, the earliest first seen first.
        List<StoredFinding> findings = data.Active
            .Where(f => f.Severity >= Severity.High)
            .OrderByDescending(f => f.Severity)
            .ThenBy(f => f.FirstSeenAt)
            .ToList();

        // With no such findings the section shows "Ingen." and no table, so an empty table header
        // never appears.
        if (findings.Count == 0)
        {
            section.AddParagraph("Ingen.");
            return;
        }

        Table table = Table(section, ("Alvor", 1.9), ("Instans", 3.2), ("Fund", 8.3), ("Set første gang", 2.6), ("Dage", 1.0));
        // Only the first MaxFindingRows rows of the sorted list are drawn, so when the list is
        // cut, the critical and oldest findings are the ones kept.
        foreach (StoredFinding finding in findings.Take(MaxFindingRows))
        {
            Row row = table.AddRow();
            Paragraph severity = row.Cells[0].AddParagraph(finding.Severity == Severity.Critical ? "Kritisk" : "Høj");
            severity.Format.Font.Bold = true;
            severity.Format.Font.Color = finding.Severity == Severity.Critical ? Critical : High;
            row.Cells[1].AddParagraph(finding.InstanceName);
            row.Cells[2].AddParagraph(finding.Title);
            // The first-seen value is marked UTC and converted to the report's time zone by Date.
            // The days column truncates: 212.5 hours since first seen is 8.85 days and prints as
            // 8.
            row.Cells[3].AddParagraph(Date(data, new DateTimeOffset(System.DateTime.SpecifyKind(finding.FirstSeenAt, DateTimeKind.Utc))));
            // The stored timestamps are UTC-kind values written by SystemClock, so these subtractions are moments on one
            // timeline; SpecifyKind states what the store already established rather than reinterpreting a local
            // wall-clock value as UTC.
            Number(row.Cells[4], (int)(data.GeneratedAt.UtcDateTime - finding.FirstSeenAt).TotalDays, Text);
        }

        if (findings.Count > MaxFindingRows)
        {
            // With 130 findings, 100 rows are drawn and this line reads "… og 30 flere".
            section.AddParagraph($"… og {findings.Count - MaxFindingRows} flere. Se alle i OblaLin Pro.").Style = "Muted";
        }
    }

    private static void ConfigurationChanges(Section section, ReportData data)
    {
        section.AddParagraph("Konfigurationsændringer i perioden", "Heading1");
        section.AddParagraph("Ændringer af serverindstillinger (sp_configure), trace flags, tjenestekonti, version og tempdb, " +
                             "som OblaLin Pro har registreret. Tidspunktet er, hvornår ændringen blev opdaget (højst 15 minutter efter).").Style = "Muted";

        // As with findings, an empty list gives "Ingen." instead of an empty table.
        if (data.ConfigurationChanges.Count == 0)
        {
            section.AddParagraph("Ingen.");
            return;
        }

        // These widths sum to 16.4 cm, slightly less than the 17 cm text width.
        Table table = Table(section,
            ("Opdaget", 2.6), ("Instans", 3.2), ("Indstilling", 5.4), ("Fra", 2.6), ("Til", 2.6));
        // Changes are drawn in the order the data holds them; nothing here sorts them.
        foreach (StoredConfigurationChange change in data.ConfigurationChanges.Take(MaxFindingRows))
        {
            Row row = table.AddRow();
            // UTC-kind from SystemClock, so Date() converts it; SpecifyKind avoids a misleading Unspecified->Utc marking.
            row.Cells[0].AddParagraph(Date(data, new DateTimeOffset(System.DateTime.SpecifyKind(change.DetectedAt, DateTimeKind.Utc))));
            row.Cells[1].AddParagraph(change.InstanceName);
            // Area and name are joined with a colon into the single setting column.
            row.Cells[2].AddParagraph(change.Area + ": " + change.Name);
            // A null old or new value prints as a dash instead of an empty cell.
            row.Cells[3].AddParagraph(change.OldValue ?? "–");
            row.Cells[4].AddParagraph(change.NewValue ?? "–");
        }

        if (data.ConfigurationChanges.Count > MaxFindingRows)
        {
            section.AddParagraph($"… og {data.ConfigurationChanges.Count - MaxFindingRows} flere. Se dem under Konfiguration på instansens side.").Style = "Muted";
        }
    }

    private static void About(Section section, ReportData data)
    {
        section.AddParagraph("Om rapporten", "Heading1");
        section.AddParagraph("Rapporten er dannet automatisk af OblaLin Pro ud fra målinger på SQL Server-instanserne. " +
                             "Hvert fund har en forklaring, målingerne bag og en anbefaling i OblaLin Pro. " +
                             "Alvor: kritisk kan give nedetid eller datatab nu; høj bør løses inden for dage.").Style = "Muted";
        // The rule pack is appended only when RulePack is neither null nor empty; otherwise the
        // line ends right after the version.
        section.AddParagraph($"OblaLin Pro {data.Version}{(string.IsNullOrEmpty(data.RulePack) ? "" : ", regelpakke " + data.RulePack)}.").Style = "Muted";
    }

    private static Table Table(Section section, params (string Header, double Width)[] columns)
    {
        Table table = section.AddTable();
        // The table gets only a thin bottom border in the light border colour.
        table.Borders.Bottom = new Border { Width = 0.5, Color = Border };
        table.Rows.LeftIndent = 0;
        // The caption is ignored here and used for the header row below; each column gets 4 pt of
        // padding on both sides.
        foreach ((_, double width) in columns)
        {
            Column column = table.AddColumn(Unit.FromCentimeter(width));
            column.LeftPadding = Unit.FromPoint(4);
            column.RightPadding = Unit.FromPoint(4);
        }

        Row header = table.AddRow();
        // HeadingFormat makes this row repeat at the top of each page when a table runs over a
        // page break.
        header.HeadingFormat = true;
        header.Shading.Color = Surface;
        header.Format.Font.Bold = true;
        header.Format.Font.Size = 8;
        header.Format.Font.Color = Muted;
        for (int i = 0; i < columns.Length; i++)
        {
            // Captions print in upper case, e.g. "Ikke opfyldt" becomes "IKKE OPFYLDT", with one
            // header cell for each column added above.
            header.Cells[i].AddParagraph(columns[i].Header.ToUpperInvariant());
        }

        table.Format.SpaceBefore = Unit.FromPoint(3);
        table.Format.SpaceAfter = Unit.FromPoint(3);
        return table;
    }

    private static void Number(Cell cell, int value, Color color)
    {
        Paragraph paragraph = cell.AddParagraph(value.ToString(Danish));
        paragraph.Format.Font.Color = color;
        // Bold only when the value is above zero and its colour is not muted: 3 in the good colour
        // is bold, while 0 in any colour and 5 in muted are not.
        paragraph.Format.Font.Bold = value > 0 && color != Muted;
    }

    /// <summary>
    /// Returns "Ukendt" when ProductVersion is null or does not parse. For the Azure SQL Managed
    /// Instance edition, the release name comes from the engine edition; otherwise it comes from
    /// the parsed version. Trim drops spaces left by empty level values, and the raw version string
    /// follows in parentheses.
    /// </summary>
    private static string VersionText(Repository.InstanceOverview i) =>
        i.ProductVersion is { } version && SqlServerVersion.TryParse(version, out SqlServerVersion v)
            ? $"{(i.EngineEdition == (int)EngineEdition.AzureSqlManagedInstance ? SqlServerRelease.AzureSqlManagedInstance : v.Release).DisplayName()} {i.ProductLevel} {i.ProductUpdateLevel}".Trim() + $" ({version})"
            : "Ukendt";

    /// <summary>
    /// Converts the moment to the report's time zone before formatting, so a UTC timestamp late in
    /// the evening can fall on the next calendar day locally.
    /// </summary>
    private static string Date(ReportData data, DateTimeOffset value) =>
        TimeZoneInfo.ConvertTime(value, data.TimeZone).ToString("d. MMM yyyy", Danish);

    /// <summary>
    /// Same conversion as Date, with hours and minutes added in 24-hour form.
    /// </summary>
    private static string DateTime(ReportData data, DateTimeOffset value) =>
        TimeZoneInfo.ConvertTime(value, data.TimeZone).ToString("d. MMM yyyy HH:mm", Danish);
}
