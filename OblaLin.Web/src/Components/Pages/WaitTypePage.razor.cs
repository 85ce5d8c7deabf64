/*
 * Renders the detail page for one wait type on one instance, routed by instance name and wait-type
 * code. OnParametersSetAsync does all the loading and stores the results in private fields. It
 * normalises the code, looks up its explanation, loads the instance, settles the time window from
 * the "fra"/"til" query values, picks a resolution, and fetches the time series and the waiting
 * statements. BuildRenderTree reads only those fields. It renders either an unknown-instance
 * message or the header, window form, explanation card, sparkline and statements table.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using OblaLin.Core.Data;
using OblaLin.Repository;
using OblaLin.Reports;
using OblaLin.Web.Components.Shared;

namespace OblaLin.Web.Components.Pages;

/// <summary>
/// Detaljeside for en ventetype i én instans: WAITTYPE-koden oversat til en dansk forklaring
/// (<see cref="WaitKnowledge"/>), hvordan værdien udvikler sig, og hvilke sætninger der venter.
/// </summary>
[Route("/instanser/{Name}/ventetyper/{WaitType}")]
public class WaitTypePage : ComponentBase
{
    /// <summary>
    /// Maximum number of characters of statement text that Excerpt shows; a 1000-character text is
    /// cut to its first 400 characters plus " …".
    /// </summary>
    private const int ExcerptLength = 400;

    [Inject] private Display Display { get; set; } = null!;
    [Inject] private InsightRepository Repository { get; set; } = null!;

    [Parameter] public string Name { get; set; } = string.Empty;
    [Parameter] public string WaitType { get; set; } = string.Empty;

    private InstanceOverview? _instance;
    /// <summary>
    /// Starts with the explanation for an empty code so the field is never null before
    /// OnParametersSetAsync replaces it.
    /// </summary>
    private WaitExplanation _explanation = WaitKnowledge.Lookup("");
    /// <summary>
    /// Read from a freshly constructed RetentionOptions. It feeds both the resolution choice and
    /// the retention days quoted in the empty-statements message.
    /// </summary>
    private readonly int _rawDays = new RetentionOptions().RawDays;
    /// <summary>
    /// Window bounds used for both repository queries and echoed back into the form inputs and the
    /// analysis link through TimeWindow.ToInput in Display.Zone.
    /// </summary>
    private DateTimeOffset _from, _to;
    /// <summary>
    /// Filled by TimeWindow.TryParse when the query values cannot be used; rendered as an alert
    /// while the page shows the fallback window.
    /// </summary>
    private string? _error;
    private bool _hourly;
    private IReadOnlyList<MetricPoint> _series = Array.Empty<MetricPoint>();
    private IReadOnlyList<WaitTypeStatement> _statements = Array.Empty<WaitTypeStatement>();

    /// <summary>
    /// Query names match the form's input names "fra" and "til", so submitting the GET form reloads
    /// this page with the chosen window.
    /// </summary>
    [SupplyParameterFromQuery(Name = "fra")] public string? Fra { get; set; }
    [SupplyParameterFromQuery(Name = "til")] public string? Til { get; set; }

    /// <summary>
    /// Uses the null-forgiving operator, so it may only be read after the instance was found;
    /// BuildRenderTree returns early before any use when _instance is null.
    /// </summary>
    private string InstanceUrl => "/instanser/" + Uri.EscapeDataString(_instance!.Name);
    /// <summary>
    /// Points to the instance's analysis page with the same window, formatted in the display zone
    /// and URL-escaped.
    /// </summary>
    private string AnalysisUrl =>
        $"{InstanceUrl}/analyse?fra={Uri.EscapeDataString(TimeWindow.ToInput(_from, Display.Zone))}&til={Uri.EscapeDataString(TimeWindow.ToInput(_to, Display.Zone))}";

    protected override async Task OnParametersSetAsync()
    {
        // Normalises the route value in place, e.g. " pageiolatch_sh" becomes "PAGEIOLATCH_SH".
        // Lookup, queries and every displayed occurrence therefore all use the same form.
        WaitType = WaitType.Trim().ToUpperInvariant();
        // Resolved before the instance lookup, so the explanation is set even when the instance
        // turns out to be unknown.
        _explanation = WaitKnowledge.Lookup(WaitType);

        _instance = await Repository.GetInstanceAsync(Name);
        // Unknown instance: stop before any window parsing or data queries; the render shows the
        // unknown-instance message instead.
        if (_instance is null)
        {
            return;
        }

        var now = DateTimeOffset.UtcNow;
        // Falls back to the last 24 hours when neither query value is given or when TryParse
        // rejects them. With no query string the window is now minus 24 hours to now. TryParse is
        // skipped entirely when both are null, because || short-circuits.
        if ((Fra is null && Til is null)
            || !TimeWindow.TryParse(Fra, Til, Display.Zone, out _from, out _to, out _error))
        {
            _from = now.AddHours(-24);
            _to = now;
        }

        // Resolution depends on the window start relative to now and the raw retention. The flag
        // is passed to the series query and also picks the label under the "Udvikling" heading.
        _hourly = TimeWindow.ChooseResolution(_from, now, _rawDays) == WindowResolution.Hourly;

        var series = await Repository.GetWaitTypeSeriesAsync(_instance.InstanceId, WaitType, _from, _to, _hourly);
        // Each point is copied with its value divided by 1000 to match the " s/min" unit given to
        // the sparkline, e.g. 4500 becomes 4.5. ToList materialises the result once for rendering.
        _series = series.Select(p => p with { Value = p.Value / 1000d }).ToList();

        // Statements are fetched for the same instance, wait type and window as the series.
        _statements = await Repository.GetWaitTypeStatementsAsync(_instance.InstanceId, WaitType, _from, _to, 25);
    }

    /// <summary>
    /// The render tree is hand-built, so every sequence number is a fixed constant tied to its
    /// source position. That lets the diff match frames between renders. Conditional branches keep
    /// their own numbers, and rows in the loop reuse the same numbers on each iteration. New
    /// elements need new, increasing numbers rather than renumbering existing ones.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Only the route's Name is available here, since no instance was loaded.
        if (_instance is null)
        {
            builder.OpenComponent<PageTitle>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
                title.AddMarkupContent(2, "Ukendt instans · OblaLin Pro")));
            builder.CloseComponent();
            builder.AddMarkupContent(3, "\n    ");
            builder.AddMarkupContent(4, "<h1>Ukendt instans</h1>\n    ");
            builder.OpenElement(5, "p");
            builder.AddContent(6, "Der findes ingen instans med navnet ");
            builder.OpenElement(7, "strong");
            // AddContent HTML-encodes the route value, unlike the AddMarkupContent calls used for
            // fixed markup.
            builder.AddContent(8, Name);
            builder.CloseElement();
            builder.AddContent(9, ".");
            builder.CloseElement();
            return;
        }

        // Local copy captured by the title fragment lambda below.
        var instanceName = _instance.Name;

        builder.OpenComponent<PageTitle>(10);
        builder.AddAttribute(11, "ChildContent", (RenderFragment)(title =>
        {
            title.AddContent(12, WaitType);
            title.AddMarkupContent(13, " · ");
            title.AddContent(14, instanceName);
            title.AddMarkupContent(15, " · OblaLin Pro");
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(16, "\n");

        // Brødkrummer og overskrift
        builder.OpenElement(17, "p");
        builder.AddAttribute(18, "class", "crumbs");
        // Static HTML goes through AddMarkupContent; every dynamic value on the page goes through
        // AddContent or AddAttribute so it is encoded.
        builder.AddMarkupContent(19, "<a href=\"/\">Instanser</a> / ");
        builder.OpenElement(20, "a");
        builder.AddAttribute(21, "href", InstanceUrl);
        builder.AddContent(22, instanceName);
        builder.CloseElement();
        builder.AddContent(23, " / Ventetyper / ");
        builder.AddContent(24, WaitType);
        builder.CloseElement();
        builder.AddMarkupContent(25, "\n");
        builder.OpenElement(26, "h1");
        builder.AddAttribute(27, "class", "mono");
        builder.AddContent(28, WaitType);
        builder.CloseElement();
        builder.AddMarkupContent(29, "\n");
        builder.OpenElement(30, "p");
        builder.AddAttribute(31, "class", "lead");
        builder.AddContent(32, _explanation.Title);
        builder.CloseElement();
        builder.AddMarkupContent(33, "\n\n");

        // Valg af tidsrum
        builder.OpenElement(34, "form");
        builder.AddAttribute(35, "method", "get");
        builder.AddAttribute(36, "class", "panel window-form");
        builder.OpenElement(37, "label");
        builder.AddContent(38, "Fra ");
        builder.OpenElement(39, "input");
        builder.AddAttribute(40, "type", "datetime-local");
        builder.AddAttribute(41, "name", "fra");
        // Prefilled with the window actually used, including the 24-hour fallback, so resubmitting
        // the form keeps the current window.
        builder.AddAttribute(42, "value", TimeWindow.ToInput(_from, Display.Zone));
        builder.AddAttribute(43, "required");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(44, "\n    ");
        builder.OpenElement(45, "label");
        builder.AddContent(46, "Til ");
        builder.OpenElement(47, "input");
        builder.AddAttribute(48, "type", "datetime-local");
        builder.AddAttribute(49, "name", "til");
        builder.AddAttribute(50, "value", TimeWindow.ToInput(_to, Display.Zone));
        builder.AddAttribute(51, "required");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(52, "\n    ");
        builder.AddMarkupContent(53, "<button type=\"submit\" class=\"button\">Vis</button>\n    ");
        builder.OpenElement(54, "span");
        builder.AddAttribute(55, "class", "presets");
        builder.OpenElement(56, "a");
        builder.AddAttribute(57, "href", AnalysisUrl);
        builder.AddContent(58, "Analyse af samme tidsrum");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Shown below the form when the query values were rejected; the data on the page then
        // belongs to the fallback window.
        if (_error is not null)
        {
            builder.OpenElement(59, "div");
            builder.AddAttribute(60, "class", "alert");
            builder.AddContent(61, _error);
            builder.CloseElement();
        }

        // Forklaring
        builder.OpenElement(62, "section");
        builder.AddAttribute(63, "class", "card");
        builder.OpenElement(64, "div");
        builder.AddAttribute(65, "class", "card-head");
        builder.AddMarkupContent(66, "<h2>Hvad betyder det?</h2>");
        // Marks the text as generic when the code was not found and Lookup returned a fallback
        // explanation.
        if (!_explanation.Known)
        {
            builder.AddMarkupContent(67, "<span class=\"muted\">generel forklaring</span>");
        }
        builder.CloseElement();
        builder.AddMarkupContent(68, "\n    ");
        builder.OpenElement(69, "p");
        builder.AddContent(70, _explanation.Meaning);
        builder.CloseElement();
        builder.AddMarkupContent(71, "\n    ");
        builder.OpenElement(72, "table");
        builder.AddAttribute(73, "class", "kv");
        builder.OpenElement(74, "tbody");
        builder.OpenElement(75, "tr");
        builder.AddMarkupContent(76, "<th>Hvornår er det normalt</th>");
        builder.OpenElement(77, "td");
        builder.AddContent(78, _explanation.Normal);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(79, "\n            ");
        builder.OpenElement(80, "tr");
        builder.AddMarkupContent(81, "<th>Typiske årsager</th>");
        builder.OpenElement(82, "td");
        builder.AddContent(83, _explanation.Causes);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(84, "\n            ");
        builder.OpenElement(85, "tr");
        builder.AddMarkupContent(86, "<th>Hvad kan man gøre</th>");
        builder.OpenElement(87, "td");
        builder.AddContent(88, _explanation.Actions);
        builder.CloseElement();
        builder.CloseElement();
        // The extra row appears only when the explanation carries this optional text.
        if (_explanation.DynamicsAx is { } dynamicsAx)
        {
            builder.OpenElement(89, "tr");
            builder.AddMarkupContent(90, "<th>Dynamics AX</th>");
            builder.OpenElement(91, "td");
            builder.AddContent(92, dynamicsAx);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(93, "\n    ");
        builder.OpenElement(94, "p");
        builder.AddAttribute(95, "class", "muted");
        builder.AddMarkupContent(96, "Se også ");
        builder.OpenElement(97, "a");
        builder.AddAttribute(98, "href", WaitExplanation.MicrosoftDocs);
        builder.AddAttribute(99, "rel", "noopener");
        builder.AddContent(100, "Microsofts liste over ventetyper");
        builder.CloseElement();
        builder.AddContent(101, " og afsnittet om ventetyper i dokumentationen (docs/analyse.md).");
        builder.CloseElement();
        // For lock waits, adds a shortcut to the blocking section of the analysis page, over the
        // same window, via the "#blocking" fragment.
        if (WaitSampling.IsLockWait(WaitType))
        {
            builder.OpenElement(102, "p");
            builder.OpenElement(103, "a");
            builder.AddAttribute(104, "class", "button");
            builder.AddAttribute(105, "href", AnalysisUrl + "#blocking");
            builder.AddContent(106, "Se blocking i tidsrummet");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(107, "\n\n");

        // Udvikling over tid
        builder.OpenElement(108, "section");
        builder.AddAttribute(109, "class", "card");
        builder.OpenElement(110, "div");
        builder.AddAttribute(111, "class", "card-head");
        builder.AddMarkupContent(112, "<h2>Udvikling</h2>");
        builder.OpenElement(113, "span");
        builder.AddAttribute(114, "class", "muted");
        builder.AddContent(115, "ventetid pr. minut");
        // Label follows the resolution chosen in OnParametersSetAsync: hourly values or one value
        // every 5 minutes.
        builder.AddContent(116, _hourly ? ", timeværdier" : ", hvert 5. minut");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(117, "\n    ");
        // Receives the series already converted to seconds. The Empty text is supplied for a
        // window without points.
        builder.OpenComponent<Sparkline>(118);
        builder.AddComponentParameter(119, "Points", _series);
        builder.AddComponentParameter(120, "Label", WaitType);
        builder.AddComponentParameter(121, "Unit", " s/min");
        builder.AddComponentParameter(122, "Decimals", 1);
        builder.AddComponentParameter(123, "Empty", "ingen ventetid målt i tidsrummet.");
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(124, "\n\n");

        // Sætninger der venter
        builder.OpenElement(125, "section");
        builder.AddAttribute(126, "class", "card");
        builder.AddMarkupContent(127, "<div class=\"card-head\"><h2>Hvilke sætninger venter</h2><span class=\"muted\">stikprøver hvert 15. sekund af brugersessioner; teksten bliver her og sendes aldrig til OblaLin Hub</span></div>");
        // Empty state quotes _rawDays. It explains that waits shorter than one 15-second sampling
        // interval can go unseen.
        if (_statements.Count == 0)
        {
            builder.OpenElement(128, "p");
            builder.AddAttribute(129, "class", "muted");
            builder.AddMarkupContent(130, "Ingen sessioner set ventende på ");
            builder.AddContent(131, WaitType);
            builder.AddMarkupContent(132, " i tidsrummet. Stikprøverne tages fra version 1.0.5 og gemmes i ");
            builder.AddContent(133, _rawDays);
            builder.AddMarkupContent(134, " dage; korte ventetider (under 15 sekunder i alt) kan falde mellem to stikprøver.");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(135, "table");
            builder.AddAttribute(136, "class", "queries");
            builder.AddMarkupContent(137, "<thead><tr><th>Sætning</th><th class=\"num\">Stikprøver</th><th class=\"num\">Andel</th><th class=\"num\">Anslået ventetid</th><th class=\"num\">Gns. ventet</th><th class=\"num\">Blokeret</th></tr></thead>\n            ");
            builder.OpenElement(138, "tbody");
            // One row per statement in repository order. No @key is set, so rows are matched by
            // position between renders.
            foreach (var statement in _statements)
            {
                builder.OpenElement(139, "tr");

                builder.OpenElement(140, "td");
                builder.OpenElement(141, "span");
                builder.AddAttribute(142, "class", "muted small");
                // A missing database name is shown as an en dash rather than an empty cell.
                builder.AddContent(143, statement.DatabaseName ?? "–");
                builder.CloseElement();
                builder.AddMarkupContent(144, "\n                            ");
                builder.OpenElement(145, "pre");
                builder.AddAttribute(146, "class", "sql");
                builder.AddContent(147, Excerpt(statement.Text));
                builder.CloseElement();
                // The full-text link is only offered when the statement has a QueryKey; the key is
                // URL-escaped into the "noegle" query value.
                if (statement.QueryKey is { } queryKey)
                {
                    builder.OpenElement(148, "a");
                    builder.AddAttribute(149, "class", "small");
                    builder.AddAttribute(150, "href", InstanceUrl + "/sql?noegle=" + Uri.EscapeDataString(queryKey));
                    builder.AddContent(151, "Hele teksten");
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.AddMarkupContent(152, "\n                        ");

                builder.OpenElement(153, "td");
                builder.AddAttribute(154, "class", "num");
                builder.AddContent(155, Display.Number(statement.Samples, 0));
                builder.CloseElement();
                builder.AddMarkupContent(156, "\n                        ");

                builder.OpenElement(157, "td");
                builder.AddAttribute(158, "class", "num");
                // Share is a fraction, so 0.237 becomes 23.7 and is printed with 0 decimals
                // followed by " %".
                builder.AddContent(159, Display.Number(100d * statement.Share, 0));
                builder.AddContent(160, " %");
                builder.CloseElement();
                builder.AddMarkupContent(161, "\n                        ");

                builder.OpenElement(162, "td");
                builder.AddAttribute(163, "class", "num nowrap");
                // Seconds are shown as minutes with one decimal. Per the footnote, 6 samples × 15
                // s = 90 s, shown as 1.5 min.
                builder.AddContent(164, Display.Number(statement.EstimatedWaitSeconds / 60d, 1));
                builder.AddContent(165, " min");
                builder.CloseElement();
                builder.AddMarkupContent(166, "\n                        ");

                builder.OpenElement(167, "td");
                builder.AddAttribute(168, "class", "num nowrap");
                // Milliseconds are shown as seconds with one decimal, e.g. 2500 ms is shown as 2.5
                // s.
                builder.AddContent(169, Display.Number(statement.AverageWaitMs / 1000d, 1));
                builder.AddContent(170, " s");
                builder.CloseElement();
                builder.AddMarkupContent(171, "\n                        ");

                builder.OpenElement(172, "td");
                builder.AddAttribute(173, "class", "num");
                builder.AddContent(174, Display.Number(statement.BlockedSamples, 0));
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(175, "\n        ");
            builder.AddMarkupContent(176, "<p class=\"muted\">Anslået ventetid = antal stikprøver × 15 sekunder. Gns. ventet = hvor længe sætningen i gennemsnit havde ventet, da stikprøven blev taget.</p>");
        }
        builder.CloseElement();
    }

    /// <summary>
    /// A null text becomes a placeholder, and text longer than ExcerptLength is cut with the range
    /// operator and gets " …". Text of exactly 400 characters or fewer is returned unchanged.
    /// </summary>
    private static string Excerpt(string? text)
        => text is null ? "(teksten er ikke gemt)"
            : text.Length > ExcerptLength ? text[..ExcerptLength] + " …"
            : text;
}
