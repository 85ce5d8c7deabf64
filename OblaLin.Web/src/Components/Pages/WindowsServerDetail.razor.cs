/*
 * Shows the detail page for one monitored Windows server, and builds it in code with
 * RenderTreeBuilder rather than Razor markup. OnInitializedAsync runs first and fills the private
 * fields from InsightRepository. It loads the server row, then findings and rule states, one day
 * of CPU and free-memory samples, and the latest disk, service, task and event snapshots. It also
 * loads the day's events, the synthetic checks bound to this server, the newest connection test
 * and the grant script. BuildRenderTree only reads those fields. When the row is missing, loading
 * stops, the status becomes 404, and only a short not-found page renders.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Options;
using OblaLin.Core.Configuration;
using OblaLin.Core.Servers;
using OblaLin.Core.SyntheticChecks;
using OblaLin.Repository;
using OblaLin.Rules.Engine;
using OblaLin.Web.Components.Shared;

namespace OblaLin.Web.Components.Pages;

/// <summary>Siden for én Windows-server: fund, ressourcer, og hvor rettighederne står, eller mangler.</summary>
[Route("/servere/{Id:int}")]
public class WindowsServerDetail : ComponentBase
{
    /// <summary>
    /// Every list field starts as an empty collection rather than null. The render code can then
    /// count and enumerate them without null checks.
    /// </summary>
    private IReadOnlyList<StoredServerFinding> _findings = [];
    /// <summary>
    /// Holds the latest rule outcome per rule for this server. Render lists only the NotMeasurable
    /// and Error outcomes, under "Ikke målbart".
    /// </summary>
    private IReadOnlyList<StoredRuleState> _states = [];
    /// <summary>
    /// One point per performance sample from the last day that carries a CPU percentage. Samples
    /// without one are dropped, not plotted as zero.
    /// </summary>
    private IReadOnlyList<MetricPoint> _cpu = [];
    /// <summary>
    /// Free memory in the unit labelled GB, from AvailableMb divided by 1024. For example, 8192 MB
    /// becomes 8.
    /// </summary>
    private IReadOnlyList<MetricPoint> _memory = [];
    /// <summary>
    /// The latest disk snapshot, or null when none is stored. It feeds both the disk table and
    /// ForecastPeriod.
    /// </summary>
    private ServerDiskSnapshot? _disks;
    /// <summary>
    /// A null snapshot makes its section say "Ingen målinger endnu". This differs from a snapshot
    /// that is present but holds an empty list.
    /// </summary>
    private ServerServiceSnapshot? _services;
    private ServerTaskSnapshot? _tasks;
    /// <summary>
    /// Only supplies the footer about read method, ignored noise and coverage. When it is null the
    /// footer is left out, and the event table itself comes from _events.
    /// </summary>
    private ServerEventSnapshot? _eventSnapshot;
    /// <summary>
    /// Raw event rows for the last day. Render groups them by log, source and event id before
    /// display.
    /// </summary>
    private IReadOnlyList<StoredServerEvent> _events = [];
    /// <summary>
    /// Only the synthetic checks whose ServerId equals this page's Id. When it is empty, the whole
    /// synthetic-check section is left out.
    /// </summary>
    private IReadOnlyList<SyntheticCheckRow> _checks = [];
    /// <summary>
    /// The newest "ServerTest" agent request for this server. While it is unfinished, the page adds
    /// a two-second meta refresh.
    /// </summary>
    private AgentRequestRow? _test;
    /// <summary>
    /// The parsed result of _test. Render treats null as "nothing to show" and falls back to the
    /// test's status line and error.
    /// </summary>
    private WindowsServerTestResult? _testResult;
    /// <summary>
    /// Account, script text and note for the permission grant. A null Script makes the page show
    /// only Note.
    /// </summary>
    private (string Account, string? Script, string? Note) _grant;
    /// <summary>
    /// Controls every editing form on the page. It stays false when no HttpContext is cascaded.
    /// </summary>
    private bool _mayChange;

    /// <summary>
    /// Null means the lookup found no server, and BuildRenderTree then draws only the not-found
    /// page.
    /// </summary>
    private WindowsServerRow? _server;

    /// <summary>
    /// Bound from the route. The ":int" constraint means a non-numeric segment never reaches this
    /// component.
    /// </summary>
    [Parameter] public int Id { get; set; }
    /// <summary>
    /// Can be null, which is why the code checks it before setting the status code and before
    /// computing _mayChange.
    /// </summary>
    [CascadingParameter] private HttpContext? Http { get; set; }

    /// <summary>
    /// Error text from the query string. Render adds it with AddContent, so it is shown as encoded
    /// text, never as markup.
    /// </summary>
    [SupplyParameterFromQuery(Name = "fejl")] public string? Fejl { get; set; }
    /// <summary>
    /// These four flags show their notice only when the value is exactly 1. Any other value, or no
    /// value, shows nothing.
    /// </summary>
    [SupplyParameterFromQuery(Name = "tilfoejet")] public int? Tilfoejet { get; set; }
    [SupplyParameterFromQuery(Name = "gemt")] public int? Gemt { get; set; }
    [SupplyParameterFromQuery(Name = "pause")] public int? Pause { get; set; }
    [SupplyParameterFromQuery(Name = "genoptaget")] public int? Genoptaget { get; set; }

    [Inject] private IOptions<WebOptions> Options { get; set; } = default!;
    [Inject] private Display Display { get; set; } = default!;
    [Inject] private InsightRepository Repository { get; set; } = default!;

    /// <summary>Hvor langt bagud prognosen egentlig rækker.</summary>
    private string ForecastPeriod
    {
        get
        {
            // With no snapshot, the null-conditional gives a null count, the comparison with 0 is
            // false, and longest becomes 0. With several forecasts, the longest history wins.
            var longest = _disks?.Forecasts.Count > 0 ? _disks.Forecasts.Max(f => f.HistoryDays) : 0;
            // Forecasts with 13.6 and 5 history days give "de seneste 14 dage". A longest value
            // under 1, including the 0 above, gives the generic "de seneste dage".
            return longest >= 1 ? $"de seneste {Display.Number(Math.Round(longest), 0)} dage" : "de seneste dage";
        }
    }

    protected override async Task OnInitializedAsync()
    {
        // The server row is loaded before anything else, because every other query and the
        // not-found decision depend on it.
        _server = await Repository.GetWindowsServerAsync(Id);
        if (_server is null)
        {
            // Without an HttpContext the status code cannot be set. The not-found page still
            // renders.
            if (Http != null)
            {
                Http.Response.StatusCode = StatusCodes.Status404NotFound;
            }

            // Returning here leaves every other field at its initial empty or null value.
            return;
        }

        // One timestamp anchors both the performance window and the event window, so the two cover
        // the same 24 hours.
        var now = DateTimeOffset.UtcNow;
        // Asks for active findings under the scope string "Server" with this Id.
        _findings = await Repository.GetServerFindingsAsync("Server", Id, FindingStatus.Active, 500, 0);
        _states = await Repository.GetServerRuleStatesAsync("Server", Id);

        // Performance samples from one day before now onward. CPU and memory are split out of this
        // one result.
        var performance = await Repository.GetServerPerformanceAsync(Id, now.AddDays(-1));
        // The null filter means the null-forgiving Value below cannot throw.
        _cpu = performance.Where(p => p.CpuPercent != null)
            .Select(p => new MetricPoint(p.SampledAt, p.CpuPercent!.Value)).ToList();
        _memory = performance.Where(p => p.AvailableMb != null)
            .Select(p => new MetricPoint(p.SampledAt, p.AvailableMb!.Value / 1024)).ToList();

        // Each snapshot type is read by its own string key. "disks", "services", "tasks" and
        // "events" must match the keys the snapshots are stored under.
        _disks = await Repository.ServerSnapshotAsync<ServerDiskSnapshot>(Id, "disks", default);
        _services = await Repository.ServerSnapshotAsync<ServerServiceSnapshot>(Id, "services", default);
        _tasks = await Repository.ServerSnapshotAsync<ServerTaskSnapshot>(Id, "tasks", default);
        _eventSnapshot = await Repository.ServerSnapshotAsync<ServerEventSnapshot>(Id, "events", default);
        // Uses the same one-day window as the performance query, ending at the shared now.
        _events = await Repository.GetServerEventsAsync(Id, now.AddDays(-1), now, 500);

        // Fetches all synthetic checks and filters in memory on ServerId.
        var checks = await Repository.GetSyntheticChecksAsync();
        _checks = checks.Where(c => c.ServerId == Id).ToList();

        _test = await Repository.GetLatestServerRequestAsync("ServerTest", Id);
        // _test?.Result passes null when no test exists. Whatever the deserializer returns for it
        // is what render checks.
        _testResult = AgentRequestJson.Deserialize<WindowsServerTestResult>(_test?.Result);
        // Builds the grant script text from the repository and the loaded server row. It is not
        // cancellable here.
        _grant = await ServerSetup.GrantScriptAsync(Repository, _server, CancellationToken.None);
        // Editing needs both an HttpContext and a yes from InstanceSetup.MayChange for the current
        // user and the web options.
        _mayChange = Http != null && InstanceSetup.MayChange(Http.User, Options.Value);
    }

    /// <summary>
    /// The sequence numbers are literal constants tied to each call site, and Blazor diffs by them.
    /// Calls inside loops reuse the same numbers on every pass. A new call needs its own number
    /// that keeps source order, or diffing can mismatch frames.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Not-found branch. It uses its own sequence range and returns before any section is
        // opened.
        if (_server is null)
        {
            builder.OpenComponent<PageTitle>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "Ukendt server · OblaLin Pro")));
            builder.CloseComponent();
            builder.AddMarkupContent(3, "\n    ");
            builder.AddMarkupContent(4, "<h1>Serveren findes ikke</h1>\n    ");
            builder.OpenElement(5, "p");
            builder.OpenElement(6, "a");
            builder.AddAttribute(7, "href", "/servere");
            builder.AddContent(8, "Tilbage til Windows-servere");
            builder.CloseElement();
            builder.CloseElement();
            return;
        }

        // Copies the field into a local that the compiler knows is non-null. The title lambda and
        // later code use it without null checks.
        var server = _server;

        // The browser title is the server name followed by the fixed section and product suffix.
        builder.OpenComponent<PageTitle>(9);
        builder.AddAttribute(10, "ChildContent", (RenderFragment)(title =>
        {
            title.AddContent(11, server.Name);
            title.AddMarkupContent(12, " · Windows-servere · OblaLin Pro");
        }));
        builder.CloseComponent();

        // While the newest test is still running, the page reloads every 2 seconds. Each reload
        // runs OnInitializedAsync again and picks up the new state. Once IsFinished is true, the
        // meta tag is no longer emitted and reloading stops.
        if (_test is { IsFinished: false })
        {
            builder.OpenComponent<HeadContent>(13);
            builder.AddAttribute(14, "ChildContent", (RenderFragment)(head => head.AddMarkupContent(15, "<meta http-equiv=\"refresh\" content=\"2\">")));
            builder.CloseComponent();
        }

        // Breadcrumb back to the server list, ending with this server's name.
        builder.OpenElement(16, "p");
        builder.AddAttribute(17, "class", "crumbs");
        builder.OpenElement(18, "a");
        builder.AddAttribute(19, "href", "/servere");
        builder.AddContent(20, "Windows-servere");
        builder.CloseElement();
        builder.AddMarkupContent(21, " › ");
        builder.AddContent(22, server.Name);
        builder.CloseElement();
        builder.AddMarkupContent(23, "\n");
        builder.OpenElement(24, "h1");
        builder.AddContent(25, server.Name);
        builder.CloseElement();
        builder.AddMarkupContent(26, "\n");

        // The lead line is built from required parts first: host, role and status. Optional parts
        // are each prefixed with " · " and appear only when their value exists.
        builder.OpenElement(27, "p");
        builder.AddAttribute(28, "class", "lead");
        builder.OpenElement(29, "span");
        builder.AddAttribute(30, "class", "mono");
        builder.AddContent(31, server.Host);
        builder.CloseElement();
        builder.AddMarkupContent(32, " · ");
        builder.AddContent(33, ServerRoles.Display(server.Role));
        // A SQL host gets a suffix saying the server comes from the SQL Server instances.
        // Otherwise an empty string is added.
        builder.AddContent(34, server.IsSqlHost ? " (fra SQL Server-instanserne)" : string.Empty);
        builder.AddMarkupContent(35, " ·\n    ");
        // ServerStatus receives the whole row and decides the status text itself.
        builder.OpenComponent<ServerStatus>(36);
        builder.AddComponentParameter(37, "Server", server);
        builder.CloseComponent();
        if (server.OperatingSystem is { } operatingSystem)
        {
            builder.AddMarkupContent(38, " · ");
            builder.AddContent(39, operatingSystem);
        }
        if (server.LastBootUpTime is { } bootedAt)
        {
            builder.AddMarkupContent(40, " · startet ");
            // Boot time and error time both go through Display.Time, so all times on the page
            // share one format.
            builder.AddContent(41, Display.Time(bootedAt));
        }
        if (server.Protocol is { } protocol)
        {
            builder.AddMarkupContent(42, " · læses over ");
            builder.AddContent(43, protocol);
        }
        builder.CloseElement();

        // The success notices are fixed markup. Several can show at once when several flags are
        // set.
        if (Tilfoejet == 1)
        {
            builder.AddMarkupContent(44, "<p class=\"notice ok\" role=\"status\">Serveren er tilføjet. Agenten tester nu forbindelsen og rettighederne; resultatet vises under Rettigheder om et øjeblik.</p>");
        }
        if (Gemt == 1)
        {
            builder.AddMarkupContent(45, "<p class=\"notice ok\" role=\"status\">Indstillingerne er gemt. Agenten bruger dem fra næste runde (inden for et minut).</p>");
        }
        if (Pause == 1)
        {
            builder.AddMarkupContent(46, "<p class=\"notice ok\" role=\"status\">Overvågningen er sat på pause. Agenten stopper inden for et minut, og serverens fund løses; det indsamlede er bevaret.</p>");
        }
        if (Genoptaget == 1)
        {
            builder.AddMarkupContent(47, "<p class=\"notice ok\" role=\"status\">Overvågningen er genoptaget.</p>");
        }
        // An empty error string is treated like a missing one.
        if (!string.IsNullOrEmpty(Fejl))
        {
            builder.OpenElement(48, "p");
            builder.AddAttribute(49, "class", "notice bad");
            builder.AddAttribute(50, "role", "alert");
            builder.AddContent(51, Fejl);
            builder.CloseElement();
        }

        // The alert needs both an unreachable server and a stored error text. An unreachable
        // server without LastError shows no alert.
        if (!server.Reachable && server.LastError is { } lastError)
        {
            builder.OpenElement(52, "div");
            builder.AddAttribute(53, "class", "alert");
            builder.OpenElement(54, "strong");
            builder.AddMarkupContent(55, "Agenten kunne ikke læse serveren ");
            builder.AddContent(56, Display.Time(server.LastErrorAt));
            builder.AddContent(57, ".");
            builder.CloseElement();
            builder.OpenElement(58, "p");
            builder.AddContent(59, lastError);
            builder.CloseElement();
            builder.CloseElement();
        }

        // Fund
        builder.OpenElement(60, "section");
        builder.AddAttribute(61, "class", "panel");
        builder.AddMarkupContent(62, "<h2>Fund</h2>\n    ");
        // The list component gets the empty-state text as a parameter, so the wording lives here.
        builder.OpenComponent<ServerFindingList>(63);
        builder.AddComponentParameter(64, "Findings", _findings);
        builder.AddComponentParameter(65, "Empty", "Ingen aktive fund på serveren.");
        builder.CloseComponent();
        // NotMeasurable and Error outcomes are merged into one "not measurable" table. Each row
        // shows the rule id, title and stored reason.
        var notMeasurable = _states.Where(s => s.Outcome is RuleOutcome.NotMeasurable or RuleOutcome.Error).ToList();
        if (notMeasurable.Count > 0)
        {
            builder.AddMarkupContent(66, "<h3>Ikke målbart</h3>\n        ");
            builder.OpenElement(67, "table");
            builder.AddMarkupContent(68, "<thead><tr><th>Regel</th><th>Hvorfor</th></tr></thead>\n            ");
            builder.OpenElement(69, "tbody");
            foreach (var state in notMeasurable)
            {
                builder.OpenElement(70, "tr");
                builder.OpenElement(71, "td");
                builder.OpenElement(72, "span");
                builder.AddAttribute(73, "class", "mono");
                builder.AddContent(74, state.RuleId);
                builder.CloseElement();
                builder.AddContent(75, " ");
                builder.AddContent(76, state.RuleTitle);
                builder.CloseElement();
                builder.OpenElement(77, "td");
                builder.AddContent(78, state.Reason);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(79, "\n\n");

        // CPU og hukommelse
        builder.OpenElement(80, "section");
        builder.AddAttribute(81, "class", "panel");
        builder.AddMarkupContent(82, "<h2>CPU og hukommelse (seneste døgn)</h2>\n    ");
        // CPU is plotted against a fixed ceiling of 100 percent.
        builder.OpenComponent<Sparkline>(83);
        builder.AddComponentParameter(84, "Points", _cpu);
        builder.AddComponentParameter(85, "Label", "CPU");
        builder.AddComponentParameter(86, "Unit", " %");
        // The cast boxes a nullable double rather than an int, because parameters are passed as
        // object.
        builder.AddComponentParameter(87, "Max", (double?)100);
        builder.CloseComponent();
        builder.AddMarkupContent(88, "\n    ");
        // Memory has no Max, so its scale is left to the component, and it shows one decimal.
        builder.OpenComponent<Sparkline>(89);
        builder.AddComponentParameter(90, "Points", _memory);
        builder.AddComponentParameter(91, "Label", "Ledig hukommelse");
        builder.AddComponentParameter(92, "Unit", " GB");
        builder.AddComponentParameter(93, "Decimals", 1);
        builder.CloseComponent();
        // The hardware line shows only when total memory is known. Dividing by 1024d keeps
        // fractions: 12288 MB gives 12.
        if (server.TotalMemoryMb is { } totalMemoryMb)
        {
            builder.OpenElement(94, "p");
            builder.AddAttribute(95, "class", "muted");
            builder.AddContent(96, Display.Number(totalMemoryMb / 1024d, 1));
            builder.AddMarkupContent(97, " GB hukommelse · ");
            // A null processor count shows as a dash. Formatting uses the invariant culture, so
            // the digits do not depend on the server's culture.
            builder.AddContent(98, server.LogicalProcessors?.ToString(CultureInfo.InvariantCulture) ?? "–");
            builder.AddContent(99, " logiske processorer.");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(100, "\n\n");

        // Diske
        builder.OpenElement(101, "section");
        builder.AddAttribute(102, "class", "panel");
        builder.AddMarkupContent(103, "<h2>Diske</h2>");
        // A snapshot with no disks counts the same as no snapshot.
        if (_disks is null || _disks.Disks.Count == 0)
        {
            builder.AddMarkupContent(104, "<p class=\"muted\">Ingen målinger endnu.</p>");
        }
        else
        {
            builder.OpenElement(105, "table");
            builder.AddMarkupContent(106, "<thead><tr><th>Drev</th><th>Navn</th><th class=\"num\">Størrelse</th><th class=\"num\">Ledig</th><th class=\"num\">Ledig %</th><th>Prognose</th></tr></thead>\n            ");
            builder.OpenElement(107, "tbody");
            foreach (var disk in _disks.Disks)
            {
                // Each disk takes the first forecast whose Volume matches, ignoring case. With no
                // match the forecast cell shows "–".
                var forecast = _disks.Forecasts.FirstOrDefault(f => string.Equals(f.Volume, disk.Volume, StringComparison.OrdinalIgnoreCase));
                builder.OpenElement(108, "tr");
                builder.OpenElement(109, "td");
                builder.AddAttribute(110, "class", "mono");
                builder.AddContent(111, disk.Volume);
                builder.CloseElement();
                builder.AddMarkupContent(112, "\n                        ");
                builder.OpenElement(113, "td");
                builder.AddContent(114, disk.Label);
                builder.CloseElement();
                builder.AddMarkupContent(115, "\n                        ");
                builder.OpenElement(116, "td");
                builder.AddAttribute(117, "class", "num");
                builder.AddContent(118, ServerSetup.Size(disk.SizeGb));
                builder.CloseElement();
                builder.AddMarkupContent(119, "\n                        ");
                builder.OpenElement(120, "td");
                builder.AddAttribute(121, "class", "num");
                builder.AddContent(122, ServerSetup.Size(disk.FreeGb));
                builder.CloseElement();
                builder.AddMarkupContent(123, "\n                        ");
                builder.OpenElement(124, "td");
                // Free space under 10 percent adds "bad": 9.5 gives "num bad", and exactly 10
                // gives "num " with no warning class.
                builder.AddAttribute(125, "class", "num " + (disk.FreePercent < 10 ? "bad" : string.Empty));
                builder.AddContent(126, Display.Number(disk.FreePercent, 1));
                builder.AddContent(127, " %");
                builder.CloseElement();
                builder.AddMarkupContent(128, "\n                        ");
                builder.OpenElement(129, "td");
                // The lifted comparison is false when the forecast or DaysUntilFull is null, so
                // those cells stay muted. 30 days gives "bad" and 31 gives "muted".
                builder.AddAttribute(130, "class", forecast?.DaysUntilFull <= 30 ? "bad" : "muted");
                builder.AddContent(131, forecast?.Describe() ?? "–");
                // The daily growth rate is added only when a days-until-full value exists.
                if (forecast?.DaysUntilFull is not null)
                {
                    builder.OpenElement(132, "span");
                    builder.AddAttribute(133, "class", "small");
                    builder.AddContent(134, " (");
                    builder.AddContent(135, Display.Number(forecast.GrowthGbPerDay, 2));
                    builder.AddContent(136, " GB/dag)");
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(137, "\n        ");
            builder.OpenElement(138, "p");
            builder.AddAttribute(139, "class", "muted");
            // The footnote combines ForecastPeriod with the snapshot time. It reads correctly only
            // when at least one disk row rendered.
            builder.AddMarkupContent(140, "Prognosen er en ret linje gennem OblaLins egne målinger af ledig plads ");
            builder.AddContent(141, ForecastPeriod);
            builder.AddMarkupContent(142, ", siden drevet sidst skiftede størrelse. Svinger pladsen meget, gives ingen prognose. Målt ");
            // CapturedAt is a DateTimeOffset converted to UTC before Display.Time.
            builder.AddContent(143, Display.Time(_disks.CapturedAt.UtcDateTime));
            builder.AddContent(144, ".");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(145, "\n\n");

        // Tjenester
        builder.OpenElement(146, "section");
        builder.AddAttribute(147, "class", "panel");
        builder.AddMarkupContent(148, "<h2>Tjenester</h2>");
        if (_services is null)
        {
            builder.AddMarkupContent(149, "<p class=\"muted\">Ingen målinger endnu.</p>");
        }
        else
        {
            // Watched names come from the server's own settings, not from the snapshot. A name can
            // be listed even if no such service exists.
            var watched = server.Watched;
            // A service counts as stopped when its start is automatic and it is not running.
            // Watched services that are stopped but not automatic do not appear in this second
            // table.
            var stopped = _services.Services.Where(s => s.IsAutomatic && !s.IsRunning).ToList();
            if (watched.Count > 0)
            {
                builder.AddMarkupContent(150, "<h3>Overvågede tjenester</h3>\n            ");
                builder.OpenElement(151, "table");
                builder.AddMarkupContent(152, "<thead><tr><th>Tjeneste</th><th>Status</th><th>Start</th></tr></thead>\n                ");
                builder.OpenElement(153, "tbody");
                foreach (var name in watched)
                {
                    // A watched name matches either the service's Name or its DisplayName,
                    // ignoring case. The first match wins.
                    var service = _services.Services.FirstOrDefault(x =>
                        x.Name.Equals(name, StringComparison.OrdinalIgnoreCase) || x.DisplayName.Equals(name, StringComparison.OrdinalIgnoreCase));
                    builder.OpenElement(154, "tr");
                    builder.OpenElement(155, "td");
                    builder.AddContent(156, service?.DisplayName ?? name);
                    builder.AddContent(157, " ");
                    builder.OpenElement(158, "span");
                    builder.AddAttribute(159, "class", "mono small");
                    builder.AddContent(160, name);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(161, "\n                            ");
                    builder.OpenElement(162, "td");
                    // Three outcomes: no matching service gives a medium "Findes ikke" badge, a
                    // running service gives "Kører", and anything else gives a high-severity badge
                    // with the state text.
                    if (service is null)
                    {
                        builder.AddMarkupContent(163, "<span class=\"badge sev-medium\">Findes ikke</span>");
                    }
                    else if (service.IsRunning)
                    {
                        builder.AddMarkupContent(164, "<span class=\"badge sev-ok\">Kører</span>");
                    }
                    else
                    {
                        builder.OpenElement(165, "span");
                        builder.AddAttribute(166, "class", "badge sev-high");
                        builder.AddContent(167, ServerSetup.StateText(service.State));
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.AddMarkupContent(168, "\n                            ");
                    builder.OpenElement(169, "td");
                    // StartModeText is passed null when the watched service was not found.
                    builder.AddContent(170, ServerSetup.StartModeText(service?.StartMode));
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }
            // This heading always shows once a snapshot exists, with "Ingen." when nothing is
            // stopped.
            builder.AddMarkupContent(171, "<h3>Automatiske tjenester, der ikke kører</h3>");
            if (stopped.Count == 0)
            {
                builder.AddMarkupContent(172, "<p class=\"muted\">Ingen.</p>");
            }
            else
            {
                builder.OpenElement(173, "table");
                builder.AddMarkupContent(174, "<thead><tr><th>Tjeneste</th><th>Status</th><th class=\"num\">Afslutningskode</th></tr></thead>\n                ");
                builder.OpenElement(175, "tbody");
                foreach (var service in stopped)
                {
                    builder.OpenElement(176, "tr");
                    builder.OpenElement(177, "td");
                    builder.AddContent(178, service.DisplayName);
                    builder.AddContent(179, " ");
                    builder.OpenElement(180, "span");
                    builder.AddAttribute(181, "class", "mono small");
                    builder.AddContent(182, service.Name);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.OpenElement(183, "td");
                    builder.AddContent(184, ServerSetup.StateText(service.State));
                    builder.CloseElement();
                    builder.OpenElement(185, "td");
                    builder.AddAttribute(186, "class", "num");
                    builder.AddContent(187, service.ExitCode);
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(188, "\n            ");
                // The note about self-stopping services and ignoring them in the settings shows
                // only when the stopped table has rows.
                builder.AddMarkupContent(189, "<p class=\"muted\">Nogle automatiske tjenester stopper af sig selv (fx sppsvc og opdateringstjenester); dem giver OblaLin ikke fund for. Andre kan ignoreres under Indstillinger.</p>");
            }
            builder.OpenElement(190, "p");
            builder.AddAttribute(191, "class", "muted");
            // The total counts every service in the snapshot, not only watched or stopped ones.
            builder.AddContent(192, _services.Services.Count);
            builder.AddMarkupContent(193, " tjenester · målt ");
            builder.AddContent(194, Display.Time(_services.CapturedAt.UtcDateTime));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(195, "\n\n");

        // Hændelseslog
        builder.OpenElement(196, "section");
        builder.AddAttribute(197, "class", "panel");
        builder.AddMarkupContent(198, "<h2>Hændelseslog (seneste døgn)</h2>");
        // An empty event list shows the no-errors text, even when the event snapshot exists.
        if (_events.Count == 0)
        {
            builder.AddMarkupContent(199, "<p class=\"muted\">Ingen fejl eller kritiske hændelser det seneste døgn (ud over kendt støj).</p>");
        }
        else
        {
            builder.OpenElement(200, "table");
            builder.AddMarkupContent(201, "<thead><tr><th>Senest</th><th>Log</th><th>Kilde</th><th class=\"num\">Id</th><th>Slags</th><th class=\"num\">Antal</th><th>Eksempel</th></tr></thead>\n            ");
            builder.OpenElement(202, "tbody");
            // Rows are grouped by log, source and event id. The first row of a group supplies
            // time, level, category and sample, and the counts are summed. Rows (System, Disk, 7)
            // with counts 3 and 4 become one row with count 7. At most 50 groups show, in the
            // order the rows arrived.
            var groups = _events
                .GroupBy(e => (e.LogName, e.Source, e.EventId))
                .Select(g => (Event: g.First(), Count: g.Sum(x => x.Count)))
                .Take(50);
            foreach (var (serverEvent, count) in groups)
            {
                builder.OpenElement(203, "tr");
                builder.OpenElement(204, "td");
                builder.AddAttribute(205, "class", "nowrap");
                builder.AddContent(206, Display.Time(serverEvent.LastAt));
                builder.CloseElement();
                builder.AddMarkupContent(207, "\n                        ");
                builder.OpenElement(208, "td");
                builder.AddContent(209, serverEvent.LogName);
                builder.CloseElement();
                builder.AddMarkupContent(210, "\n                        ");
                builder.OpenElement(211, "td");
                builder.AddContent(212, serverEvent.Source);
                builder.CloseElement();
                builder.AddMarkupContent(213, "\n                        ");
                builder.OpenElement(214, "td");
                builder.AddAttribute(215, "class", "num");
                builder.AddContent(216, serverEvent.EventId);
                builder.CloseElement();
                builder.AddMarkupContent(217, "\n                        ");
                builder.OpenElement(218, "td");
                // A category that parses as ServerEventCategory gets its display text. Any other
                // string is shown as stored.
                builder.AddContent(219, Enum.TryParse<ServerEventCategory>(serverEvent.Category, out var category)
                    ? ServerEventAnalysis.Display(category)
                    : serverEvent.Category);
                // Level 1 adds " (kritisk)" after the category. Every other level adds nothing.
                builder.AddContent(220, serverEvent.Level == 1 ? " (kritisk)" : string.Empty);
                builder.CloseElement();
                builder.AddMarkupContent(221, "\n                        ");
                builder.OpenElement(222, "td");
                builder.AddAttribute(223, "class", "num");
                builder.AddContent(224, count);
                builder.CloseElement();
                builder.AddMarkupContent(225, "\n                        ");
                builder.OpenElement(226, "td");
                builder.AddAttribute(227, "class", "small");
                builder.AddContent(228, serverEvent.Sample);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        // This footer depends only on the event snapshot, so it can appear under either the table
        // or the empty text.
        if (_eventSnapshot is { } eventSnapshot)
        {
            builder.OpenElement(229, "p");
            builder.AddAttribute(230, "class", "muted");
            builder.AddMarkupContent(231, "Læst med ");
            builder.AddContent(232, eventSnapshot.Method);
            builder.AddMarkupContent(233, " · ");
            builder.AddContent(234, eventSnapshot.Ignored);
            builder.AddMarkupContent(235, " hændelser sorteret fra som kendt støj ved seneste indsamling");
            // Coverage, when present, is appended with the usual separator.
            builder.AddContent(236, eventSnapshot.Coverage is { } eventCoverage ? " · " + eventCoverage : string.Empty);
            builder.AddContent(237, ".");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(238, "\n\n");

        // Planlagte opgaver
        builder.OpenElement(239, "section");
        builder.AddAttribute(240, "class", "panel");
        builder.AddMarkupContent(241, "<h2>Planlagte opgaver</h2>");
        // Three cases: no snapshot, a snapshot with no monitored tasks (which still reports how
        // many were visible), or the full table.
        if (_tasks is null)
        {
            builder.AddMarkupContent(242, "<p class=\"muted\">Ingen målinger endnu.</p>");
        }
        else if (_tasks.Tasks.Count == 0)
        {
            builder.OpenElement(243, "p");
            builder.AddAttribute(244, "class", "muted");
            builder.AddMarkupContent(245, "Ingen overvågede opgaver (");
            builder.AddContent(246, _tasks.Visible);
            builder.AddMarkupContent(247, " synlige i alt; Microsofts egne under \\Microsoft\\ overvåges ikke).");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(248, "table");
            builder.AddMarkupContent(249, "<thead><tr><th>Opgave</th><th>Status</th><th>Seneste kørsel</th><th>Resultat</th><th>Næste kørsel</th></tr></thead>\n            ");
            builder.OpenElement(250, "tbody");
            foreach (var task in _tasks.Tasks)
            {
                builder.OpenElement(251, "tr");
                builder.OpenElement(252, "td");
                builder.AddAttribute(253, "class", "mono");
                builder.AddContent(254, task.FullName);
                builder.CloseElement();
                builder.AddMarkupContent(255, "\n                        ");
                builder.OpenElement(256, "td");
                builder.AddContent(257, task.State);
                builder.CloseElement();
                builder.AddMarkupContent(258, "\n                        ");
                builder.OpenElement(259, "td");
                // A task with no last or next run passes null to Display.Time.
                builder.AddContent(260, Display.Time(task.LastRunTime?.UtcDateTime));
                builder.CloseElement();
                builder.AddMarkupContent(261, "\n                        ");
                builder.OpenElement(262, "td");
                // TaskResults.IsFailure marks the result cell "bad". A null result shows a dash.
                builder.AddAttribute(263, "class", TaskResults.IsFailure(task.LastTaskResult) ? "bad" : string.Empty);
                builder.AddContent(264, task.LastTaskResult is { } lastResult ? TaskResults.Describe(lastResult) : "–");
                builder.CloseElement();
                builder.AddMarkupContent(265, "\n                        ");
                builder.OpenElement(266, "td");
                builder.AddContent(267, Display.Time(task.NextRunTime?.UtcDateTime));
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(268, "\n        ");
            builder.OpenElement(269, "p");
            builder.AddAttribute(270, "class", "muted");
            builder.AddContent(271, _tasks.Tasks.Count);
            builder.AddMarkupContent(272, " overvåget af ");
            builder.AddContent(273, _tasks.Visible);
            builder.AddContent(274, " synlige opgaver");
            builder.AddContent(275, _tasks.Coverage is { } taskCoverage ? " · " + taskCoverage : string.Empty);
            builder.AddContent(276, ".");
            builder.CloseElement();
        }
        builder.CloseElement();

        // Syntetiske tjek
        if (_checks.Count > 0)
        {
            // The section is only built when at least one check belongs to this server, so no
            // empty panel appears.
            builder.OpenElement(277, "section");
            builder.AddAttribute(278, "class", "panel");
            builder.AddMarkupContent(279, "<h2>Syntetiske tjek på serveren</h2>\n        ");
            builder.OpenElement(280, "ul");
            foreach (var check in _checks)
            {
                builder.OpenElement(281, "li");
                builder.OpenElement(282, "a");
                // Each check links to its own page, built by ServerSetup.CheckPage from the check
                // id.
                builder.AddAttribute(283, "href", ServerSetup.CheckPage(check.CheckId));
                builder.AddContent(284, check.Name);
                builder.CloseElement();
                builder.AddMarkupContent(285, " · ");
                builder.AddContent(286, SyntheticCheckKind.Display(check.Kind));
                builder.AddMarkupContent(287, " · ");
                // LastSuccess is three-way: true is "OK", false is "fejler", and null means the
                // check has not run yet.
                builder.AddContent(288, check.LastSuccess switch
                {
                    true => "OK",
                    false => "fejler",
                    null => "ikke kørt endnu",
                });
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        // Rettigheder og forbindelse
        builder.OpenElement(289, "section");
        builder.AddAttribute(290, "class", "panel");
        // The "rettigheder" id lets links and notices jump straight to this section.
        builder.AddAttribute(291, "id", "rettigheder");
        builder.AddMarkupContent(292, "<h2>Rettigheder og forbindelse</h2>\n    ");
        builder.AddMarkupContent(293, "<p>Agenten læser serveren som sin egen konto og må aldrig være lokal administrator. Tabellen viser for hvert område, om agenten kan læse det, og ellers præcis hvorfor.</p>");
        // The per-area table needs area data on the server row. With none, only the intro text and
        // the test block show.
        if (server.Areas.Count > 0)
        {
            builder.OpenElement(294, "table");
            builder.AddMarkupContent(295, "<thead><tr><th>Område</th><th>Status</th><th>Kræver</th><th>Detaljer</th></tr></thead>\n            ");
            builder.OpenElement(296, "tbody");
            foreach (var area in server.Areas)
            {
                builder.OpenElement(297, "tr");
                builder.OpenElement(298, "td");
                builder.AddContent(299, ServerArea.Display(area.Area));
                builder.CloseElement();
                builder.AddMarkupContent(300, "\n                        ");
                builder.OpenElement(301, "td");
                // Each area gets one of two badges. Right and Detail below show what the area
                // needs and why it failed.
                if (area.Ok)
                {
                    builder.AddMarkupContent(302, "<span class=\"badge sev-ok\">Kan læses</span>");
                }
                else
                {
                    builder.AddMarkupContent(303, "<span class=\"badge sev-critical\">Ikke målbar</span>");
                }
                builder.CloseElement();
                builder.AddMarkupContent(304, "\n                        ");
                builder.OpenElement(305, "td");
                builder.AddAttribute(306, "class", "small");
                builder.AddContent(307, area.Right);
                builder.CloseElement();
                builder.AddMarkupContent(308, "\n                        ");
                builder.OpenElement(309, "td");
                builder.AddAttribute(310, "class", "small");
                builder.AddContent(311, area.Detail);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.AddMarkupContent(312, "<h3>Seneste test</h3>");
        // The latest-test block shows whether a test exists, its status, and either an error, a
        // failure or a result table.
        if (_test is null)
        {
            builder.AddMarkupContent(313, "<p class=\"muted\">Der er ikke testet endnu.</p>");
        }
        else
        {
            builder.OpenElement(314, "p");
            builder.AddAttribute(315, "class", "muted");
            // StatusText gets the current UTC time along with the request, next to when it was
            // requested and by whom.
            builder.AddContent(316, InstanceSetup.StatusText(_test, DateTime.UtcNow));
            builder.AddMarkupContent(317, " · bestilt ");
            builder.AddContent(318, Display.Time(_test.RequestedAt));
            builder.AddContent(319, _test.RequestedBy is { } requestedBy ? " af " + requestedBy : string.Empty);
            // The completion part appears only once CompletedAt is set.
            builder.AddContent(320, _test.CompletedAt is { } completedAt
                ? " · udført " + Display.Time(completedAt) + " af agenten"
                : string.Empty);
            builder.CloseElement();
            // A request-level error is shown separately from a result that reports the server as
            // unreachable. Both alerts can appear.
            if (_test.Error is { } testError)
            {
                builder.OpenElement(321, "div");
                builder.AddAttribute(322, "class", "alert");
                builder.AddMarkupContent(323, "<strong>Testen kunne ikke udføres.</strong>");
                builder.OpenElement(324, "p");
                builder.AddContent(325, testError);
                builder.CloseElement();
                builder.CloseElement();
            }
            // An unreachable result shows its error and an optional hint. A reachable one shows
            // the evidence table, notes and missing areas.
            if (_testResult is { Reachable: false } failed)
            {
                builder.OpenElement(326, "div");
                builder.AddAttribute(327, "class", "alert");
                builder.AddMarkupContent(328, "<strong>Agenten kunne ikke læse serveren.</strong>");
                builder.OpenElement(329, "p");
                builder.AddContent(330, failed.Error);
                builder.CloseElement();
                if (failed.Hint is { } hint)
                {
                    builder.OpenElement(331, "p");
                    builder.AddContent(332, hint);
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            else if (_testResult is { } result)
            {
                builder.OpenElement(333, "table");
                builder.AddAttribute(334, "class", "evidence");
                builder.OpenElement(335, "tr");
                builder.AddMarkupContent(336, "<th>Forbundet med</th>");
                builder.OpenElement(337, "td");
                builder.AddContent(338, result.Protocol);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(339, "\n                ");
                builder.OpenElement(340, "tr");
                builder.AddMarkupContent(341, "<th>Agentens konto</th>");
                builder.OpenElement(342, "td");
                builder.AddAttribute(343, "class", "mono");
                builder.AddContent(344, result.Account);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(345, "\n                ");
                builder.OpenElement(346, "tr");
                builder.AddMarkupContent(347, "<th>Styresystem</th>");
                builder.OpenElement(348, "td");
                builder.AddContent(349, result.OperatingSystem);
                builder.AddContent(350, " ");
                builder.AddContent(351, result.Version);
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                // Each note from the test renders as its own warning paragraph.
                foreach (var note in result.Notes)
                {
                    builder.OpenElement(352, "p");
                    builder.AddAttribute(353, "class", "alert warn");
                    builder.AddContent(354, note);
                    builder.CloseElement();
                }
                // An empty Missing sequence means every area is readable. Otherwise the count
                // picks singular or plural: 1 gives "område" and 3 gives "områder".
                if (!result.Missing.Any())
                {
                    builder.AddMarkupContent(355, "<p class=\"notice ok\">Agenten kan læse alle områder.</p>");
                }
                else
                {
                    var missing = result.Missing.Count();
                    builder.OpenElement(356, "div");
                    builder.AddAttribute(357, "class", "alert");
                    builder.OpenElement(358, "strong");
                    builder.AddContent(359, "Agenten mangler adgang til ");
                    builder.AddContent(360, missing);
                    builder.AddContent(361, " ");
                    builder.AddContent(362, missing == 1 ? "område" : "områder");
                    builder.AddContent(363, ".");
                    builder.CloseElement();
                    builder.AddMarkupContent(364, " Kør scriptet nedenfor som administrator på serveren, og test igen.");
                    builder.CloseElement();
                }
            }
        }

        // The test button appears only for users who may change settings. It posts to the server's
        // test route.
        if (_mayChange)
        {
            builder.OpenElement(365, "form");
            builder.AddAttribute(366, "method", "post");
            builder.AddAttribute(367, "action", $"/servere/{Id}/test");
            // AntiforgeryToken emits the hidden token field that ASP.NET Core checks on form
            // posts. Each form on the page includes one.
            builder.OpenComponent<AntiforgeryToken>(368);
            builder.CloseComponent();
            builder.AddMarkupContent(369, "<button type=\"submit\" class=\"button\">Test forbindelsen</button>");
            builder.CloseElement();
        }

        builder.AddMarkupContent(370, "<h3>Script, der giver rettighederne</h3>\n    ");
        builder.OpenElement(371, "p");
        builder.AddMarkupContent(372, "Kør det som administrator på ");
        builder.OpenElement(373, "span");
        builder.AddAttribute(374, "class", "mono");
        builder.AddContent(375, server.Host);
        builder.CloseElement();
        builder.AddMarkupContent(376, " – først med ");
        builder.AddMarkupContent(377, "<code>-WhatIf</code>, der viser, hvad det vil gøre, uden at ændre noget, og gerne først på en server, der ikke er i produktion. Det giver agentens konto læseadgang (Performance Monitor Users, Event Log Readers, Distributed COM Users, WMI Enable Account og Remote Enable på root\\cimv2 og TaskScheduler, læseret på Service Control Manager) og intet andet, og det gemmer de oprindelige indstillinger, før det ændrer noget. OblaLin kører det aldrig selv.");
        builder.CloseElement();
        builder.AddMarkupContent(378, "\n    ");
        builder.AddMarkupContent(379, "<ul class=\"small\"><li><code>-WinRM</code> giver også kontoen læseadgang til WinRM, så WMI kan læses over WinRM; uden den bruger agenten DCOM.</li>\n        <li><code>-EnableFirewall -AgentAddress &lt;ip&gt;</code> opretter scriptets egne firewallregler (\"OblaLin Agent: …\") kun for agentens adresse. Windows' egne regler røres ikke.</li>\n        <li><code>-Remove</code> fjerner præcis det, scriptet selv har tilføjet. Rettigheder, kontoen havde i forvejen, bevares.</li></ul>");
        // With a script, the page shows the account, a download link, an optional note, and the
        // script in a collapsible block. Without one, it shows only the note.
        if (_grant.Script is { } script)
        {
            builder.OpenElement(380, "p");
            builder.AddContent(381, "Konto: ");
            builder.OpenElement(382, "span");
            builder.AddAttribute(383, "class", "mono");
            builder.AddContent(384, _grant.Account);
            builder.CloseElement();
            builder.AddMarkupContent(385, " · ");
            builder.OpenElement(386, "a");
            // The download link uses the same Id as the page, so the file belongs to this server.
            builder.AddAttribute(387, "href", $"/servere/{Id}/grant-windows-server.ps1");
            builder.AddContent(388, "Hent som fil");
            builder.CloseElement();
            builder.CloseElement();
            if (_grant.Note is { } grantNote)
            {
                builder.OpenElement(389, "p");
                builder.AddAttribute(390, "class", "muted");
                builder.AddContent(391, grantNote);
                builder.CloseElement();
            }
            builder.OpenElement(392, "details");
            builder.AddMarkupContent(393, "<summary>Vis scriptet</summary>\n            ");
            builder.OpenElement(394, "div");
            builder.AddAttribute(395, "class", "script");
            // The copy button's data-copy value must match the pre element's id, "grant-script",
            // for the copy target to resolve.
            builder.AddMarkupContent(396, "<button type=\"button\" class=\"copy\" data-copy=\"grant-script\">Kopiér</button>\n                ");
            builder.OpenElement(397, "pre");
            builder.AddAttribute(398, "id", "grant-script");
            builder.AddContent(399, script);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            // With no script, Note is the only explanation shown and may be null.
            builder.OpenElement(400, "p");
            builder.AddAttribute(401, "class", "muted");
            builder.AddContent(402, _grant.Note);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(403, "\n\n");

        // Indstillinger
        builder.OpenElement(404, "section");
        builder.AddAttribute(405, "class", "panel");
        builder.AddAttribute(406, "id", "indstillinger");
        builder.AddMarkupContent(407, "<h2>Indstillinger</h2>");
        // Users who may change settings get forms. Everyone else gets a read-only table of the
        // same settings.
        if (_mayChange)
        {
            builder.OpenElement(408, "form");
            builder.AddAttribute(409, "method", "post");
            builder.AddAttribute(410, "action", $"/servere/{Id}/indstillinger");
            builder.AddAttribute(411, "class", "support-form");
            builder.OpenComponent<AntiforgeryToken>(412);
            builder.CloseComponent();
            builder.AddMarkupContent(413, "\n            ");
            builder.OpenElement(414, "label");
            builder.AddMarkupContent(415, "Rolle\n                ");
            builder.OpenElement(416, "select");
            builder.AddAttribute(417, "name", "role");
            // One option per role. Blazor leaves out the selected attribute when the bool is
            // false, so only the current role is marked.
            foreach (var role in ServerRoles.All)
            {
                builder.OpenElement(418, "option");
                builder.AddAttribute(419, "value", role);
                builder.AddAttribute(420, "selected", role == server.Role);
                builder.AddContent(421, ServerRoles.Display(role));
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(422, "\n            ");
            builder.OpenElement(423, "label");
            builder.AddMarkupContent(424, "Tjenester der skal køre (adskilt med komma; fund hvis de ikke kører, uanset starttype) ");
            builder.OpenElement(425, "input");
            builder.AddAttribute(426, "name", "watched");
            builder.AddAttribute(427, "maxlength", "4000");
            // Watched and ignored names are joined with ", " for editing. The 4000 maxlength
            // limits only what the browser lets the user type.
            builder.AddAttribute(428, "value", string.Join(", ", server.Watched));
            builder.AddAttribute(429, "placeholder", "AOS60$01, W3SVC");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(430, "\n            ");
            builder.OpenElement(431, "label");
            builder.AddMarkupContent(432, "Tjenester der må være stoppet (ignoreres; navn eller præfiks*) ");
            builder.OpenElement(433, "input");
            builder.AddAttribute(434, "name", "ignored");
            builder.AddAttribute(435, "maxlength", "4000");
            builder.AddAttribute(436, "value", string.Join(", ", server.Ignored));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(437, "\n            ");
            builder.AddMarkupContent(438, "<button type=\"submit\" class=\"button\">Gem</button>");
            builder.CloseElement();
            builder.AddMarkupContent(439, "\n        ");
            builder.OpenElement(440, "div");
            builder.AddAttribute(441, "class", "report-links");
            builder.OpenElement(442, "form");
            builder.AddAttribute(443, "method", "post");
            builder.AddAttribute(444, "action", $"/servere/{Id}/pause");
            builder.OpenComponent<AntiforgeryToken>(445);
            builder.CloseComponent();
            builder.AddMarkupContent(446, "\n                ");
            builder.OpenElement(447, "input");
            builder.AddAttribute(448, "type", "hidden");
            builder.AddAttribute(449, "name", "paused");
            // The hidden value is the opposite of the current state, so the same button pauses a
            // running server and resumes a paused one.
            builder.AddAttribute(450, "value", server.Paused ? "false" : "true");
            builder.CloseElement();
            builder.AddMarkupContent(451, "\n                ");
            builder.OpenElement(452, "button");
            builder.AddAttribute(453, "type", "submit");
            builder.AddAttribute(454, "class", "button secondary");
            builder.AddContent(455, server.Paused ? "Genoptag overvågningen" : "Sæt på pause");
            builder.CloseElement();
            builder.CloseElement();
            // Only servers not added through SQL instances can be removed here. SQL hosts get the
            // explanatory text instead.
            if (!server.IsSqlHost)
            {
                builder.OpenElement(456, "form");
                builder.AddAttribute(457, "method", "post");
                builder.AddAttribute(458, "action", $"/servere/{Id}/fjern");
                builder.OpenComponent<AntiforgeryToken>(459);
                builder.CloseComponent();
                builder.AddMarkupContent(460, "<button type=\"submit\" class=\"button danger\">Fjern serveren</button>");
                builder.CloseElement();
            }
            builder.CloseElement();
            if (server.IsSqlHost)
            {
                builder.AddMarkupContent(461, "<p class=\"muted\">Serveren er med, fordi en overvåget SQL Server-instans kører på den. Den forsvinder, når instansen fjernes under Servere og databaser, og kan sættes på pause her.</p>");
            }
        }
        else
        {
            // The read-only view shows a dash for empty lists and comma-joined names otherwise.
            builder.OpenElement(462, "table");
            builder.AddAttribute(463, "class", "evidence");
            builder.OpenElement(464, "tr");
            builder.AddMarkupContent(465, "<th>Tjenester der skal køre</th>");
            builder.OpenElement(466, "td");
            builder.AddContent(467, server.Watched.Count == 0 ? "–" : string.Join(", ", server.Watched));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(468, "\n            ");
            builder.OpenElement(469, "tr");
            builder.AddMarkupContent(470, "<th>Tjenester der ignoreres</th>");
            builder.OpenElement(471, "td");
            builder.AddContent(472, server.Ignored.Count == 0 ? "–" : string.Join(", ", server.Ignored));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
    }
}
