/*
 * Two Blazor pages that show Dynamics AX monitoring data, with their markup built by hand in
 * BuildRenderTree. Each page reads its query parameters in OnParametersSetAsync and loads the
 * monitored AX instances through DynamicsAxView.LoadAsync. It then fetches its rows from
 * InsightRepository into private fields, and BuildRenderTree renders from those fields.
 * AxBatchPage shows the latest batch-job snapshot for each database, plus a merged list of
 * finished runs. AxBlockingPage lists blocking samples together with the AX identity found behind
 * the head session. Both pages clamp the period in days in the same way and pass it to
 * PeriodLinks.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using OblaLin.Core.DynamicsAx;
using OblaLin.Repository;
using System.Linq;
using OblaLin.Web.Components.Shared;

namespace OblaLin.Web.Components.Pages;

/// <summary>Dynamics AX-batchjob i de overvågede databaser.</summary>
/// <remarks>
/// Jobbene læses fra AX' standardtabeller og sammenholdes med jobbets egen historik. Historikken
/// gemmes i OblaLins eget repository.
/// </remarks>
[Route("/dynamics-ax/batch")]
public class AxBatchPage : ComponentBase
{
    /// <summary>Filter på en enkelt instans.</summary>
    [SupplyParameterFromQuery] public string? Instans { get; set; }

    /// <summary>Periode for historikken over afsluttede kørsler.</summary>
    [SupplyParameterFromQuery] public int? Dage { get; set; }

    /// <summary>
    /// Display is also used statically, through Display.Number and Display.Time in the static
    /// helpers.
    /// </summary>
    [Inject] private Display Display { get; set; } = default!;
    [Inject] private InsightRepository Repository { get; set; } = default!;

    /// <summary>
    /// Instances as loaded by DynamicsAxView.LoadAsync, possibly narrowed by Instans; an empty list
    /// makes the page render its "no AX database" message.
    /// </summary>
    private IReadOnlyList<AxInstanceView> _views = [];
    /// <summary>
    /// Finished runs merged across all instances, newest first and capped at 200 rows.
    /// </summary>
    private IReadOnlyList<StoredAxBatchRun> _runs = [];

    protected override async Task OnParametersSetAsync()
    {
        // Runs before the first await, so Dage already has a value when the first render happens;
        // null becomes 7, 0 becomes 1 and 1000 becomes 365.
        Dage = Math.Clamp(Dage ?? 7, 1, 365);
        // Instans is passed through unchanged, so a null filter is left for LoadAsync to
        // interpret.
        _views = await DynamicsAxView.LoadAsync(Repository, Instans);
        // One shared "now" gives every instance the same window, which is then compared fairly in
        // the merge below.
        var now = DateTimeOffset.UtcNow;
        var runs = new List<StoredAxBatchRun>();
        foreach (var view in _views)
        {
            // Each instance is asked for at most 200 runs across all its databases and jobs,
            // within the last Dage days.
            runs.AddRange(await Repository.GetAxBatchRunsAsync(view.Instance.InstanceId, database: null, jobKey: null, top: 200, from: now.AddDays(-Dage.Value), to: now));
        }
        // The global cap is applied only after merging; with three instances up to 600 runs are
        // fetched, and the 200 with the latest EndedAt are kept.
        _runs = runs.OrderByDescending(r => r.EndedAt).Take(200).ToList();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed per source position so the render diff can match elements
        // across renders; numbers reused inside loops are expected.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, nameof(PageTitle.ChildContent), (RenderFragment)(title => title.AddContent(2, "Batchjob · Dynamics AX · OblaLin Pro")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "<h1>Batchjob</h1>\n");
        builder.AddMarkupContent(4, "<p class=\"lead\">Dynamics AX-batchjob i de overvågede AX-databaser: job i fejl, kørende, forsinkede og hængende, sammenlignet med jobbets egen historik. Læses hvert 5. minut fra AX' standardtabeller; historikken gemmes i OblaLins eget repository.</p>");

        if (_views.Count == 0)
        {
            builder.AddMarkupContent(5, "<p class=\"muted\">Ingen overvågede databaser er genkendt som Dynamics AX. Se <a href=\"/dynamics-ax/databaser\">AX-databaser</a>.</p>");
        }

        foreach (var view in _views)
        {
            // A null Batch means no snapshot exists yet for the instance; it gets a one-line note
            // and no database cards.
            if (view.Batch is null)
            {
                builder.OpenElement(6, "p");
                builder.AddAttribute(7, "class", "muted");
                builder.AddContent(8, view.Instance.Name);
                builder.AddContent(9, ": batchjob er endnu ikke læst (første gang inden for 5 minutter).");
                builder.CloseElement();
                continue;
            }
            // Lateness and running time below are measured against the snapshot's capture time,
            // not the current clock, so they agree with the data that was read.
            var captured = view.Batch.CapturedAt;
            foreach (var db in view.Batch.Databases)
            {
                builder.OpenElement(10, "section");
                builder.AddAttribute(11, "class", "card");

                builder.OpenElement(12, "div");
                builder.AddAttribute(13, "class", "card-head");
                builder.OpenElement(14, "h2");
                builder.AddContent(15, db.Database);
                builder.AddContent(16, " ");
                builder.OpenElement(17, "span");
                builder.AddAttribute(18, "class", "muted");
                builder.AddContent(19, "på ");
                builder.AddContent(20, view.Instance.Name);
                builder.AddContent(21, " · ");
                builder.AddContent(22, AxVersions.Text(db.Version));
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(23, "span");
                builder.AddAttribute(24, "class", "muted");
                builder.AddContent(25, "læst ");
                builder.AddContent(26, Display.Ago(captured.UtcDateTime));
                builder.CloseElement();
                builder.CloseElement();

                // When the database cannot be measured, only the reason and a link to the access
                // page are shown; notes, the job table and the status summary are skipped.
                if (db.NotMeasurable is { } reason)
                {
                    builder.OpenElement(27, "div");
                    builder.AddAttribute(28, "class", "alert warn");
                    builder.OpenElement(29, "p");
                    builder.AddContent(30, reason);
                    builder.CloseElement();
                    builder.AddMarkupContent(31, "<p><a href=\"/dynamics-ax/databaser\">Se AX-læseadgangen under AX-databaser.</a></p>");
                    builder.CloseElement();
                }
                else
                {
                    foreach (var note in db.Notes)
                    {
                        builder.OpenElement(32, "p");
                        builder.AddAttribute(33, "class", "muted small");
                        builder.AddContent(34, note);
                        builder.CloseElement();
                    }

                    if (db.Jobs.Count == 0)
                    {
                        builder.AddMarkupContent(35, "<p class=\"muted\">Ingen batchjob.</p>");
                    }
                    else
                    {
                        builder.OpenElement(36, "table");
                        builder.AddMarkupContent(37, "<thead><tr><th>Status</th><th>Batchjob</th><th>Firma</th><th>Planlagt start</th><th>Kører / forsinket</th><th class=\"num\">Median</th><th class=\"num\">90 %</th><th class=\"num\">Kørsler</th></tr></thead>\n");
                        builder.OpenElement(38, "tbody");
                        // At most 200 jobs per database are rendered, in the order Jobs already
                        // has.
                        foreach (var job in db.Jobs.Take(200))
                        {
                            // Running and Late both return a nullable TimeSpan relative to the
                            // capture time; either can be null.
                            var late = job.Late(captured);
                            var running = job.Running(captured);
                            builder.OpenElement(39, "tr");
                            // Since && binds tighter than ||, a row is marked bad if the job is in
                            // Error, or if it is late by at least the instance's BatchLateMinutes;
                            // with a threshold of 30, a job 45 minutes late is bad and one 10
                            // minutes late is not.
                            builder.AddAttribute(40, "class", job.Status is AxBatchStatus.Error || late is { TotalMinutes: var lateMinutes } && lateMinutes >= view.Batch.Thresholds.BatchLateMinutes ? "bad" : "");

                            builder.OpenElement(41, "td");
                            builder.AddContent(42, DynamicsAxView.StatusText(job.Status));
                            builder.AddContent(43, " ");
                            builder.OpenElement(44, "span");
                            builder.AddAttribute(45, "class", "muted small");
                            builder.AddContent(46, "(");
                            builder.AddContent(47, job.StatusCode);
                            builder.AddContent(48, ")");
                            builder.CloseElement();
                            builder.CloseElement();

                            builder.OpenElement(49, "td");
                            builder.AddContent(50, job.Caption);
                            builder.CloseElement();

                            builder.OpenElement(51, "td");
                            builder.AddContent(52, job.Company ?? "–");
                            builder.CloseElement();

                            builder.OpenElement(53, "td");
                            builder.AddAttribute(54, "class", "nowrap");
                            builder.AddContent(55, Display.Time(job.PlannedStartUtc));
                            builder.CloseElement();

                            builder.OpenElement(56, "td");
                            // Running takes precedence over late, and "–" is shown when neither
                            // applies.
                            builder.AddContent(57, running is { } r ? "kører " + Minutes(r) : late is { } lateBy ? "forsinket " + Minutes(lateBy) : "–");
                            builder.CloseElement();

                            builder.OpenElement(58, "td");
                            builder.AddAttribute(59, "class", "num");
                            // Median and 90th-percentile durations are in seconds and go through
                            // Seconds, so a missing value shows "–".
                            builder.AddContent(60, Seconds(job.MedianSeconds));
                            builder.CloseElement();

                            builder.OpenElement(61, "td");
                            builder.AddAttribute(62, "class", "num");
                            builder.AddContent(63, Seconds(job.P90Seconds));
                            builder.CloseElement();

                            builder.OpenElement(64, "td");
                            builder.AddAttribute(65, "class", "num");
                            builder.AddContent(66, job.HistoryRuns);
                            builder.CloseElement();

                            builder.CloseElement();
                        }
                        builder.CloseElement();
                        builder.CloseElement();
                    }

                    builder.OpenElement(67, "p");
                    builder.AddAttribute(68, "class", "muted small");
                    builder.AddContent(69, "STATUS-værdier fundet: ");
                    // Lists each raw STATUS value in key order with its translation for this
                    // database's version and its count; when AxSchemaAdapter.For returns null, the
                    // value is shown as Unknown.
                    builder.AddContent(70, string.Join(", ", db.StatusCounts.OrderBy(s => s.Key).Select(s => $"{s.Key} = {DynamicsAxView.StatusText(AxSchemaAdapter.For(db.Version)?.BatchStatus(s.Key) ?? AxBatchStatus.Unknown)} ({s.Value})")));
                    builder.AddContent(71, ".");
                    // Versions without UTC batch times get an extra caution that the STATUS
                    // mapping is unverified and that times were converted from local date plus
                    // seconds after midnight.
                    if (!AxVersions.HasUtcBatchTimes(db.Version))
                    {
                        builder.AddContent(72, " Oversættelsen af STATUS i ");
                        builder.AddContent(73, AxVersions.Text(db.Version));
                        builder.AddContent(74, " er ikke verificeret mod kundedata; sammenlign med batchlisten i AX. Tider gemmes af AX som lokal dato + sekunder efter midnat og vises omregnet.");
                    }
                    builder.CloseElement();
                }

                builder.CloseElement();
            }
        }

        // The finished-runs card is left out entirely when no runs were found in the period.
        if (_runs.Count > 0)
        {
            builder.OpenElement(75, "section");
            builder.AddAttribute(76, "class", "card");
            builder.OpenElement(77, "div");
            builder.AddAttribute(78, "class", "card-head");
            builder.AddMarkupContent(79, "<h2>Afsluttede kørsler</h2>");
            builder.OpenElement(80, "span");
            builder.AddAttribute(81, "class", "muted");
            builder.AddContent(82, "seneste ");
            builder.AddContent(83, Dage);
            builder.AddContent(84, " dage");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenComponent<PeriodLinks>(85);
            // Dage was assigned in OnParametersSetAsync before the first await, which is why the
            // null-forgiving operator is used here.
            builder.AddComponentParameter(86, "Days", Dage!.Value);
            builder.CloseComponent();

            builder.OpenElement(87, "table");
            builder.AddMarkupContent(88, "<thead><tr><th>Sluttede</th><th>Instans / database</th><th>Batchjob</th><th>Firma</th><th>Status</th><th class=\"num\">Varighed</th></tr></thead>\n");
            builder.OpenElement(89, "tbody");
            foreach (var run in _runs)
            {
                builder.OpenElement(90, "tr");
                // Only an Error status marks a finished run as bad; lateness is not considered for
                // history.
                builder.AddAttribute(91, "class", run.Status == AxBatchStatus.Error ? "bad" : "");

                builder.OpenElement(92, "td");
                builder.AddAttribute(93, "class", "nowrap");
                builder.AddContent(94, Display.Time(run.EndedAt));
                builder.CloseElement();

                builder.OpenElement(95, "td");
                builder.AddContent(96, run.InstanceName);
                builder.AddContent(97, " / ");
                builder.AddContent(98, run.DatabaseName);
                builder.CloseElement();

                builder.OpenElement(99, "td");
                // A run without a caption falls back to its job key.
                builder.AddContent(100, run.Caption ?? run.JobKey);
                builder.CloseElement();

                builder.OpenElement(101, "td");
                builder.AddContent(102, run.Company ?? "–");
                builder.CloseElement();

                builder.OpenElement(103, "td");
                builder.AddContent(104, DynamicsAxView.StatusText(run.Status));
                builder.CloseElement();

                builder.OpenElement(105, "td");
                builder.AddAttribute(106, "class", "num");
                // Duration uses the same hour-or-minute formatting as the live job table.
                builder.AddContent(107, Minutes(run.Duration));
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.AddMarkupContent(108, "<section class=\"card\"><details><summary>Hvad betyder det?</summary>\n        <p>Reglerne SQLI-AX-001 til -004 advarer om job i fejl, job der kører meget længere end deres egne seneste kørsler, job der venter, selv om de skulle være startet, og job der har stået i Udfører i timevis. I AX 2009 og senere kommer kørslerne fra BATCHJOBHISTORY; Axapta 3.0 og AX 4.0 gemmer ingen historik, så OblaLin bygger den selv ud fra det, den ser (og måler kørselstiden fra første gang, den så jobbet køre). Kun AX' standardtabeller og OblaLins eget repository bruges.</p></details></section>");
    }

    /// <summary>
    /// Spans of two hours or more are shown in hours with one decimal, and shorter spans in
    /// minutes; 150 minutes becomes "2.5 t", while 90 minutes stays in minutes.
    /// </summary>
    private static string Minutes(TimeSpan span) => span.TotalHours >= 2
        ? Display.Number(span.TotalHours, 1) + " t"
        : Display.Number(span.TotalMinutes) + " min";

    /// <summary>
    /// Converts a nullable number of seconds via Minutes; 5400 seconds is 90 minutes and is shown
    /// in minutes, and null gives "–".
    /// </summary>
    private static string Seconds(double? seconds) => seconds is { } value ? Minutes(TimeSpan.FromSeconds(value)) : "–";
}

/// <summary>AX-brugere bag blokering.</summary>
[Route("/dynamics-ax/blokering")]
public class AxBlockingPage : ComponentBase
{
    /// <summary>Filter på en enkelt instans.</summary>
    [SupplyParameterFromQuery] public string? Instans { get; set; }

    /// <summary>Periode for blokeringerne, i dage.</summary>
    [SupplyParameterFromQuery] public int? Dage { get; set; }

    [Inject] private Display Display { get; set; } = default!;
    [Inject] private InsightRepository Repository { get; set; } = default!;

    /// <summary>
    /// Loaded instances; BlockingAsync uses them as the scope for blocking rows.
    /// </summary>
    private IReadOnlyList<AxInstanceView> _views = [];
    /// <summary>
    /// Blocking rows for the period, capped at 500 in the order BlockingAsync returns them.
    /// </summary>
    private IReadOnlyList<AxBlockingRow> _rows = [];

    protected override async Task OnParametersSetAsync()
    {
        // Same clamp as the batch page: null gives 7, and values are kept between 1 and 365 days.
        Dage = Math.Clamp(Dage ?? 7, 1, 365);
        _views = await DynamicsAxView.LoadAsync(Repository, Instans);
        // The period start is computed once from the current UTC time, Dage days back.
        var rows = await DynamicsAxView.BlockingAsync(Repository, _views, DateTimeOffset.UtcNow.AddDays(-Dage.Value));
        // The cap is applied after fetching, so BlockingAsync may return more rows than are shown.
        _rows = rows.Take(500).ToList();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, nameof(PageTitle.ChildContent), (RenderFragment)(title => title.AddContent(2, "AX-brugere bag blokering · OblaLin Pro")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "<h1>AX-brugere bag blokering</h1>\n");
        builder.AddMarkupContent(4, "<p class=\"lead\">Blokering i AX-databaserne (over 5 sekunder) med den AX-bruger, der står bag den blokerende session – så vidt SQL Server kan se det.</p>\n\n");
        builder.AddMarkupContent(5, "<div class=\"alert\"><p>Alle AX-brugere går gennem AOS'ens login, så SQL Server-login'et siger ikke, hvem det er. AX 2009 og 2012 kan skrive AX-brugeren i sessionens CONTEXT_INFO, når <strong>connectioncontext</strong> er slået til i AOS-konfigurationen. <strong>Axapta 3.0 og AX 4.0 kan ikke</strong>: der vises vært og program, og brugeren må findes under Online brugere i AX ud fra tidspunktet.</p></div>");

        // With no AX instances, rendering stops here; this is before the card section is opened,
        // so no elements are left unclosed.
        if (_views.Count == 0)
        {
            builder.AddMarkupContent(6, "<p class=\"muted\">Ingen overvågede databaser er genkendt som Dynamics AX. Se <a href=\"/dynamics-ax/databaser\">AX-databaser</a>.</p>");
            return;
        }

        builder.OpenElement(7, "section");
        builder.AddAttribute(8, "class", "card");
        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "card-head");
        builder.AddMarkupContent(11, "<h2>Blokering</h2>");
        builder.OpenElement(12, "span");
        builder.AddAttribute(13, "class", "muted");
        builder.AddContent(14, "seneste ");
        builder.AddContent(15, Dage);
        builder.AddContent(16, " dage");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenComponent<PeriodLinks>(17);
        builder.AddComponentParameter(18, "Days", Dage!.Value);
        builder.CloseComponent();

        // The card and period links are still shown when the period has no rows, so the user can
        // widen the period.
        if (_rows.Count == 0)
        {
            builder.AddMarkupContent(19, "<p class=\"muted\">Ingen blokering i AX-databaserne i perioden.</p>");
        }
        else
        {
            builder.OpenElement(20, "table");
            builder.AddMarkupContent(21, "<thead><tr><th>Tidspunkt</th><th>Instans / database</th><th>AX-bruger</th><th class=\"num\">AX-session</th><th>Vært / program</th><th class=\"num\">SQL-session</th><th class=\"num\">Blokerede</th><th class=\"num\">Længste ventetid</th></tr></thead>\n");
            builder.OpenElement(22, "tbody");
            foreach (var row in _rows)
            {
                builder.OpenElement(23, "tr");

                builder.OpenElement(24, "td");
                builder.AddAttribute(25, "class", "nowrap");
                builder.AddContent(26, Display.Time(row.SampledAt));
                builder.CloseElement();

                builder.OpenElement(27, "td");
                builder.AddContent(28, row.Instance);
                builder.AddContent(29, " / ");
                builder.AddContent(30, row.Database);
                builder.CloseElement();

                builder.OpenElement(31, "td");
                // A null AX user is shown as "ukendt". The source of the identity is shown in
                // parentheses, and its explanation is available as a hover title.
                builder.AddContent(32, row.Identity.AxUser ?? "ukendt");
                builder.AddContent(33, " ");
                builder.OpenElement(34, "span");
                builder.AddAttribute(35, "class", "muted small");
                builder.AddAttribute(36, "title", row.Identity.Explanation);
                builder.AddContent(37, "(");
                builder.AddContent(38, row.Identity.Source);
                builder.AddContent(39, ")");
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(40, "td");
                builder.AddAttribute(41, "class", "num");
                // The AX session id is only present when it was found, and "–" is shown otherwise.
                builder.AddContent(42, row.Identity.AxSessionId?.ToString() ?? "–");
                builder.CloseElement();

                builder.OpenElement(43, "td");
                // Host and program come from the head blocker's SQL session, which is the only
                // clue where no AX identity could be read.
                builder.AddContent(44, row.Head.HostName);
                builder.AddContent(45, " / ");
                builder.AddContent(46, row.Head.ProgramName);
                builder.CloseElement();

                builder.OpenElement(47, "td");
                builder.AddAttribute(48, "class", "num");
                builder.AddContent(49, row.Head.SessionId);
                builder.CloseElement();

                builder.OpenElement(50, "td");
                builder.AddAttribute(51, "class", "num");
                builder.AddContent(52, row.BlockedCount);
                builder.CloseElement();

                builder.OpenElement(53, "td");
                builder.AddAttribute(54, "class", "num");
                // The longest wait is stored in milliseconds and converted to seconds before
                // formatting; 7500 ms becomes 7.5.
                builder.AddContent(55, Display.Number(row.MaxWaitMs / 1000.0));
                builder.AddContent(56, " s");
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        // Closes the card section opened before the table, in both the empty and the non-empty
        // branch.
        builder.CloseElement();
    }
}
