/*
 * Renders one table row per disk comparison from its Window figures, and uses its Normal figures
 * only to judge latency and, when ShowNormal is set, to print them in parentheses. A latency cell
 * gets the bad class when it passes a fixed limit or when Worse finds it far above normal. The
 * write limit is lower for volumes that hold only log files. Each row ends with an AssessmentNote
 * fed from MetricAssessment.AssessDisk. A collapsible explanation and a footer follow the table,
 * and an empty list renders only the Empty message.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using OblaLin.Core.Data;
using OblaLin.Reports;

namespace OblaLin.Web.Components.Shared;

/// <summary>
/// Disk activity per volume: files, IOPS, throughput and average latency, with an assessment for each row.
/// The Normal comparison is shown only where the page turns on the seasonal comparison.
/// </summary>
public class DiskTable : ComponentBase
{
    [Parameter] [EditorRequired] public IReadOnlyList<DiskComparison> Disks { get; set; } = [];
    [Parameter] public string Empty { get; set; } = "Ingen målinger pr. drev endnu.";

    /// <summary>Whether to show the usual figure for the same time of day beside each latency.</summary>
    [Parameter] public bool ShowNormal { get; set; }

    /// <summary>Passed on to each row's assessment note.</summary>
    [Parameter] public string? InstanceName { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // With no disks the component returns after the message, so neither the explanation nor
        // the footer is drawn.
        if (Disks.Count == 0)
        {
            builder.OpenElement(0, "p");
            builder.AddAttribute(1, "class", "muted");
            builder.AddContent(2, Empty);
            builder.CloseElement();
            return;
        }

        builder.OpenElement(3, "table");
        builder.AddMarkupContent(4, "<thead><tr><th>Drev</th><th class=\"num\">Filer</th><th class=\"num\">Læs IOPS</th><th class=\"num\">Skriv IOPS</th><th class=\"num\">Læs MB/s</th><th class=\"num\">Skriv MB/s</th><th class=\"num\">Gns. læs</th><th class=\"num\">Gns. skriv</th><th>Vurdering</th></tr></thead>");
        builder.OpenElement(5, "tbody");
        // The same sequence numbers repeat for every row, which is how the render tree diffs
        // content built in a loop, so each number must stay tied to its place in the code.
        foreach (var disk in Disks)
        {
            var window = disk.Window;
            var normal = disk.Normal;
            builder.OpenElement(6, "tr");

            builder.OpenElement(7, "td");
            builder.AddAttribute(8, "class", "mono");
            builder.AddContent(9, window.Volume);
            builder.CloseElement();

            builder.OpenElement(11, "td");
            builder.AddAttribute(12, "class", "num");
            builder.AddContent(13, Files(window));
            builder.CloseElement();

            builder.OpenElement(15, "td");
            builder.AddAttribute(16, "class", "num");
            // Missing IOPS and throughput values are shown as 0, while a missing latency is shown
            // as a dash by Ms.
            builder.AddContent(17, Display.Number(window.ReadIops ?? 0, 1));
            builder.CloseElement();

            builder.OpenElement(19, "td");
            builder.AddAttribute(20, "class", "num");
            builder.AddContent(21, Display.Number(window.WriteIops ?? 0, 1));
            builder.CloseElement();

            builder.OpenElement(23, "td");
            builder.AddAttribute(24, "class", "num");
            builder.AddContent(25, Display.Number(window.ReadMbPerSecond ?? 0, 1));
            builder.CloseElement();

            builder.OpenElement(27, "td");
            builder.AddAttribute(28, "class", "num");
            builder.AddContent(29, Display.Number(window.WriteMbPerSecond ?? 0, 1));
            builder.CloseElement();

            // A null reading is never bad: the lifted comparison with 20 is false and Worse needs
            // both values. For example, 3 ms against a normal of 1.5 ms is twice the normal but
            // only 1.5 ms above it, so it is not flagged; 12 ms against 5 ms is flagged.
            var readBad = window.AverageReadMs >= 20 || Worse(window.AverageReadMs, normal?.AverageReadMs);
            builder.OpenElement(31, "td");
            builder.AddAttribute(32, "class", "num " + (readBad ? "bad" : ""));
            builder.AddContent(33, Ms(window.AverageReadMs));
            // Normal returns an empty string unless ShowNormal is set and a normal value exists,
            // so the cell reads like "12 ms (4)" or just "12 ms".
            builder.AddContent(34, Normal(normal?.AverageReadMs));
            builder.CloseElement();

            // The 5 ms limit applies only when the volume has log files and no data files. A
            // volume with 0 data files, 2 log files and 6 ms writes is bad, while the same 6 ms
            // with one data file is flagged only if Worse says so.
            double writeLimit = window.DataFiles == 0 && window.LogFiles > 0 ? 5 : 20;
            var writeBad = window.AverageWriteMs >= writeLimit || Worse(window.AverageWriteMs, normal?.AverageWriteMs);
            builder.OpenElement(36, "td");
            builder.AddAttribute(37, "class", "num " + (writeBad ? "bad" : ""));
            builder.AddContent(38, Ms(window.AverageWriteMs));
            builder.AddContent(39, Normal(normal?.AverageWriteMs));
            builder.CloseElement();

            builder.OpenElement(41, "td");
            builder.OpenComponent<AssessmentNote>(42);
            // The assessment gets only the current window, not the normal figures, so the note
            // does not reflect the seasonal comparison.
            builder.AddComponentParameter(43, "Assessment", MetricAssessment.AssessDisk(window));
            builder.AddComponentParameter(44, "InstanceName", InstanceName);
            builder.CloseComponent();
            builder.CloseElement();

            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(46, "details");
        builder.AddMarkupContent(47, "<summary>Hvad betyder det?</summary>");
        builder.OpenElement(48, "p");
        builder.AddContent(49, MetricAssessment.Explanation("disk.read"));
        builder.CloseElement();
        builder.OpenElement(50, "p");
        builder.AddContent(51, MetricAssessment.Explanation("disk.write.log"));
        builder.CloseElement();
        builder.OpenElement(52, "p");
        builder.AddContent(53, MetricAssessment.Explanation("disk.write"));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(55, "p");
        builder.AddAttribute(56, "class", "muted");
        builder.AddMarkupContent(57, "Latens er gennemsnitstiden pr. læsning/skrivning set fra SQL Server (sys.dm_io_virtual_file_stats). Datafiler bør ligge under 10-20 ms, logfiler under 5 ms.");
        // The parenthetical sentence is added under the same ShowNormal condition as the figures
        // in the cells.
        builder.AddContent(58, ShowNormal ? " I parentes: det normale for samme klokkeslæt de foregående uger." : "");
        builder.CloseElement();
    }

    private static string Ms(double? value) => value is null ? "–" : $"{Display.Number(value.Value, 1)} ms";

    private string Normal(double? value) => ShowNormal && value is not null ? $" ({Display.Number(value.Value, 1)})" : "";

    private static string Files(DiskActivity disk)
    {
        // When both counts are zero the cell shows a dash; otherwise, for example, "3 data · 1
        // log".
        if (disk.DataFiles + disk.LogFiles == 0) return "–";
        return $"{disk.DataFiles} data · {disk.LogFiles} log";
    }

    /// <summary>Worse than the usual: at least twice it, and by at least 2 ms.</summary>
    private static bool Worse(double? now, double? normal) =>
        now is { } a && normal is { } b && b > 0 && a >= b * 2 && a - b >= 2;
}
