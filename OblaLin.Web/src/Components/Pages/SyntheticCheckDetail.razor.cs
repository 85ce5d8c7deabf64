/*
 * A Blazor page component that loads one synthetic check by its route id and shows the check's
 * latest result, its recent runs, a one-day response-time sparkline, its active findings and its
 * settings. OnInitializedAsync reads everything from the repository into private fields, and
 * BuildRenderTree only reads those fields, so rendering depends on that load having run first.
 * Query-string flags choose which notice banners appear. A "koersel" request id ties the page to a
 * pending run, and the page adds a two-second meta refresh until that run finishes. The edit,
 * pause, remove and run-now forms render only when the current user may change the instance, and
 * each posts to a route under the check's URL with an antiforgery token.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;
using OblaLin.Core.SyntheticChecks;
using OblaLin.Repository;
using OblaLin.Web.Components.Shared;

namespace OblaLin.Web.Components.Pages;

/// <summary>
/// Et synthetic check's side: kørsler, svartid, aktive fund, indstillinger.
/// </summary>
[Route("/syntetiske-tjek/{Id:int}")]
public class SyntheticCheckDetail : ComponentBase
{
    /// <summary>Id'et på tjekket.</summary>
    [Parameter]
    public int Id { get; set; }

    /// <summary>
    /// Used only with the current user in InstanceSetup.MayChange to decide whether the change
    /// forms appear.
    /// </summary>
    [Inject]
    private IOptions<WebOptions> Options { get; set; } = null!;

    /// <summary>
    /// Formats every timestamp and millisecond value the page shows.
    /// </summary>
    [Inject]
    private Display Display { get; set; } = null!;

    /// <summary>
    /// Source of every data field filled in OnInitializedAsync.
    /// </summary>
    [Inject]
    private InsightRepository Repository { get; set; } = null!;

    /// <summary>
    /// Cascaded request context, which is null when there is no HTTP request behind the render.
    /// When it is null, no 404 status is set and _mayChange stays false, which hides all forms that
    /// change the check.
    /// </summary>
    [CascadingParameter]
    private HttpContext? Http { get; set; }

    /// <summary>Evt. fejlbesked fra indstillingerne.</summary>
    [SupplyParameterFromQuery(Name = "fejl")]
    public string? Fejl { get; set; }

    /// <summary>Sættes når tjekket lige er tilføjet.</summary>
    [SupplyParameterFromQuery(Name = "tilfoejet")]
    public int? Tilfoejet { get; set; }

    /// <summary>Sættes når ændringerne er gemt.</summary>
    [SupplyParameterFromQuery(Name = "gemt")]
    public int? Gemt { get; set; }

    /// <summary>Sættes når tjekket lige er sat på pause.</summary>
    [SupplyParameterFromQuery(Name = "pause")]
    public int? Pause { get; set; }

    /// <summary>Sættes når tjekket lige er genoptaget.</summary>
    [SupplyParameterFromQuery(Name = "genoptaget")]
    public int? Genoptaget { get; set; }

    /// <summary>Serverkommando-Id'et for et igangværende ”kør nu”.</summary>
    [SupplyParameterFromQuery(Name = "koersel")]
    public long? Koersel { get; set; }

    /// <summary>
    /// Starts as an empty settings object so the field is never null. It is replaced by the check's
    /// own settings only when the check exists.
    /// </summary>
    private SyntheticCheckSettings _settings = new();
    /// <summary>
    /// Up to 50 runs. The render treats element 0 as the latest result, so the repository must
    /// return the newest run first.
    /// </summary>
    private IReadOnlyList<StoredSyntheticCheckResult> _results = [];
    /// <summary>
    /// Successful runs of the last day as time/duration points, in ascending time order, for the
    /// sparkline.
    /// </summary>
    private IReadOnlyList<MetricPoint> _durations = [];
    private IReadOnlyList<StoredServerFinding> _findings = [];
    private IReadOnlyList<WindowsServerRow> _servers = [];

    /// <summary>
    /// Stays null when no check has the route id, and the render then shows only the not-found
    /// branch.
    /// </summary>
    private SyntheticCheckRow? _check;
    /// <summary>
    /// The run-now agent request this page follows. It drives the auto refresh and the "Kør nu"
    /// status line.
    /// </summary>
    private AgentRequestRow? _run;
    /// <summary>
    /// True only when a request context exists and the user passes InstanceSetup.MayChange. It
    /// gates every form that changes the check.
    /// </summary>
    private bool _mayChange;

    protected override async Task OnInitializedAsync()
    {
        _check = await Repository.GetSyntheticCheckAsync(Id);
        // On a missing check, the method returns before any other load, so every list keeps its
        // empty default.
        if (_check is null)
        {
            // Sets the 404 status only when there is a request context to set it on. The not-found
            // markup is still rendered.
            if (Http is not null) Http.Response.StatusCode = StatusCodes.Status404NotFound;
            return;
        }

        _settings = _check.Settings;
        _results = await Repository.GetSyntheticCheckResultsAsync(Id, 50);
        // A second query covering the last 24 hours, capped at 2000 rows. A check that runs every
        // 30 seconds produces 2880 runs a day, so the repository's ordering decides which runs
        // survive the cap. Failed runs are dropped, so the sparkline plots only successful
        // timings, sorted oldest first.
        _durations = (await Repository.GetSyntheticCheckResultsAsync(Id, 2000, DateTimeOffset.UtcNow.AddDays(-1)))
            .Where(r => r.Success)
            .OrderBy(r => r.RunAt)
            .Select(r => new MetricPoint(r.RunAt, r.DurationMs))
            .ToList();
        // Only findings scoped to this check with Active status, at most 500.
        _findings = await Repository.GetServerFindingsAsync("Check", Id, FindingStatus.Active, 500);
        // Every Windows server, loaded for the edit form's server choice.
        _servers = await Repository.GetWindowsServersAsync();

        // With a koersel id, the request is kept only if it is a SyntheticCheckRun whose TargetId
        // equals this page's Id. For example, ?koersel=17 on check 5, where request 17 targets
        // check 8, gives null. Without koersel, tilfoejet=1 picks the latest SyntheticCheckRun
        // request for this check, so a newly added check's first run is followed. Any other case
        // gives null.
        _run = Koersel is { } id
            ? await Repository.GetAgentRequestAsync(id) is { Kind: "SyntheticCheckRun", TargetId: var targetId } request && targetId == Id ? request : null
            : Tilfoejet is 1
                ? await Repository.GetLatestServerRequestAsync("SyntheticCheckRun", Id)
                : null;
        _mayChange = Http is not null && InstanceSetup.MayChange(Http.User, Options.Value);
    }

    /// <summary>
    /// Sequence numbers are fixed per call site and differ between branches. Blazor's diffing
    /// matches output by these numbers, so new markup needs its own distinct numbers in source
    /// order.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // Shown when OnInitializedAsync found no check. It renders a title, a heading and a back
        // link.
        if (_check is null)
        {
            __builder.OpenComponent<PageTitle>(0);
            __builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "Ukendt tjek · OblaLin Pro")));
            __builder.CloseComponent();
            __builder.AddMarkupContent(3, "\n    ");
            __builder.AddMarkupContent(4, "<h1>Tjekket findes ikke</h1>\n    ");
            __builder.OpenElement(5, "p");
            __builder.OpenElement(6, "a");
            __builder.AddAttribute(7, "href", "/syntetiske-tjek");
            __builder.AddContent(8, "Tilbage til syntetiske tjek");
            __builder.CloseElement();
            __builder.CloseElement();
            return;
        }

        // The name is copied into a local so the title lambda captures the string rather than
        // reading the field.
        var name = _check.Name;
        __builder.OpenComponent<PageTitle>(9);
        __builder.AddAttribute(10, "ChildContent", (RenderFragment)(title =>
        {
            title.AddContent(11, name);
            title.AddMarkupContent(12, " · Syntetiske tjek · OblaLin Pro");
        }));
        __builder.CloseComponent();

        // While the followed run is unfinished, the browser reloads every 2 seconds, which reruns
        // OnInitializedAsync and fetches the request again. Once the run reports finished, the tag
        // is omitted and the reloading stops. On the tilfoejet path, the page refreshes without
        // showing the status line, because Koersel is null there.
        if (_run is not null && !_run.IsFinished)
        {
            __builder.OpenComponent<HeadContent>(13);
            __builder.AddAttribute(14, "ChildContent", (RenderFragment)(head => head.AddMarkupContent(15, "<meta http-equiv=\"refresh\" content=\"2\">")));
            __builder.CloseComponent();
        }

        __builder.OpenElement(16, "p");
        __builder.AddAttribute(17, "class", "crumbs");
        __builder.OpenElement(18, "a");
        __builder.AddAttribute(19, "href", "/syntetiske-tjek");
        __builder.AddContent(20, "Syntetiske tjek");
        __builder.CloseElement();
        __builder.AddMarkupContent(21, " › ");
        __builder.AddContent(22, _check.Name);
        __builder.CloseElement();
        __builder.AddMarkupContent(23, "\n");

        __builder.OpenElement(24, "h1");
        __builder.AddContent(25, _check.Name);
        __builder.CloseElement();
        __builder.AddMarkupContent(26, "\n");

        __builder.OpenElement(27, "p");
        __builder.AddAttribute(28, "class", "lead");
        __builder.AddContent(29, SyntheticCheckKind.Display(_check.Kind));
        __builder.AddMarkupContent(30, " · ");
        __builder.OpenElement(31, "span");
        __builder.AddAttribute(32, "class", "mono");
        // The settings decide which target text to show for the check's kind.
        __builder.AddContent(33, _settings.Target(_check.Kind));
        __builder.CloseElement();
        __builder.AddMarkupContent(34, " · ");
        __builder.OpenComponent<CheckStatus>(35);
        __builder.AddComponentParameter(36, "Check", _check);
        __builder.CloseComponent();
        __builder.AddMarkupContent(37, "\n    · ");
        __builder.AddContent(38, ServerSetup.IntervalText(_check.IntervalSeconds));
        __builder.AddContent(39, ", timeout ");
        __builder.AddContent(40, _check.TimeoutSeconds);
        __builder.AddMarkupContent(41, " s\n");
        // The server link appears only for checks bound to a server. The service name is appended
        // in parentheses only when the settings hold one.
        if (_check.ServerId is { } serverId)
        {
            __builder.AddMarkupContent(42, " · ");
            __builder.OpenElement(43, "a");
            __builder.AddAttribute(44, "href", ServerSetup.ServerPage(serverId));
            __builder.AddContent(45, _check.ServerName);
            __builder.CloseElement();
            __builder.AddContent(46, _settings.ServiceName is null ? string.Empty : $" ({_settings.ServiceName})");
        }
        __builder.CloseElement();

        // Each banner appears only when its flag equals exactly 1. Any other value, or a missing
        // flag, shows nothing.
        if (Tilfoejet == 1)
        {
            __builder.AddMarkupContent(47, "<p class=\"notice ok\" role=\"status\">Tjekket er tilføjet, og agenten kører det nu. Resultatet vises herunder om et øjeblik.</p>");
        }
        if (Gemt == 1)
        {
            __builder.AddMarkupContent(48, "<p class=\"notice ok\" role=\"status\">Tjekket er gemt. Agenten bruger ændringen ved næste kørsel.</p>");
        }
        if (Pause == 1)
        {
            __builder.AddMarkupContent(49, "<p class=\"notice ok\" role=\"status\">Tjekket er sat på pause, og dets fund løses inden for en time.</p>");
        }
        if (Genoptaget == 1)
        {
            __builder.AddMarkupContent(50, "<p class=\"notice ok\" role=\"status\">Tjekket er genoptaget.</p>");
        }
        // The error text comes from the query string and is added as content, so it is encoded as
        // text, not markup. The same flag also opens the edit section further down.
        if (!string.IsNullOrEmpty(Fejl))
        {
            __builder.OpenElement(51, "p");
            __builder.AddAttribute(52, "class", "notice bad");
            __builder.AddAttribute(53, "role", "alert");
            __builder.AddContent(54, Fejl);
            __builder.CloseElement();
        }

        // Shown whenever the stored check carries a secret error, whatever the user's rights.
        if (_check.SecretError is { } secretError)
        {
            __builder.OpenElement(55, "div");
            __builder.AddAttribute(56, "class", "alert");
            __builder.AddMarkupContent(57, "<strong>Agenten kan ikke bruge den gemte adgangskode.</strong>");
            __builder.OpenElement(58, "p");
            __builder.AddContent(59, secretError);
            __builder.CloseElement();
            __builder.CloseElement();
        }

        // The status line appears only on the koersel path, so the tilfoejet path refreshes
        // without showing it.
        if (_run is not null && Koersel is not null)
        {
            __builder.OpenElement(60, "p");
            __builder.AddAttribute(61, "class", "muted");
            __builder.AddMarkupContent(62, "Kør nu: ");
            // The current UTC time is passed so the status text can be worked out relative to now.
            __builder.AddContent(63, InstanceSetup.StatusText(_run, DateTime.UtcNow));
            __builder.AddContent(64, _run.Error is null ? string.Empty : " – " + _run.Error);
            __builder.CloseElement();
        }

        __builder.OpenElement(65, "section");
        __builder.AddAttribute(66, "class", "panel");
        __builder.AddMarkupContent(67, "<h2>Seneste resultat</h2>");
        if (_results.Count == 0)
        {
            __builder.AddMarkupContent(68, "<p class=\"muted\">Tjekket har ikke kørt endnu.</p>");
        }
        else
        {
            // Element 0 is the newest run, given the ordering the repository provides.
            var last = _results[0];
            __builder.OpenElement(69, "p");
            __builder.AddContent(70, last.Success ? "✓" : "✗");
            __builder.AddContent(71, " ");
            __builder.AddContent(72, last.Message);
            __builder.CloseElement();
            if (last.Partial)
            {
                __builder.AddMarkupContent(73, "<p class=\"alert warn\">Kun en del af tjekket kunne udføres (se ovenfor).</p>");
            }
            __builder.OpenElement(74, "table");
            __builder.AddAttribute(75, "class", "evidence");
            __builder.OpenElement(76, "tr");
            __builder.AddMarkupContent(77, "<th>Tidspunkt</th>");
            __builder.OpenElement(78, "td");
            __builder.AddContent(79, Display.Time(last.RunAt));
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(80, "\n            ");
            __builder.OpenElement(81, "tr");
            __builder.AddMarkupContent(82, "<th>Varighed</th>");
            __builder.OpenElement(83, "td");
            __builder.AddContent(84, Display.Number(last.DurationMs, 0));
            __builder.AddContent(85, " ms");
            __builder.CloseElement();
            __builder.CloseElement();
            // The service-state and certificate rows appear only when the latest result carries
            // those values.
            if (last.ServiceState is not null)
            {
                __builder.OpenElement(86, "tr");
                __builder.AddMarkupContent(87, "<th>Tjenesten</th>");
                __builder.OpenElement(88, "td");
                __builder.AddContent(89, ServerSetup.StateText(last.ServiceState));
                __builder.CloseElement();
                __builder.CloseElement();
            }
            if (last.CertificateExpiresAt is { } expiry)
            {
                __builder.OpenElement(90, "tr");
                __builder.AddMarkupContent(91, "<th>Certifikatet udløber</th>");
                __builder.OpenElement(92, "td");
                __builder.AddContent(93, Display.Time(expiry));
                __builder.AddContent(94, " (");
                __builder.AddContent(95, last.CertificateSubject);
                __builder.AddContent(96, ")");
                __builder.CloseElement();
                __builder.CloseElement();
            }
            // Each named detail from the result adds one extra row to the table.
            foreach (var detail in last.Details)
            {
                __builder.OpenElement(97, "tr");
                __builder.OpenElement(98, "th");
                __builder.AddContent(99, detail.Name);
                __builder.CloseElement();
                __builder.OpenElement(100, "td");
                __builder.AddContent(101, detail.Value);
                __builder.CloseElement();
                __builder.CloseElement();
            }
            __builder.CloseElement();
        }
        // A paused check shows a note instead of the run-now button. A user without change rights
        // sees neither.
        if (_mayChange && _check.Paused)
        {
            __builder.AddMarkupContent(102, "<p class=\"muted\">Tjekket er sat på pause og køres ikke, heller ikke på bestilling. Genoptag det under Indstillinger.</p>");
        }
        else if (_mayChange)
        {
            __builder.OpenElement(103, "form");
            __builder.AddAttribute(104, "method", "post");
            // Posts to the check's run route. The antiforgery token below is included in the form.
            __builder.AddAttribute(105, "action", $"/syntetiske-tjek/{Id}/koer");
            __builder.OpenComponent<AntiforgeryToken>(106);
            __builder.CloseComponent();
            __builder.AddMarkupContent(107, "<button type=\"submit\" class=\"button\">Kør nu</button>");
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.AddMarkupContent(108, "\n\n");

        __builder.OpenElement(109, "section");
        __builder.AddAttribute(110, "class", "panel");
        __builder.AddMarkupContent(111, "<h2>Fund</h2>\n    ");
        // Active findings loaded earlier. The component shows the given empty text when the list
        // has none.
        __builder.OpenComponent<ServerFindingList>(112);
        __builder.AddComponentParameter(113, "Findings", _findings);
        __builder.AddComponentParameter(114, "Empty", "Ingen aktive fund.");
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.AddMarkupContent(115, "\n\n");

        __builder.OpenElement(116, "section");
        __builder.AddAttribute(117, "class", "panel");
        __builder.AddMarkupContent(118, "<h2>Svartid (seneste døgn)</h2>\n    ");
        // Receives only the successful runs from the last day.
        __builder.OpenComponent<Sparkline>(119);
        __builder.AddComponentParameter(120, "Points", _durations);
        __builder.AddComponentParameter(121, "Label", "Svartid");
        __builder.AddComponentParameter(122, "Unit", " ms");
        __builder.CloseComponent();
        __builder.AddMarkupContent(123, "\n    ");
        __builder.AddMarkupContent(124, "<h3>Seneste kørsler</h3>");
        if (_results.Count == 0)
        {
            __builder.AddMarkupContent(125, "<p class=\"muted\">Ingen.</p>");
        }
        else
        {
            __builder.OpenElement(126, "table");
            __builder.AddMarkupContent(127, "<thead><tr><th>Tidspunkt</th><th>Resultat</th><th class=\"num\">Varighed</th><th>Besked</th></tr></thead>\n            ");
            __builder.OpenElement(128, "tbody");
            // One row per loaded result, at most 50, in the repository's order.
            foreach (var result in _results)
            {
                __builder.OpenElement(129, "tr");
                __builder.OpenElement(130, "td");
                __builder.AddAttribute(131, "class", "nowrap");
                __builder.AddContent(132, Display.Time(result.RunAt));
                __builder.CloseElement();
                __builder.AddMarkupContent(133, "\n                        ");
                __builder.OpenElement(134, "td");
                if (result.Success)
                {
                    __builder.AddMarkupContent(135, "<span class=\"badge sev-ok\">OK</span>");
                }
                else
                {
                    __builder.AddMarkupContent(136, "<span class=\"badge sev-high\">Fejl</span>");
                }
                __builder.CloseElement();
                __builder.AddMarkupContent(137, "\n                        ");
                __builder.OpenElement(138, "td");
                __builder.AddAttribute(139, "class", "num");
                __builder.AddContent(140, Display.Number(result.DurationMs, 0));
                __builder.AddContent(141, " ms");
                __builder.CloseElement();
                __builder.AddMarkupContent(142, "\n                        ");
                __builder.OpenElement(143, "td");
                __builder.AddAttribute(144, "class", "small");
                __builder.AddContent(145, result.Message);
                __builder.CloseElement();
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.AddMarkupContent(146, "\n\n");

        __builder.OpenElement(147, "section");
        __builder.AddAttribute(148, "class", "panel");
        // Gives the settings panel an anchor at #ret.
        __builder.AddAttribute(149, "id", "ret");
        __builder.AddMarkupContent(150, "<h2>Indstillinger</h2>");
        if (_mayChange)
        {
            __builder.OpenElement(151, "details");
            // The section opens automatically when an error message is present, so the form is
            // visible again.
            __builder.AddAttribute(152, "open", !string.IsNullOrEmpty(Fejl));
            __builder.AddMarkupContent(153, "<summary>Ret tjekket</summary>\n            ");
            __builder.OpenComponent<CheckForm>(154);
            __builder.AddComponentParameter(155, "Action", $"/syntetiske-tjek/{Id}/ret");
            __builder.AddComponentParameter(156, "Check", _check);
            __builder.AddComponentParameter(157, "Servers", _servers);
            __builder.AddComponentParameter(158, "SubmitText", "Gem");
            __builder.CloseComponent();
            __builder.CloseElement();
            __builder.AddMarkupContent(159, "\n        ");
            __builder.OpenElement(160, "div");
            __builder.AddAttribute(161, "class", "report-links");
            __builder.OpenElement(162, "form");
            __builder.AddAttribute(163, "method", "post");
            __builder.AddAttribute(164, "action", $"/syntetiske-tjek/{Id}/pause");
            __builder.OpenComponent<AntiforgeryToken>(165);
            __builder.CloseComponent();
            __builder.AddMarkupContent(166, "\n                ");
            __builder.OpenElement(167, "input");
            __builder.AddAttribute(168, "type", "hidden");
            __builder.AddAttribute(169, "name", "paused");
            // The hidden value is the opposite of the current state, so a single button toggles
            // pausing. A paused check posts false to resume, and an active check posts true to
            // pause.
            __builder.AddAttribute(170, "value", _check.Paused ? "false" : "true");
            __builder.CloseElement();
            __builder.AddMarkupContent(171, "\n                ");
            __builder.OpenElement(172, "button");
            __builder.AddAttribute(173, "type", "submit");
            __builder.AddAttribute(174, "class", "button secondary");
            __builder.AddContent(175, _check.Paused ? "Genoptag tjekket" : "Sæt på pause");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(176, "\n            ");
            // Separate form that posts the removal of the check to its own route.
            __builder.OpenElement(177, "form");
            __builder.AddAttribute(178, "method", "post");
            __builder.AddAttribute(179, "action", $"/syntetiske-tjek/{Id}/fjern");
            __builder.OpenComponent<AntiforgeryToken>(180);
            __builder.CloseComponent();
            __builder.AddMarkupContent(181, "<button type=\"submit\" class=\"button danger\">Fjern tjekket</button>");
            __builder.CloseElement();
            __builder.CloseElement();
        }
        // The creation and change footer is shown to every viewer, with an author only where one
        // is stored.
        __builder.OpenElement(182, "p");
        __builder.AddAttribute(183, "class", "muted");
        __builder.AddContent(184, "Oprettet ");
        __builder.AddContent(185, Display.Time(_check.CreatedAt));
        __builder.AddContent(186, _check.CreatedBy is null ? string.Empty : " af " + _check.CreatedBy);
        __builder.AddMarkupContent(187, " · senest ændret ");
        __builder.AddContent(188, Display.Time(_check.UpdatedAt));
        __builder.AddContent(189, _check.UpdatedBy is null ? string.Empty : " af " + _check.UpdatedBy);
        // The password note appears only for Sql checks that use SqlLogin authentication. It
        // reports whether a secret is stored.
        __builder.AddContent(190, _check.Kind == "Sql" && _settings.Authentication == "SqlLogin"
            ? _check.HasSecret ? " · adgangskode gemt krypteret til agenten" : " · ingen adgangskode"
            : string.Empty);
        __builder.AddContent(191, ".");
        __builder.CloseElement();
        __builder.CloseElement();
    }
}
