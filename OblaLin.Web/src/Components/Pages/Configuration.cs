/*
 * Renders a read-only page that shows how one instance is set up and what has changed in its
 * configuration, looked up by the route name. OnParametersSetAsync loads the instance overview,
 * then four stored snapshots keyed "server", "configuration", "trace-flags" and "instance-config",
 * then the change log for a window of days taken from the query string. The results are kept in
 * private fields, which BuildRenderTree only reads, so the markup always reflects the last load.
 * Each snapshot may be missing, and every section then falls back to a dash or a short notice
 * rather than failing. The non-default settings list is filtered once at load time, and the helper
 * Option formats single sp_configure values for the CPU and memory card.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using OblaLin.Core.Data;
using OblaLin.Repository;

namespace OblaLin.Web.Components.Pages;

/// <summary>
/// Hvordan en instans er sat op: instanskonto og IFI, CPU, hukommelse, max server memory, låst i hukommelsen
/// og indstillinger, der afviger fra standard, samt alle ændringer fra 1.0.5.
/// </summary>
[Route("/instanser/{Name}/konfiguration")]
public class Configuration : ComponentBase
{
    // Valgt via querystring (?dage=30). Et enkelt spørgsmål, ikke en
    // indstilling der gemmes, så det skal ikke ligge i databasen.
    [SupplyParameterFromQuery] public int? Dage { get; set; }
    /// <summary>
    /// Options from the configuration snapshot whose configured Value differs from ValueInUse, or
    /// whose ValueInUse differs from the known default, sorted case-insensitively by name. It
    /// starts empty so the settings table has something to count before any load.
    /// </summary>
    private IReadOnlyList<ConfigurationOption> _nonDefault = Array.Empty<ConfigurationOption>();
    /// <summary>
    /// Changes detected inside the chosen day window. The repository is asked for at most 500 rows,
    /// so a busy window can show fewer changes than actually exist.
    /// </summary>
    private IReadOnlyList<StoredConfigurationChange> _changes = Array.Empty<StoredConfigurationChange>();

    /// <summary>
    /// Route segment from "/instanser/{Name}/konfiguration". It is used for the lookup and, when no
    /// instance matches, echoed back in the not-found message.
    /// </summary>
    [Parameter] public string Name { get; set; } = string.Empty;
    [Inject] private Display Display { get; set; } = default!;
    [Inject] private InsightRepository Repository { get; set; } = default!;

    /// <summary>
    /// Each of these stays null when the repository has no matching instance or no snapshot of that
    /// kind. The render code checks every one of them before use.
    /// </summary>
    private InstanceOverview? _instance;
    private ServerSnapshot? _server;
    private ConfigurationSnapshot? _config;
    private TraceFlagSnapshot? _traceFlags;
    private InstanceConfigurationSnapshot? _setup;

    protected override async Task OnParametersSetAsync()
    {
        // Normalises the query value before anything uses it: a missing value becomes 90, ?dage=0
        // becomes 1 and ?dage=1000 becomes 366. Writing it back means the heading shows the
        // effective value, and Dage.Value is known to be non-null further down.
        Dage = Math.Clamp(Dage ?? 90, 1, 366);
        // Passing default means no cancellation token, so navigating away does not stop these
        // queries.
        _instance = await Repository.GetInstanceAsync(Name, default);
        if (_instance is null)
        {
            // The other fields keep whatever an earlier parameter set loaded. This is harmless,
            // because BuildRenderTree returns right after the not-found notice whenever _instance
            // is null.
            return;
        }

        var id = _instance.InstanceId;
        // The four snapshot reads run one after another, each keyed by the instance id and a kind
        // string, and each can come back null independently of the others.
        _server = await Repository.GetSnapshotAsync<ServerSnapshot>(id, "server", default);
        _config = await Repository.GetSnapshotAsync<ConfigurationSnapshot>(id, "configuration", default);
        _traceFlags = await Repository.GetSnapshotAsync<TraceFlagSnapshot>(id, "trace-flags", default);
        _setup = await Repository.GetSnapshotAsync<InstanceConfigurationSnapshot>(id, "instance-config", default);

        // Keeps an option if it is pending or if it is in use at something other than its default.
        // For example, Value 4 with ValueInUse 0 is kept as pending, and in-use 8 against a
        // default of 0 is kept. An option with no known default, where DefaultValue gives nothing
        // matching long, is kept only if it is pending.
        _nonDefault = (_config?.Options ?? Array.Empty<ConfigurationOption>())
            .Where(o => o.Value != o.ValueInUse
                        || (ConfigurationFingerprint.DefaultValue(o.Name) is long standard && standard != o.ValueInUse))
            .OrderBy(o => o.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // The window ends now in UTC and starts Dage days earlier; with Dage 30 it covers the last
        // 30 days up to this moment.
        var now = DateTimeOffset.UtcNow;
        _changes = await Repository.GetConfigurationChangesAsync(id, now.AddDays(-Dage.Value), now, 500, default);
    }

    /// <summary>
    /// Looks the setting up by name in the configuration snapshot and formats its ValueInUse, not
    /// its configured Value. It returns a dash when there is no snapshot or the name is not found,
    /// so the formatter only ever receives real numbers.
    /// </summary>
    private string Option(string name, Func<long, string> format)
    {
        var option = _config?.Find(name);
        return option is null ? "–" : format(option.ValueInUse);
    }

    /// <summary>
    /// Sequence numbers are fixed literals, and Blazor diffs renders by them. Each call site keeps
    /// its own constant, and loop bodies reuse the same numbers on every pass, which is the
    /// expected pattern. Computing the numbers, or moving one to another call site, would break the
    /// diffing.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Not-found branch. It uses sequence numbers 0–9 only and returns before the rest of the
        // page is built.
        if (_instance is null)
        {
            builder.OpenComponent<PageTitle>(0);
            // PageTitle receives its text as a ChildContent render fragment, so the title is built
            // inside the lambda's own builder.
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
                title.AddMarkupContent(2, "Ukendt instans · OblaLin Pro")));
            builder.CloseComponent();
            builder.AddMarkupContent(3, "\n    ");
            builder.AddMarkupContent(4, "<h1>Ukendt instans</h1>\n    ");
            builder.OpenElement(5, "p");
            builder.AddContent(6, "Der findes ingen instans med navnet ");
            builder.OpenElement(7, "strong");
            builder.AddContent(8, Name);
            builder.CloseElement();
            builder.AddContent(9, ".");
            builder.CloseElement();
            return;
        }

        builder.OpenComponent<PageTitle>(10);
        builder.AddAttribute(11, "ChildContent", (RenderFragment)(title =>
        {
            title.AddMarkupContent(12, "Konfiguration · ");
            // The null-forgiving operator is needed because the fragment runs later; _instance was
            // checked non-null above in this same render.
            title.AddContent(13, _instance!.Name);
            title.AddMarkupContent(14, " · OblaLin Pro");
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(15, "\n");
        builder.OpenElement(16, "p");
        builder.AddAttribute(17, "class", "crumbs");
        builder.AddMarkupContent(18, "<a href=\"/\">Instanser</a> / ");
        builder.OpenElement(19, "a");
        // Escaping keeps names that contain characters such as '/' or '\' inside a single path
        // segment of the instance link.
        builder.AddAttribute(20, "href", "/instanser/" + Uri.EscapeDataString(_instance.Name));
        builder.AddContent(21, _instance.Name);
        builder.CloseElement();
        builder.AddContent(22, " / Konfiguration");
        builder.CloseElement();
        builder.AddMarkupContent(23, "\n");
        builder.AddMarkupContent(24, "<h1>Konfiguration</h1>\n");
        builder.OpenElement(25, "p");
        builder.AddAttribute(26, "class", "lead");
        builder.AddMarkupContent(27, "Hvordan instansen er sat op, og hvad der er ændret. Opdateres hvert 15. minut");
        // AddContent HTML-encodes its text. The "last captured" part is added only when an
        // instance-config snapshot exists, and it is measured from its UTC capture time.
        builder.AddContent(28, _setup is null ? "" : ", senest " + Display.Ago(_setup.CapturedAt.UtcDateTime));
        builder.AddContent(29, ".");
        builder.CloseElement();
        // The notice appears only when both the instance-config and configuration snapshots are
        // missing. The cards below still render, filled with dashes.
        if (_setup is null && _config is null)
        {
            builder.AddMarkupContent(30, "<p class=\"muted\">Endnu ingen målinger. Konfigurationen læses første gang inden for 15 minutter efter opgradering til version 1.0.5.</p>");
        }

        builder.OpenElement(31, "div");
        builder.AddAttribute(32, "class", "grid2");

        builder.OpenElement(33, "section");
        builder.AddAttribute(34, "class", "card");
        builder.AddMarkupContent(35, "<div class=\"card-head\"><h2>Instans</h2></div>\n        ");
        builder.OpenElement(36, "table");
        builder.AddAttribute(37, "class", "kv");
        builder.OpenElement(38, "tbody");
        builder.OpenElement(39, "tr");
        builder.AddMarkupContent(40, "<th>Version</th>");
        builder.OpenElement(41, "td");
        // Shows the release name derived from the overview, followed by the raw version, level and
        // update level. The snapshot's version and level win over the overview's when a snapshot
        // exists.
        builder.AddContent(42, Display.Release(_instance.ProductVersion, _instance.EngineEdition));
        builder.AddContent(43, " (");
        builder.AddContent(44, _setup?.ProductVersion ?? _instance.ProductVersion);
        builder.AddContent(45, " ");
        builder.AddContent(46, _setup?.ProductLevel ?? _instance.ProductLevel);
        builder.AddContent(47, " ");
        // The update level always comes from the overview, because the snapshot supplies no value
        // for it here.
        builder.AddContent(48, _instance.ProductUpdateLevel);
        builder.AddContent(49, ")");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(50, "\n                ");
        builder.OpenElement(51, "tr");
        builder.AddMarkupContent(52, "<th>Edition</th>");
        builder.OpenElement(53, "td");
        builder.AddContent(54, _setup?.Edition ?? _instance.Edition);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(55, "\n                ");
        builder.OpenElement(56, "tr");
        builder.AddMarkupContent(57, "<th>Collation</th>");
        builder.OpenElement(58, "td");
        builder.AddAttribute(59, "class", "mono");
        builder.AddContent(60, _setup?.Collation ?? "–");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(61, "\n                ");
        builder.OpenElement(62, "tr");
        builder.AddMarkupContent(63, "<th>Standardmappe, data</th>");
        builder.OpenElement(64, "td");
        builder.AddAttribute(65, "class", "mono");
        builder.AddContent(66, _setup?.DefaultDataPath ?? "–");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(67, "\n                ");
        builder.OpenElement(68, "tr");
        builder.AddMarkupContent(69, "<th>Standardmappe, log</th>");
        builder.OpenElement(70, "td");
        builder.AddAttribute(71, "class", "mono");
        builder.AddContent(72, _setup?.DefaultLogPath ?? "–");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(73, "\n    ");
        builder.OpenElement(74, "section");
        builder.AddAttribute(75, "class", "card");
        builder.AddMarkupContent(76, "<div class=\"card-head\"><h2>CPU og hukommelse</h2></div>\n        ");
        builder.OpenElement(77, "table");
        builder.AddAttribute(78, "class", "kv");
        builder.OpenElement(79, "tbody");
        builder.OpenElement(80, "tr");
        builder.AddMarkupContent(81, "<th>Logiske CPU'er</th>");
        builder.OpenElement(82, "td");
        // LogicalCpuCount is read with plain ToString, so a null result comes only from a missing
        // snapshot. The next two values are nullable themselves and fall back to a dash on their
        // own.
        builder.AddContent(83, _server?.LogicalCpuCount.ToString() ?? "–");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(84, "\n                ");
        builder.OpenElement(85, "tr");
        builder.AddMarkupContent(86, "<th>Schedulers i brug</th>");
        builder.OpenElement(87, "td");
        builder.AddContent(88, _server?.VisibleOnlineSchedulers?.ToString() ?? "–");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(89, "\n                ");
        builder.OpenElement(90, "tr");
        builder.AddMarkupContent(91, "<th>NUMA-noder</th>");
        builder.OpenElement(92, "td");
        builder.AddContent(93, _server?.NumaNodeCount?.ToString() ?? "–");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(94, "\n                ");
        builder.OpenElement(95, "tr");
        builder.AddMarkupContent(96, "<th>Fysisk hukommelse</th>");
        builder.OpenElement(97, "td");
        // Converts MB to GB with one decimal: 16384 MB gives 16.0 GB.
        builder.AddContent(98, _server?.PhysicalMemoryMb is long physicalMb
            ? Display.Number(physicalMb / 1024d, 1) + " GB"
            : "–");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(99, "\n                ");
        builder.OpenElement(100, "tr");
        builder.AddMarkupContent(101, "<th>Virtuel maskine</th>");
        builder.OpenElement(102, "td");
        builder.AddContent(103, _server?.VirtualMachineType ?? "–");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(104, "\n                ");
        builder.OpenElement(105, "tr");
        builder.AddMarkupContent(106, "<th>max server memory</th>");
        builder.OpenElement(107, "td");
        // Values at or above int.MaxValue are shown as not set (unlimited); anything else is
        // converted to GB, so 28672 gives 28.0 GB.
        builder.AddContent(108, Option("max server memory (MB)", mb =>
            mb >= int.MaxValue ? "ikke sat (ubegrænset)" : Display.Number(mb / 1024d, 1) + " GB"));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(109, "\n                ");
        builder.OpenElement(110, "tr");
        builder.AddMarkupContent(111, "<th>min server memory</th>");
        builder.OpenElement(112, "td");
        builder.AddContent(113, Option("min server memory (MB)", mb => Display.Number(mb / 1024d, 1) + " GB"));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(114, "\n                ");
        builder.OpenElement(115, "tr");
        builder.AddMarkupContent(116, "<th>Lock Pages in Memory</th>");
        builder.OpenElement(117, "td");
        // Any value other than the three known models, including a missing snapshot, falls through
        // to the "cannot be read" text.
        builder.AddContent(118, _setup?.MemoryModel switch
        {
            "LOCK_PAGES" => "til",
            "LARGE_PAGES" => "til (large pages)",
            "CONVENTIONAL" => "fra",
            _ => "kan ikke aflæses på denne version",
        });
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(119, "\n                ");
        builder.OpenElement(120, "tr");
        builder.AddMarkupContent(121, "<th>Instant File Initialization</th>");
        builder.OpenElement(122, "td");
        // null covers two cases: the snapshot is missing, or the snapshot carries no value.
        builder.AddContent(123, _setup?.InstantFileInitialization switch
        {
            true => "til",
            false => "fra",
            null => "kan ikke aflæses på denne version",
        });
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(124, "\n                ");
        builder.OpenElement(125, "tr");
        builder.AddMarkupContent(126, "<th>MAXDOP</th>");
        builder.OpenElement(127, "td");
        // MAXDOP and the cost threshold are shown as the raw in-use numbers, with no unit.
        builder.AddContent(128, Option("max degree of parallelism", v => v.ToString()));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(129, "\n                ");
        builder.OpenElement(130, "tr");
        builder.AddMarkupContent(131, "<th>Cost threshold for parallelism</th>");
        builder.OpenElement(132, "td");
        builder.AddContent(133, Option("cost threshold for parallelism", v => v.ToString()));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(134, "\n\n");
        builder.OpenElement(135, "section");
        builder.AddAttribute(136, "class", "card");
        builder.AddMarkupContent(137, "<div class=\"card-head\"><h2>Tjenester</h2></div>");
        // The services table is built only when the snapshot exists and marks services as
        // available; otherwise a notice replaces it.
        if (_setup is null || !_setup.ServicesAvailable)
        {
            builder.AddMarkupContent(138, "<p class=\"muted\">Tjenester og deres konti kan kun aflæses fra SQL Server 2008 R2 SP1 (sys.dm_server_services).</p>");
        }
        else
        {
            builder.OpenElement(139, "table");
            builder.AddMarkupContent(140, "<thead><tr><th>Tjeneste</th><th>Konto</th><th>Start</th><th>Status</th><th>Instant File Initialization</th></tr></thead>\n            ");
            builder.OpenElement(141, "tbody");
            foreach (var service in _setup.Services)
            {
                builder.OpenElement(142, "tr");
                builder.OpenElement(143, "td");
                builder.AddContent(144, service.Name);
                builder.CloseElement();
                builder.OpenElement(145, "td");
                builder.AddAttribute(146, "class", "mono");
                builder.AddContent(147, service.Account);
                builder.CloseElement();
                builder.OpenElement(148, "td");
                builder.AddContent(149, service.StartupType);
                builder.CloseElement();
                builder.OpenElement(150, "td");
                builder.AddContent(151, service.Status);
                builder.CloseElement();
                builder.OpenElement(152, "td");
                // Per-service IFI shows a dash rather than the longer version notice used in the
                // instance card.
                builder.AddContent(153, service.InstantFileInitialization switch
                {
                    true => "til",
                    false => "fra",
                    null => "–",
                });
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.AddMarkupContent(154, "\n\n");
        builder.OpenElement(155, "div");
        builder.AddAttribute(156, "class", "grid2");
        builder.OpenElement(157, "section");
        builder.AddAttribute(158, "class", "card");
        builder.OpenElement(159, "div");
        builder.AddAttribute(160, "class", "card-head");
        builder.AddMarkupContent(161, "<h2>Tempdb</h2>");
        builder.OpenElement(162, "span");
        builder.AddAttribute(163, "class", "muted");
        // The header counts only files whose Type is not "LOG": four data files plus one log file
        // gives 4. With no snapshot it shows 0.
        builder.AddContent(164, _setup is null ? 0 : _setup.TempdbFiles.Count(f => f.Type != "LOG"));
        builder.AddContent(165, " datafiler");
        builder.CloseElement();
        builder.CloseElement();
        // The table below lists every tempdb file, log files included, unlike the count in the
        // header.
        if (_setup is null || _setup.TempdbFiles.Count == 0)
        {
            builder.AddMarkupContent(166, "<p class=\"muted\">Ingen oplysninger.</p>");
        }
        else
        {
            builder.OpenElement(167, "table");
            builder.AddMarkupContent(168, "<thead><tr><th>Fil</th><th>Type</th><th class=\"num\">Størrelse</th><th>Autogrowth</th><th>Maks.</th></tr></thead>\n                ");
            builder.OpenElement(169, "tbody");
            foreach (var file in _setup.TempdbFiles)
            {
                builder.OpenElement(170, "tr");
                builder.OpenElement(171, "td");
                builder.AddContent(172, file.Name);
                builder.CloseElement();
                builder.OpenElement(173, "td");
                builder.AddContent(174, file.Type);
                builder.CloseElement();
                builder.OpenElement(175, "td");
                builder.AddAttribute(176, "class", "num");
                // Size is shown in whole megabytes, with zero decimals.
                builder.AddContent(177, Display.Number(file.SizeMb, 0));
                builder.AddContent(178, " MB");
                builder.CloseElement();
                builder.OpenElement(179, "td");
                builder.AddContent(180, file.Growth);
                builder.CloseElement();
                builder.OpenElement(181, "td");
                builder.AddContent(182, file.MaxSize);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.AddMarkupContent(183, "\n    ");
        builder.OpenElement(184, "section");
        builder.AddAttribute(185, "class", "card");
        builder.AddMarkupContent(186, "<div class=\"card-head\"><h2>Trace flags</h2></div>");
        // A missing snapshot and an empty list both give the "no global trace flags" text.
        // Otherwise the flags are joined with commas, so [1117, 3226] becomes "1117, 3226".
        if (_traceFlags is null || _traceFlags.GlobalTraceFlags.Count == 0)
        {
            builder.AddMarkupContent(187, "<p class=\"muted\">Ingen globale trace flags er slået til.</p>");
        }
        else
        {
            builder.OpenElement(188, "p");
            builder.AddAttribute(189, "class", "mono");
            builder.AddContent(190, string.Join(", ", _traceFlags.GlobalTraceFlags));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(191, "\n\n");
        builder.OpenElement(192, "section");
        builder.AddAttribute(193, "class", "card");
        builder.AddMarkupContent(194, "<div class=\"card-head\"><h2>Indstillinger, der afviger fra standard</h2><span class=\"muted\">sp_configure</span></div>");
        // An empty list gets one of two messages, depending on whether a configuration snapshot
        // exists at all.
        if (_nonDefault.Count == 0)
        {
            builder.OpenElement(195, "p");
            builder.AddAttribute(196, "class", "muted");
            builder.AddContent(197, _config is null ? "Ingen oplysninger." : "Alle kendte indstillinger står på SQL Servers standardværdi.");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(198, "table");
            builder.AddMarkupContent(199, "<thead><tr><th>Indstilling</th><th class=\"num\">Standard</th><th class=\"num\">I brug</th><th class=\"num\">Konfigureret</th></tr></thead>\n            ");
            builder.OpenElement(200, "tbody");
            foreach (var option in _nonDefault)
            {
                // This repeats the filter's first test, so each row knows whether it was kept
                // because a change is still waiting to take effect.
                var pending = option.Value != option.ValueInUse;
                builder.OpenElement(201, "tr");
                builder.OpenElement(202, "td");
                builder.AddContent(203, option.Name);
                builder.CloseElement();
                builder.AddMarkupContent(204, "\n                        ");
                builder.OpenElement(205, "td");
                builder.AddAttribute(206, "class", "num");
                // Shows a dash when no default is known. Such rows only reach this table because
                // they are pending.
                builder.AddContent(207, ConfigurationFingerprint.DefaultValue(option.Name)?.ToString() ?? "–");
                builder.CloseElement();
                builder.AddMarkupContent(208, "\n                        ");
                builder.OpenElement(209, "td");
                builder.AddAttribute(210, "class", "num");
                builder.AddContent(211, option.ValueInUse);
                builder.CloseElement();
                builder.AddMarkupContent(212, "\n                        ");
                builder.OpenElement(213, "td");
                // Pending rows get "num bad"; others get "num " with a trailing space, which still
                // matches the num class.
                builder.AddAttribute(214, "class", "num " + (pending ? "bad" : ""));
                builder.AddContent(215, option.Value);
                builder.AddContent(216, pending ? " (afventer RECONFIGURE eller genstart)" : "");
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.AddMarkupContent(217, "\n\n");
        builder.OpenElement(218, "section");
        builder.AddAttribute(219, "class", "card");
        builder.OpenElement(220, "div");
        builder.AddAttribute(221, "class", "card-head");
        builder.AddMarkupContent(222, "<h2>Ændringslog</h2>");
        builder.OpenElement(223, "span");
        builder.AddAttribute(224, "class", "muted");
        builder.AddContent(225, "seneste ");
        // Dage was clamped at load, so the heading matches the window that was actually queried.
        builder.AddContent(226, Dage);
        builder.AddContent(227, " dage");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(228, "\n    ");
        // The relative links change only the query string on the same route. The
        // [SupplyParameterFromQuery] property picks up the new value, and OnParametersSetAsync
        // reloads the data.
        builder.AddMarkupContent(229, "<p class=\"report-links\"><a href=\"?dage=7\">7 dage</a> <a href=\"?dage=30\">30 dage</a> <a href=\"?dage=90\">90 dage</a> <a href=\"?dage=365\">1 år</a></p>");
        // The empty message covers both a quiet period and an instance with no stored changes yet.
        if (_changes.Count == 0)
        {
            builder.AddMarkupContent(230, "<p class=\"muted\">Ingen ændringer registreret i perioden. Den første måling efter installation er udgangspunktet; ændringer derefter vises her.</p>");
        }
        else
        {
            builder.OpenElement(231, "table");
            builder.AddMarkupContent(232, "<thead><tr><th>Opdaget</th><th>Område</th><th>Indstilling</th><th>Fra</th><th>Til</th></tr></thead>\n            ");
            builder.OpenElement(233, "tbody");
            foreach (var change in _changes)
            {
                builder.OpenElement(234, "tr");
                builder.OpenElement(235, "td");
                builder.AddAttribute(236, "class", "nowrap");
                // Detection time is formatted by Display.Time, and the cell is marked nowrap so
                // the timestamp stays on one line.
                builder.AddContent(237, Display.Time(change.DetectedAt));
                builder.CloseElement();
                builder.OpenElement(238, "td");
                builder.AddContent(239, change.Area);
                builder.CloseElement();
                builder.OpenElement(240, "td");
                builder.AddContent(241, change.Name);
                builder.CloseElement();
                builder.OpenElement(242, "td");
                builder.AddAttribute(243, "class", "mono");
                // Old and new values may be null and are then shown as a dash.
                builder.AddContent(244, change.OldValue ?? "–");
                builder.CloseElement();
                builder.OpenElement(245, "td");
                builder.AddAttribute(246, "class", "mono");
                builder.AddContent(247, change.NewValue ?? "–");
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
    }
}
