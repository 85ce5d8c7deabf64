/*
 * Builds a Danish-language A4 PDF describing one instance's measurements over a chosen time
 * window, and returns the PDF as bytes. Render sets fonts, styles, page layout, a header, and a
 * "Side n af m" footer. It then writes the title and the window, followed by either a no-data
 * explanation or a fixed sequence of sections. Each section adds a Heading1 and fills a table
 * through the shared Table, Header and Row helpers; Row turns a whole row red when it is flagged
 * unusual. Numbers use da-DK formatting, and Time converts UTC instants into the caller's zone.
 */
using System.Globalization;
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.Tables;
using MigraDocCore.Rendering;

namespace OblaLin.Reports;

/// <summary>
/// Dokumenterer hvad der er målt i et valgt tidsrum.
/// </summary>
public static class TimeWindowReport
{
    /// <summary>
    /// Query texts longer than this are cut to 300 characters and get " …" appended.
    /// </summary>
    const int MaxTextLength = 300;

    /// <summary>
    /// Throws ArgumentNullException for a null analysis or zone; organization is not checked and
    /// appears only in the page header.
    /// </summary>
    public static byte[] Render(TimeWindowAnalysis analysis, string organization, TimeZoneInfo zone)
    {
        ArgumentNullException.ThrowIfNull(analysis);
        ArgumentNullException.ThrowIfNull(zone);

        InterFontResolver.Install();

        var document = new Document();
        document.Info.Title = $"Analyse af {analysis.Instance.Name} {Time(analysis.From, zone)} – {Time(analysis.To, zone)}";
        document.Info.Author = "OblaLin Pro";
        // Must run before anything uses the "Muted" style, which Styles creates; the header
        // paragraph below already uses it.
        Styles(document);

        var section = document.AddSection();
        // Works on a clone, so the margin changes below apply to this section rather than to the
        // document's default page setup.
        section.PageSetup = document.DefaultPageSetup.Clone();
        section.PageSetup.PageFormat = PageFormat.A4;
        section.PageSetup.TopMargin = Unit.FromCentimeter(2.0);
        section.PageSetup.BottomMargin = Unit.FromCentimeter(2.0);
        section.PageSetup.LeftMargin = Unit.FromCentimeter(1.8);
        section.PageSetup.RightMargin = Unit.FromCentimeter(1.8);

        section.Headers.Primary.AddParagraph("OblaLin Pro · " + organization).Style = "Muted";
        // Page fields are filled in at render time, so the footer reads e.g. "Analyse af X    Side
        // 3 af 7".
        var footer = section.Footers.Primary.AddParagraph("Analyse af " + analysis.Instance.Name + "    Side ");
        footer.Style = "Muted";
        footer.AddPageField();
        footer.AddText(" af ");
        footer.AddNumPagesField();

        var title = section.AddParagraph("Analyse af " + analysis.Instance.Name);
        title.Format.Font.Size = Unit.FromPoint(20);
        title.Format.Font.Bold = true;
        section.AddParagraph($"{Time(analysis.From, zone)} – {Time(analysis.To, zone)} · {ResolutionText(analysis)}").Format.Font.Color = Brand;
        section.AddParagraph(
            "Sammenlignet med samme klokkeslæt og ugedag de 4 foregående uger. "
            + "Røde værdier afviger tydeligt fra det normale.", "Muted");

        // Without data, the PDF holds only the title block and the explanation, with no section
        // headings at all.
        if (!analysis.HasData)
        {
            section.AddParagraph(NoDataText(analysis));
            return Save(document);
        }

        // The call order fixes the order of sections in the PDF.
        Metrics(section, analysis);
        Waits(section, analysis);
        TopQueries(section, analysis);
        Disks(section, analysis);
        Files(section, analysis);
        LongOperations(section, analysis, zone);
        LongTransactions(section, analysis, zone);
        Blocking(section, analysis, zone);
        Deadlocks(section, analysis, zone);
        Findings(section, analysis);
        return Save(document);
    }

    /// <summary>
    /// Forklarer hvorfor der ingen data er, så kunden ikke tror at overvågningen har stoppet.
    /// </summary>
    public static string NoDataText(TimeWindowAnalysis analysis)
    {
        ArgumentNullException.ThrowIfNull(analysis);
        // Only the raw retention comes from the analysis; the 400- and 90-day figures are fixed in
        // the text.
        return "Der er ingen målinger i dette tidsrum. Data findes kun fra OblaLin Pro blev installeret og inden for "
            + $"opbevaringstiden: målinger hvert 5. minut i {analysis.RawDays} dage, timeværdier i 400 dage og "
            + "blocking og deadlocks i 90 dage (standard; se OblaLin:Retention).";
    }

    public static string ResolutionText(TimeWindowAnalysis analysis)
    {
        ArgumentNullException.ThrowIfNull(analysis);
        // Any resolution other than Raw is described as hourly values.
        return analysis.Resolution == WindowResolution.Raw
            ? "målinger hvert 5. minut"
            : $"timeværdier (tidsrummet ligger før de seneste {analysis.RawDays} dage, så detaljerne er slettet)";
    }

    /// <summary>
    /// Metrics with no points are left out of both the table and the assessments, so the two lists
    /// match. The unit is appended without a space, and a missing normal average shows as "–".
    /// </summary>
    static void Metrics(Section section, TimeWindowAnalysis analysis)
    {
        section.AddParagraph("Belastning", "Heading1");
        var table = Table(section, 6.5, 2.5, 2.5, 2.5, 3.4);
        Header(table, "Måling", "Gns.", "Maks.", "Normalt", "");

        foreach (var metric in analysis.Metrics.Where(m => m.Points.Count > 0))
        {
            Row(
                table,
                metric.IsUnusual,
                metric.Label,
                Number(metric.Average, metric.Decimals) + metric.Unit,
                Number(metric.Peak, metric.Decimals) + metric.Unit,
                metric.NormalAverage is { } normal ? Number(normal, metric.Decimals) + metric.Unit : "–",
                metric.IsUnusual ? "afviger" : "");
        }

        section.AddParagraph("Vurdering", "Heading2");
        Assessments(section, analysis.Metrics
            .Where(m => m.Points.Count > 0)
            .Select(m => (m.Label, analysis.Assess(m))));
    }

    /// <summary>
    /// Skips Unknown levels and colors the level text red for Act, orange for Note and green
    /// otherwise. Each paragraph reads "LevelText  What: Summary", followed by " Næste skridt: …"
    /// only when a next step exists.
    /// </summary>
    static void Assessments(Section section, IEnumerable<(string What, Assessment Assessment)> items)
    {
        foreach (var (what, assessment) in items.Where(i => i.Assessment.Level != AssessmentLevel.Unknown))
        {
            var paragraph = section.AddParagraph();
            paragraph.AddFormattedText(assessment.LevelText + "  ", TextFormat.Bold).Color = assessment.Level switch
            {
                AssessmentLevel.Act => Unusual,
                AssessmentLevel.Note => new Color(181, 71, 8),
                _ => new Color(7, 148, 85),
            };
            paragraph.AddFormattedText(what + ": ", TextFormat.Bold);
            paragraph.AddText(assessment.Summary + (assessment.NextStep is null ? "" : " Næste skridt: " + assessment.NextStep));
        }
    }

    /// <summary>
    /// Shows at most the first 15 waits in the order the analysis supplies. Millisecond values are
    /// shown in seconds, and Share is a fraction shown as a percentage, e.g. 0.237 becomes "24 %".
    /// </summary>
    static void Waits(Section section, TimeWindowAnalysis analysis)
    {
        section.AddParagraph("Største ventetider", "Heading1");
        if (analysis.Waits.Count == 0)
        {
            section.AddParagraph("Ingen ventetider målt i tidsrummet.", "Muted");
            return;
        }

        var table = Table(section, 6.5, 2.6, 2.6, 2.6, 3.1);
        Header(table, "Wait type", "Ventetid", "Pr. minut", "Normalt", "Andel");
        foreach (var wait in analysis.Waits.Take(15))
        {
            Row(
                table,
                wait.IsUnusual,
                wait.WaitType,
                Number(wait.WaitTimeMs / 1000, 1) + " s",
                Number(wait.PerMinute / 1000, 2) + " s",
                wait.NormalPerMinute is { } normal ? Number(normal / 1000, 2) + " s" : "–",
                Number(100 * wait.Share, 0) + " %");
        }
    }

    /// <summary>
    /// Rows are built directly instead of through Row, so queries are never colored red. The first
    /// cell stacks the database name in muted text above the query text at 7 pt.
    /// </summary>
    static void TopQueries(Section section, TimeWindowAnalysis analysis)
    {
        section.AddParagraph("Tungeste forespørgsler", "Heading1");
        if (analysis.TopQueries.Count == 0)
        {
            section.AddParagraph("Ingen forespørgselsstatistik i tidsrummet (indsamles fra version 1.0.3 og gemmes som de øvrige 5-minutters målinger).", "Muted");
            return;
        }

        var table = Table(section, 9.3, 2.0, 2.0, 2.2, 1.9);
        Header(table, "Forespørgsel", "CPU", "Varighed", "Læsninger", "Kørsler");
        foreach (var query in analysis.TopQueries.Take(15))
        {
            var row = table.AddRow();
            // Null text gets a placeholder; a 350-character text becomes its first 300 characters
            // plus " …".
            var text = query.Text is { Length: > MaxTextLength } full ? full[..MaxTextLength] + " …" : query.Text ?? "(teksten er ikke længere i plan cache)";
            row.Cells[0].AddParagraph(query.DatabaseName ?? "").Style = "Muted";
            row.Cells[0].AddParagraph(text).Format.Font.Size = Unit.FromPoint(7);
            // Microseconds to seconds: 2,500,000 µs shows as "2,5 s".
            row.Cells[1].AddParagraph(Number(query.WorkerTimeUs / 1_000_000.0, 1) + " s");
            row.Cells[2].AddParagraph(Number(query.ElapsedTimeUs / 1_000_000.0, 1) + " s");
            row.Cells[3].AddParagraph(Number(query.LogicalReads, 0));
            row.Cells[4].AddParagraph(Number(query.Executions, 0));
        }
    }

    static void Disks(Section section, TimeWindowAnalysis analysis)
    {
        section.AddParagraph("Diskhastighed pr. drev", "Heading1");
        if (analysis.Disks.Count == 0)
        {
            section.AddParagraph("Ingen målinger pr. drev i tidsrummet (indsamles fra version 1.0.5).", "Muted");
            return;
        }

        var table = Table(section, 3.2, 2.2, 2.2, 2.2, 2.2, 2.6, 2.8);
        Header(table, "Drev", "Læs IOPS", "Skriv IOPS", "Læs MB/s", "Skriv MB/s", "Gns. læs", "Gns. skriv");
        foreach (var disk in analysis.Disks)
        {
            // Latency cells add the normal value in parentheses, e.g. "12,3 ms (4,1)", or nothing
            // when no normal exists.
            var w = disk.Window;
            Row(
                table,
                disk.IsUnusual,
                w.Volume,
                Number(w.ReadIops, 1),
                Number(w.WriteIops, 1),
                Number(w.ReadMbPerSecond, 1),
                Number(w.WriteMbPerSecond, 1),
                Ms(w.AverageReadMs) + Normal(disk.Normal?.AverageReadMs),
                Ms(w.AverageWriteMs) + Normal(disk.Normal?.AverageWriteMs));
        }

        section.AddParagraph("Latens i parentes: det normale for samme klokkeslæt de foregående uger.", "Muted");
        // Each drive is assessed from its window values alone, via MetricAssessment.AssessDisk.
        Assessments(section, analysis.Disks.Select(d => (d.Window.Volume, MetricAssessment.AssessDisk(d.Window))));

        string Normal(double? value) => value is { } v ? " (" + v.ToString("N1", Danish) + ")" : "";
    }

    static void Files(Section section, TimeWindowAnalysis analysis)
    {
        section.AddParagraph("I/O-latens pr. fil", "Heading1");
        if (analysis.Files.Count == 0)
        {
            section.AddParagraph("Ingen I/O-målinger i tidsrummet.", "Muted");
            return;
        }

        var table = Table(section, 6.5, 1.5, 2.6, 2.2, 2.6, 2.0);
        Header(table, "Database", "Type", "Læsninger", "Gns. læs", "Skrivninger", "Gns. skriv");
        foreach (var file in analysis.Files.Take(15))
        {
            // Log files are flagged at a 5 ms write average and other files at 20 ms. A log write
            // at 6 ms turns red, while a data file at 6 ms does not; reads are flagged at 20 ms
            // for every type.
            var unusual = file.AverageReadMs >= 20 || file.AverageWriteMs >= (file.FileType == "LOG" ? 5 : 20);
            Row(
                table,
                unusual,
                $"{file.DatabaseName} ({file.FileId})",
                file.FileType,
                Number(file.Reads, 0),
                Ms(file.AverageReadMs),
                Number(file.Writes, 0),
                Ms(file.AverageWriteMs));
        }
    }

    /// <summary>
    /// Unlike most sections, this one is omitted entirely when empty, with no "none" line.
    /// </summary>
    static void LongOperations(Section section, TimeWindowAnalysis analysis, TimeZoneInfo zone)
    {
        if (analysis.LongOperations.Count == 0) return;

        section.AddParagraph("Langvarige operationer", "Heading1");
        var table = Table(section, 3.4, 4.2, 3.2, 2.6, 2.4);
        Header(table, "Kommando", "Database", "Startet", "Varighed", "Færdig");
        foreach (var operation in analysis.LongOperations)
        {
            Row(
                table,
                false,
                operation.Command,
                operation.DatabaseName ?? "–",
                Time(new DateTimeOffset(operation.StartedAt, TimeSpan.Zero), zone),
                Number(operation.Duration.TotalMinutes, 0) + " min",
                Number(operation.PercentComplete, 1) + " %");
        }
    }

    static void LongTransactions(Section section, TimeWindowAnalysis analysis, TimeZoneInfo zone)
    {
        if (analysis.LongTransactions.Count == 0) return;

        section.AddParagraph("Lange og store transaktioner", "Heading1");
        var table = Table(section, 3.4, 2.6, 4.8, 2.6, 2.4);
        Header(table, "Åben siden", "Varighed", "Database", "Log", "Session");
        // At most 20 transactions; log bytes become MB, e.g. 52,428,800 bytes shows as "50 MB".
        foreach (var transaction in analysis.LongTransactions.Take(20))
        {
            Row(
                table,
                false,
                Time(new DateTimeOffset(transaction.BeganAt, TimeSpan.Zero), zone),
                Number(transaction.Duration.TotalMinutes, 0) + " min",
                transaction.DatabaseName ?? "–",
                Number(transaction.MaxLogBytes / 1024.0 / 1024.0, 0) + " MB",
                transaction.SessionId.ToString(Danish));
        }
    }

    static void Blocking(Section section, TimeWindowAnalysis analysis, TimeZoneInfo zone)
    {
        section.AddParagraph("Blocking", "Heading1");
        if (analysis.Blocking.Count == 0)
        {
            section.AddParagraph("Ingen blocking over 5 sekunder i tidsrummet.", "Muted");
            return;
        }

        var table = Table(section, 3.5, 6.4, 2.7, 2.6, 2.2);
        Header(table, "Tidspunkt", "Head blocker", "Blokerede", "Længste", "");
        foreach (var blocking in analysis.Blocking.Take(25))
        {
            // The first session is taken as the head; an empty list leaves the names blank, and
            // Trim then drops the trailing spaces.
            var head = blocking.Sessions.Count > 0 ? blocking.Sessions[0] : null;
            Row(table, false,
                Time(new DateTimeOffset(DateTime.SpecifyKind(blocking.SampledAt, DateTimeKind.Utc)), zone),
                $"session {blocking.HeadSessionId} {head?.ProgramName} {head?.LoginName}".Trim(),
                blocking.BlockedCount.ToString(Danish),
                Number(blocking.MaxWaitMs / 1000.0, 0) + " s",
                "");
        }
    }

    static void Deadlocks(Section section, TimeWindowAnalysis analysis, TimeZoneInfo zone)
    {
        section.AddParagraph("Deadlocks", "Heading1");
        if (analysis.Deadlocks.Count == 0)
        {
            section.AddParagraph("Ingen deadlocks i tidsrummet.", "Muted");
            return;
        }

        var table = Table(section, 3.5, 13.9);
        Header(table, "Tidspunkt", "Offer");
        foreach (var deadlock in analysis.Deadlocks.Take(25))
        {
            // The victim is the first process flagged IsVictim; if none is flagged, the cell shows
            // just "session".
            var victim = deadlock.Processes.FirstOrDefault(p => p.IsVictim);
            Row(table, false,
                Time(new DateTimeOffset(DateTime.SpecifyKind(deadlock.OccurredAt, DateTimeKind.Utc)), zone),
                $"session {victim?.SessionId} {victim?.ClientApp}".Trim());
        }
    }

    static void Findings(Section section, TimeWindowAnalysis analysis)
    {
        section.AddParagraph("Fund, der var aktive i tidsrummet", "Heading1");
        if (analysis.Findings.Count == 0)
        {
            section.AddParagraph("Ingen.", "Muted");
            return;
        }

        var table = Table(section, 2.4, 12.6, 2.4);
        Header(table, "Alvor", "Fund", "Regel");
        // At most 40 findings; Severity is printed as its enum name.
        foreach (var finding in analysis.Findings.Take(40))
            Row(table, false, finding.Severity.ToString(), finding.Title, finding.RuleId);
    }

    static void Styles(Document document)
    {
        var normal = document.Styles["Normal"];
        normal.Font.Name = "Inter";
        normal.Font.Size = Unit.FromPoint(9);
        normal.Font.Color = Text;
        normal.ParagraphFormat.SpaceAfter = Unit.FromPoint(3);

        var heading1 = document.Styles["Heading1"];
        heading1.Font.Size = Unit.FromPoint(13);
        heading1.Font.Bold = true;
        heading1.ParagraphFormat.SpaceBefore = Unit.FromPoint(14);
        heading1.ParagraphFormat.SpaceAfter = Unit.FromPoint(5);
        // Keeps each section heading on the same page as whatever follows it.
        heading1.ParagraphFormat.KeepWithNext = true;

        // Inherits Inter and its other settings from Normal, overriding only color and size.
        var muted = document.Styles.AddStyle("Muted", "Normal");
        muted.Font.Color = Muted;
        muted.Font.Size = Unit.FromPoint(8);
    }

    /// <summary>
    /// Widths are in centimetres, one column per value. Most callers pass widths that sum to 17.4
    /// cm, which is the 21 cm A4 width minus two 1.8 cm margins.
    /// </summary>
    static Table Table(Section section, params double[] widthsCm)
    {
        var table = section.AddTable();
        table.Borders.Bottom = new Border { Width = Unit.FromPoint(0.5), Color = Border };
        foreach (var width in widthsCm) table.AddColumn(Unit.FromCentimeter(width));
        return table;
    }

    static void Header(Table table, params string[] titles)
    {
        var row = table.AddRow();
        // Marks the row as a heading row, so MigraDoc repeats it on each page when a table spans
        // pages.
        row.HeadingFormat = true;
        row.Shading.Color = Surface;
        row.Format.Font.Bold = true;
        // Passing more titles than the table has columns would index past the row's cells.
        for (var i = 0; i < titles.Length; i++) row.Cells[i].AddParagraph(titles[i]);
    }

    /// <summary>
    /// The values must not outnumber the columns. When unusual is true, every cell's text is red,
    /// and each row gets its own thin bottom border.
    /// </summary>
    static void Row(Table table, bool unusual, params string[] values)
    {
        var row = table.AddRow();
        row.Borders.Bottom = new Border { Width = Unit.FromPoint(0.25), Color = Border };
        for (var i = 0; i < values.Length; i++)
        {
            var paragraph = row.Cells[i].AddParagraph(values[i]);
            if (unusual) paragraph.Format.Font.Color = Unusual;
        }
    }

    static string Time(DateTimeOffset utc, TimeZoneInfo zone) =>
        TimeZoneInfo.ConvertTime(utc, zone).ToString("dd-MM-yyyy HH:mm", Danish);

    /// <summary>
    /// A null value gives "–"; otherwise da-DK grouping applies, so 1234.5 with one decimal gives
    /// "1.234,5".
    /// </summary>
    static string Number(double? value, int decimals) => value is { } v ? v.ToString("N" + decimals, Danish) : "–";

    static string Ms(double? value) => value is { } v ? v.ToString("N1", Danish) + " ms" : "–";

    static byte[] Save(Document document)
    {
        // Layout happens in RenderDocument and must come before the PdfDocument is saved.
        var renderer = new PdfDocumentRenderer { Document = document };
        renderer.RenderDocument();
        using var stream = new MemoryStream();
        // Passing false leaves the stream open so that ToArray can copy the bytes before the using
        // block disposes it.
        renderer.PdfDocument.Save(stream, false);
        return stream.ToArray();
    }

    static readonly CultureInfo Danish = CultureInfo.GetCultureInfo("da-DK");
    static readonly Color Text = new(16, 24, 40);
    static readonly Color Muted = new(102, 112, 133);
    static readonly Color Border = new(228, 231, 236);
    static readonly Color Surface = new(245, 247, 250);
    static readonly Color Brand = new(14, 116, 144);
    /// <summary>
    /// Used both for unusual rows and for Act assessments.
    /// </summary>
    static readonly Color Unusual = new(217, 45, 32);
}
