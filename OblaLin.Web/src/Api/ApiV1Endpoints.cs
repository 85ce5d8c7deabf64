/*
 * Maps read-only HTTP GET routes under /api/v1 onto repository queries and analysis loaders, and
 * shapes their results as anonymous objects that the framework serializes to JSON; the report
 * route can also return a PDF file. Handlers under /instances/{name} look the instance up by name
 * first and answer 404 when it is unknown. Counts and day spans are clamped rather than rejected,
 * while unrecognised status, sort or format strings give 400. Windowed handlers share WindowAsync
 * for default lengths and the maximum-length check. Handlers that emit text build a Redactor from
 * WebOptions on each request and pass it into the shared projection helpers, which decide value by
 * value whether text is replaced.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.Extensions.Options;
using Microsoft.OpenApi;
using OblaLin.Core.CustomRules;
using OblaLin.Core.Data;
using OblaLin.Core.DynamicsAx;
using OblaLin.Core.Findings;
using OblaLin.Reports;
using OblaLin.Repository;
using OblaLin.Rules;
using OblaLin.Rules.Engine;
using OblaLin.Rules.Lifecycle;
using OblaLin.Rules.Servers;

namespace OblaLin.Web.Api;

/// <summary>
/// Public HTTP API v1: read access to findings, instances, rules, reports and the
/// time-window analyses.  Every endpoint is a thin shell around an existing read model:
/// it fetches a snapshot or a query result and projects it anonymously.  Sensitive values
/// (logins, host and program names, SQL text, statements, account names) are replaced by
/// <see cref="Redacted"/> unless the host is configured to include sensitive evidence.
/// </summary>
public static class ApiV1Endpoints
{
    /// <summary>The value sensitive text collapses to when redaction excludes it.</summary>
    public const string Redacted = "[udeladt]";

    /// <summary>Rapporttyperne og deres parametre, som GET /api/v1/reports viser.</summary>
    public static readonly IReadOnlyList<(string Type, string Description, string Parameters)> ReportTypes =
    [
        ("driftsrapport", "Driftsrapport til ledelse og compliance", "days (1–366, standard 30)"),
        ("analyse", "Analyse af tidsrum for én instans",
         "instance (påkrævet), from, to (ISO 8601; standard seneste time), sort (cpu|varighed|laesninger|koersler)"),
        ("rettigheder", "Rettighedsrevision", "days (1–366, standard 90), instance (valgfri; standard alle)")
    ];

    /// <summary>
    /// Only the /reports listing shows this array. ReportAsync checks the format with its own
    /// comparisons against json and pdf, so adding an entry here does not make a new format
    /// accepted.
    /// </summary>
    private static readonly string[] ReportFormats = ["json", "pdf"];

    /// <summary>Maps every v1 path under <c>/api/v1</c>.</summary>
    public static void Map(IEndpointRouteBuilder app)
    {
        // Fails fast with ArgumentNullException before any route is registered.
        ArgumentNullException.ThrowIfNull(app);

        // Every route below inherits what is set on this group: the /api/v1 prefix, the OpenAPI
        // tag, antiforgery checks turned off, and the RequireRead convention.
        var group = app.MapGroup("/api/v1")
            .DisableAntiforgery()
            .WithTags("OblaLin Pro API v1")
            .RequireRead();

        // Casting the method group to Delegate lets minimal APIs bind each parameter by name and
        // type. HttpContext, CancellationToken and registered services such as InsightRepository
        // are injected, route segments fill matching names, and the remaining optional parameters
        // come from the query string, so renaming a parameter renames its query key.
        group.MapGet("/findings", (Delegate)SearchFindingsAsync)
            .WithSummary("Fund: aktive, løste eller alle, med filtre og sider / Findings with filters and paging")
            .WithDescription("Returns an array. More pages: the response header X-Continuation holds the value for ?continuation=.");
        // The long constraint means a non-numeric id never reaches FindingAsync, because routing
        // finds no match for it.
        group.MapGet("/findings/{id:long}", (Delegate)FindingAsync)
            .WithSummary("Ét fund med forklaring, anbefaling, målinger, fix-script og historik / One finding");
        // RulesAsync needs nothing from the request besides the repository. Its list combines
        // rules created in process with rule ids found in stored states.
        group.MapGet("/rules", (Delegate)RulesAsync)
            .WithSummary("Regler: indbyggede, community og lokale / Rules");
        group.MapGet("/instances/{name}/rule-states", (Delegate)RuleStatesAsync)
            .WithSummary("Reglernes udfald på en instans / Rule outcomes on an instance");

        // Every listed report type gets the same Formats array, because ReportAsync accepts json
        // and pdf for all three types alike.
        group.MapGet("/reports", () => ReportTypes.Select(r => new { r.Type, r.Description, r.Parameters, Formats = ReportFormats }))
            .WithSummary("Rapporttyper og deres parametre / Report types");
        // The type segment is matched case-insensitively inside ReportAsync. An unknown type gets
        // 404 from the handler's default branch, not from a routing miss.
        group.MapGet("/reports/{type}", (Delegate)ReportAsync)
            .WithSummary("En rapport som JSON eller PDF (format=json|pdf) / A report as JSON or PDF");

        // The analysis defaults to the last hour, while top-sql, disks and wait-types default to
        // 24 hours. WindowAsync applies the default behind each of them.
        group.MapGet("/instances/{name}/analysis", (Delegate)AnalysisAsync)
            .WithSummary("Analyse af tidsrum / Time window analysis");
        group.MapGet("/instances/{name}/top-sql", (Delegate)TopSqlAsync)
            .WithSummary("Tungeste sætninger i et tidsrum / Top SQL in a window");
        group.MapGet("/instances/{name}/disks", (Delegate)DisksAsync)
            .WithSummary("Diskhastighed pr. drev med vurdering og tidsserier / Disk speed per drive");

        // The configuration, privileges, index-usage and error-log routes take a days query
        // parameter instead of from and to, and each handler clamps it to its own range.
        group.MapGet("/instances/{name}/configuration", (Delegate)ConfigurationAsync)
            .WithSummary("Konfiguration og ændringslog / Configuration and change log");
        group.MapGet("/instances/{name}/privileges", (Delegate)InstancePrivilegesAsync)
            .WithSummary("Rettigheder og ændringer på en instans / Privileges on an instance");
        // The per-instance route above returns one instance's audit object, whereas this route
        // returns the full audit with its reading guide and every instance.
        group.MapGet("/privileges", (Delegate)AllPrivilegesAsync)
            .WithSummary("Rettigheder og ændringer på alle instanser / Privileges on all instances");
        // The activity, tempdb and replication routes read the latest stored snapshot of their
        // kind and take no time parameters.
        group.MapGet("/instances/{name}/activity", (Delegate)ActivityAsync)
            .WithSummary("Åbne transaktioner og lange sætninger lige nu / Open transactions and long-running statements");
        group.MapGet("/instances/{name}/tempdb", (Delegate)TempdbAsync)
            .WithSummary("tempdb og version store lige nu / tempdb and the version store");
        group.MapGet("/instances/{name}/replication", (Delegate)ReplicationAsync)
            .WithSummary("Replikering set fra distributøren / Replication from the distributor");
        group.MapGet("/instances/{name}/index-usage", (Delegate)IndexUsageAsync)
            .WithSummary("Indexbrug over tid, på tværs af genstarter / Index usage over time (days)");
        group.MapGet("/instances/{name}/error-log", (Delegate)ErrorLogAsync)
            .WithSummary("Vigtige hændelser i fejlloggen / Important error log events (days)");
        // Both segments arrive as strings. WaitTypeAsync trims and upper-cases the wait type
        // before lookup, so case in the URL does not matter.
        group.MapGet("/instances/{name}/wait-types/{waitType}", (Delegate)WaitTypeAsync)
            .WithSummary("En ventetype: forklaring, udvikling og sætninger / One wait type");
    }

    // ---------------------------------------------------------------- findings

    private static async Task<IResult> SearchFindingsAsync(
        HttpContext http, InsightRepository repository, IOptions<WebOptions> options, CancellationToken ct,
        string? status = null, DateTimeOffset? from = null, DateTimeOffset? to = null, string? instance = null,
        string? database = null, string? ruleId = null, Severity? minSeverity = null, string? category = null,
        string? sort = null, int? limit = null, string? continuation = null)
    {
        // Lower-casing before the switch makes the value case-insensitive: Resolved, RESOLVED and
        // resolved all select FindingStatus.Resolved, and a missing or empty value means active.
        // Anything else maps to null, which the check below turns into 400.
        var findingStatus = status?.ToLowerInvariant() switch
        {
            null or "" or "active" => (FindingStatus?)FindingStatus.Active,
            "resolved" => FindingStatus.Resolved,
            "all" => FindingStatus.All,
            _ => null
        };
        // Ordering follows the same pattern. firstSeen lowers to firstseen, so the camel-case
        // spelling used in the error text is accepted, and a missing or empty value sorts by
        // severity.
        var order = sort?.ToLowerInvariant() switch
        {
            null or "" or "severity" => (FindingSort?)FindingSort.Severity,
            "firstseen" => FindingSort.FirstSeen,
            "lastseen" => FindingSort.LastSeen,
            "resolved" => FindingSort.Resolved,
            _ => null
        };
        // Both values are checked before the repository is touched, and one message covers either
        // mistake, so the client sees both rules at once.
        if (findingStatus is null || order is null)
        {
            return Results.BadRequest("status skal være active, resolved eller all; sort skal være severity, firstSeen, lastSeen eller resolved.");
        }

        // The continuation token is just the row offset written in decimal. NumberStyles.None
        // rejects signs, spaces and separators, so -5, ' 5' or 1,000 give 400, as does a value
        // above int.MaxValue. A missing or empty token starts at offset 0.
        var offset = 0;
        if (continuation is { Length: > 0 } &&
            !int.TryParse(continuation, NumberStyles.None, CultureInfo.InvariantCulture, out offset))
        {
            return Results.BadRequest("Ugyldig continuation.");
        }

        // Page size defaults to 100 and is clamped, not rejected: limit=0 becomes 1 and limit=5000
        // becomes 1000.
        var size = Math.Clamp(limit ?? 100, 1, 1000);
        // The repository returns one page plus a flag telling whether more rows follow. The query
        // object carries every filter, and null filters are handed on as given.
        var (findings, more) = await repository.GetFindingsFilteredAsync(
            new FindingQuery
            {
                Status = findingStatus.Value, From = from, To = to, Instance = instance, Database = database,
                RuleId = ruleId, MinSeverity = minSeverity, Category = category, Sort = order.Value,
                Offset = offset, Limit = size
            }, ct).ConfigureAwait(false);

        // The header is set only when another page exists, so its absence tells the client to
        // stop. Example: offset 200 with size 100 yields X-Continuation: 300, which the client
        // sends back as ?continuation=300.
        if (more)
        {
            http.Response.Headers["X-Continuation"] = (offset + size).ToString(CultureInfo.InvariantCulture);
        }

        // Select is lazy, so FindingSummary runs for each finding only while the response is
        // serialized. The Redactor captured here is the one used at that point.
        var redact = RedactorFor(options);
        return Results.Ok(findings.Select(f => FindingSummary(f, redact)));
    }

    private static async Task<IResult> FindingAsync(long id, InsightRepository repository, IOptions<WebOptions> options, CancellationToken ct)
    {
        var finding = await repository.GetFindingAsync(id, ct).ConfigureAwait(false);
        if (finding is null)
        {
            return Results.NotFound();
        }

        // Unlike FindingSummary, this detail shape adds FixScript, the references, each evidence
        // item's Sensitive flag and a history block. The history status comes solely from
        // ResolvedAt: null means active and any value means resolved.
        var redact = RedactorFor(options);
        return Results.Ok(new
        {
            finding.FindingId,
            finding.InstanceName,
            finding.RuleId,
            Category = Category(finding.RuleId),
            finding.Subject,
            Severity = finding.Severity.ToString(),
            finding.Title,
            finding.Explanation,
            finding.Recommendation,
            Evidence = finding.Evidence.Select(e => new { e.Name, Value = redact.Value(e.Value, e.Sensitive), Sensitive = e.Sensitive }),
            FixScript = finding.FixScript,
            References = finding.References.Select(r => new { r.Title, r.Url }),
            History = new { finding.FirstSeenAt, finding.LastSeenAt, finding.ResolvedAt, Status = finding.ResolvedAt is null ? "active" : "resolved" }
        });
    }

    // ----------------------------------------------------------------- rules

    private static async Task<IResult> RulesAsync(InsightRepository repository, CancellationToken ct)
    {
        // Built-in, management and server-relevant rules: the full runtime instantiation
        // (without a tuned AX rule base) so ids and titles match what an evaluation reports.
        var builtIn = BuiltInRules.Create(null)
            .Select(r => (r.Id, r.Title, Origin: (string?)"indbygget"))
            .Concat(ServerRuleCatalog.All.Select(r => (r.Id, r.Title, Origin: (string?)"indbygget")));
        // Community rules come from the rule pack embedded in the program and are tagged community
        // whatever their id.
        var community = RulePack.Embedded().CommunityRules
            .Select(r => (r.Id, r.Title, Origin: (string?)"community"));
        // These are the stored rule states across all instances. Their ids show rules that were
        // evaluated somewhere but are missing from the in-process lists.
        var seen = await repository.GetAllRuleStatesAsync(ct).ConfigureAwait(false);
        // The list is built once because the local filter below scans it for every stored id. Left
        // lazy, the Select and Concat chain would run again on each check.
        var known = builtIn.Concat(community).ToList();
        // Stored titles give local rules a readable name. ToDictionary throws if two rows share an
        // id ignoring case, so this source must hold one row per rule.
        var titles = (await repository.GetRuleTitlesAsync(ct).ConfigureAwait(false))
            .ToDictionary(t => t.RuleId, t => t.Title, StringComparer.OrdinalIgnoreCase);
        // Local rules are stored ids, de-duplicated ignoring case, that match no known id ignoring
        // case. A missing title falls back to the id itself. An id that starts with COM- in
        // exactly that case is labelled community and any other is labelled lokal, so com-x, for
        // example, is lokal.
        var local = seen.Select(s => s.RuleId).Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(id => known.All(k => !string.Equals(k.Id, id, StringComparison.OrdinalIgnoreCase)))
            .Select(id => (Id: id, Title: titles.GetValueOrDefault(id) ?? id,
                Origin: (string?)(id.StartsWith("COM-", StringComparison.Ordinal) ? "community" : "lokal")));

        // Ordinal ordering sorts by code point, so upper-case ids come before lower-case ones.
        // Only the local set was made distinct, so known entries appear exactly as the two
        // catalogs and the pack yield them.
        return Results.Ok(known.Concat(local)
            .OrderBy(r => r.Id, StringComparer.Ordinal)
            .Select(r => new { r.Id, r.Title, Category = Category(r.Id), r.Origin }));
    }

    private static async Task<IResult> RuleStatesAsync(string name, InsightRepository repository, IOptions<WebOptions> options, CancellationToken ct)
    {
        // An unknown instance name gives 404 before any rule state is read.
        var instance = await repository.GetInstanceAsync(name, ct).ConfigureAwait(false);
        if (instance is null)
        {
            return Results.NotFound();
        }

        var states = await repository.GetRuleStatesAsync(instance.InstanceId, ct).ConfigureAwait(false);
        var redact = RedactorFor(options);
        // Outcomes become fixed camel-case strings, and any enum value outside the five listed
        // falls to error. The reason text bypasses the Redactor: when sensitive evidence is
        // excluded it goes through AxReadAccess.WithoutPrincipals instead, and otherwise it is
        // returned unchanged.
        return Results.Ok(states.Select(s => new
        {
            s.RuleId,
            s.RuleTitle,
            Outcome = s.Outcome switch
            {
                RuleOutcome.Passed => "passed",
                RuleOutcome.Findings => "findings",
                RuleOutcome.NotMeasurable => "notMeasurable",
                RuleOutcome.NotApplicable => "notApplicable",
                RuleOutcome.ManualCheck => "manualCheck",
                _ => "error",
            },
            Reason = redact.Include ? s.Reason : AxReadAccess.WithoutPrincipals(s.Reason),
            s.EvaluatedAt
        }));
    }

    // --------------------------------------------------------------- reports

    private static async Task<IResult> ReportAsync(
        string type, InsightRepository repository, Display display, IOptions<WebOptions> options, CancellationToken ct,
        string? format = null, int? days = null, string? instance = null,
        DateTimeOffset? from = null, DateTimeOffset? to = null, string? sort = null)
    {
        // A missing or empty format means JSON. The comparison ignores case, so format=PDF works,
        // while format=xml is rejected with 400 before any data is loaded.
        var pdf = string.Equals(format, "pdf", StringComparison.OrdinalIgnoreCase);
        if (format is { Length: > 0 } && !pdf && !string.Equals(format, "json", StringComparison.OrdinalIgnoreCase))
        {
            return Results.BadRequest("format skal være json eller pdf.");
        }

        // One timestamp serves the whole request, so the window end and the date in the file name
        // always agree. Because it is UTC, the file name carries the UTC date whatever the display
        // zone is.
        var now = DateTimeOffset.UtcNow;
        var redact = RedactorFor(options);

        // Report types are compared after lower-casing, and anything unmatched falls to the
        // default branch.
        switch (type.ToLowerInvariant())
        {
            case "driftsrapport":
            {
                // Days outside 1 to 366 are pulled in rather than rejected: days=0 becomes 1,
                // days=1000 becomes 366, and no value gives 30.
                var span = Math.Clamp(days ?? 30, 1, 366);
                // The management data covers the span from now minus span up to now. It uses the
                // configured organization name, the display time zone and the system clock.
                var data = await ReportData.LoadAsync(repository, options.Value.Organization,
                    now.AddDays(-span), now, display.Zone, TimeProvider.System, ct).ConfigureAwait(false);
                // Both formats start from the same loaded data. The JSON projection goes through
                // the Redactor, while the PDF is rendered from the data alone.
                return pdf
                    ? Results.File(ManagementReport.Render(data),
                        System.Net.Mime.MediaTypeNames.Application.Pdf, $"driftsrapport-{now:yyyy-MM-dd}.pdf")
                    : Results.Ok(ManagementJson(data, redact));
            }

            case "analyse":
            {
                // Here a missing or unknown instance answers 400, unlike the path-based routes,
                // which answer 404. The pattern binds the found overview to analysed.
                if (instance is null || await repository.GetInstanceAsync(instance, ct).ConfigureAwait(false) is not { } analysed)
                {
                    return Results.BadRequest("instance er påkrævet og skal være en kendt instans.");
                }

                // Both defaults are taken from now, unlike WindowAsync, which derives the start
                // from the end. So a to set two hours ago with no from leaves from at now minus
                // one hour, which is after to, and the check below answers 400.
                var windowEnd = to ?? now;
                var windowFrom = from ?? now.AddHours(-1);
                // The window must have a positive length and may not exceed TimeWindow.MaxLength.
                // An equal from and to is rejected as well.
                if (windowEnd <= windowFrom || windowEnd - windowFrom > TimeWindow.MaxLength)
                {
                    return Results.BadRequest("to skal ligge efter from, og tidsrummet må højst være 31 dage.");
                }

                // The raw retention passed on is read from a newly constructed RetentionOptions,
                // so its property defaults apply here. The sort parameter is parsed by
                // AnalysisOrder.Parse.
                var analysis = await TimeWindowAnalysis.LoadAsync(repository, analysed, windowFrom, windowEnd,
                    now, new RetentionOptions().RawDays, AnalysisOrder.Parse(sort), ct).ConfigureAwait(false);
                return pdf
                    ? Results.File(TimeWindowReport.Render(analysis, options.Value.Organization, display.Zone),
                        System.Net.Mime.MediaTypeNames.Application.Pdf, $"analyse-{now:yyyy-MM-dd}.pdf")
                    : Results.Ok(AnalysisJson(analysis, redact));
            }

            case "rettigheder":
            {
                // scope stays null when no instance is given, and a null scope asks PrivilegeAudit
                // for every instance.
                InstanceOverview? scope = null;
                // The assignment inside the condition runs only when a non-empty name was given.
                // An unknown name then answers 404, while an empty instance= behaves like no
                // instance at all.
                if (instance is { Length: > 0 } &&
                    (scope = await repository.GetInstanceAsync(instance, ct).ConfigureAwait(false)) is null)
                {
                    return Results.NotFound();
                }

                // The clamping matches the management report, but the default is 90 days.
                var span = Math.Clamp(days ?? 90, 1, 366);
                var audit = await PrivilegeAudit.LoadAsync(repository, scope, now.AddDays(-span), now, ct).ConfigureAwait(false);
                return pdf
                    ? Results.File(audit.Render(options.Value.Organization, display.Zone),
                        System.Net.Mime.MediaTypeNames.Application.Pdf, $"rettigheder-{now:yyyy-MM-dd}.pdf")
                    : Results.Ok(AuditJson(audit, redact));
            }

            // Unknown report types answer 404. The /reports listing names the three types that are
            // accepted.
            default:
                return Results.NotFound();
        }
    }

    // --------------------------------------------------------------- projections

    private static object ManagementJson(ReportData data, Redactor redact) => new
    {
        data.Organization,
        data.From,
        data.To,
        data.GeneratedAt,
        TimeZone = data.TimeZone.Id,
        data.Version,
        data.RulePack,
        Summary = ManagementReport.SummarySentences(data),
        data.Period,
        Compliance = ComplianceControl.All.Select(c => new
        {
            c.Name,
            c.Description,
            c.Rules,
            Instances = data.Instances.Select(i => new { Name = i.Name, Status = c.StatusOn(i.Name, data.RuleStates).ToString() })
        }),
        Instances = data.Instances.Select(i => new
        {
            i.Name, i.ProductVersion, i.ProductLevel, i.ProductUpdateLevel, i.Edition, i.LastSeenAt, i.IsFailing,
            Findings = new { i.Critical, i.High, i.Medium, i.Low, i.Info }
        }),
        Top = data.Active.Select(f => FindingSummary(f, redact)),
        Changes = data.ConfigurationChanges.Select(c => ConfigurationChangeJson(c, redact))
    };

    /// <summary>
    /// Values count as sensitive only when Area equals Tjenestekonto exactly, in both case and
    /// spelling. Changes in every other area keep their old and new values visible.
    /// </summary>
    private static object ConfigurationChangeJson(StoredConfigurationChange c, Redactor redact)
    {
        var credentials = c.Area == "Tjenestekonto";
        return new { c.InstanceName, c.DetectedAt, c.Area, c.Name, OldValue = redact.Value(c.OldValue, credentials), NewValue = redact.Value(c.NewValue, credentials) };
    }

    /// <summary>
    /// Projects one loaded window analysis. Login, host, program and SQL or statement text in
    /// blocking chains, long operations and long transactions are always passed as sensitive, while
    /// metrics, waits and file data are emitted as loaded. LogMegabytes divides by 1048576.0 in
    /// floating point, so 52428800 bytes becomes 50.0 rather than a truncated integer. XdlUrl is a
    /// relative path built from the deadlock id.
    /// </summary>
    private static object AnalysisJson(TimeWindowAnalysis a, Redactor redact) => new
    {
        Instance = a.Instance.Name,
        a.From,
        a.To,
        Resolution = a.Resolution.ToString(),
        a.HasData,
        Metrics = a.Metrics.Select(m => new
        {
            m.Metric,
            m.Label,
            Unit = m.Unit,
            m.Average,
            m.Peak,
            m.NormalAverage,
            m.IsUnusual,
            Assessment = AssessmentJson(a.Assess(m)),
            Explanation = MetricAssessment.Explanation(m.Metric),
            m.Points
        }),
        Waits = a.Waits.Select(w => new
        {
            w.WaitType,
            Category = w.Category.ToString(),
            w.WaitTimeMs,
            w.WaitingTasks,
            w.PerMinute,
            w.NormalPerMinute,
            w.Share,
            w.IsUnusual
        }),
        TopSql = a.TopQueries.Select(q => TopQueryJson(q, a.ActivityPercent(q), redact)),
        Disks = a.Disks.Select(d => DiskJson(d.Window, d.Normal)),
        a.Files,
        Blocking = a.Blocking.Select(b => new
        {
            SampledAt = b.SampledAt,
            HeadSessionId = b.HeadSessionId,
            b.BlockedCount,
            b.MaxWaitMs,
            Chain = b.Sessions.Select(s => new
            {
                s.SessionId,
                s.BlockingSessionId,
                s.Status,
                s.WaitType,
                WaitTimeMs = s.WaitTimeMs,
                s.DatabaseName,
                LoginName = redact.Value(s.LoginName, sensitive : true),
                HostName = redact.Value(s.HostName, sensitive : true),
                ProgramName = redact.Value(s.ProgramName, sensitive : true),
                SqlText = redact.Value(s.SqlText, sensitive : true)
            })
        }),
        Deadlocks = a.Deadlocks.Select(d => new
        {
            DeadlockId = d.DeadlockId,
            OccurredAt = d.OccurredAt,
            ProcessesInvolved = d.Processes.Count,
            XdlUrl = $"/deadlocks/{d.DeadlockId}.xdl"
        }),
        LongOperations = a.LongOperations.Select(o => new
        {
            o.Command,
            DatabaseName = o.DatabaseName,
            LoginName = redact.Value(o.LoginName, sensitive : true),
            o.StartedAt,
            o.LastSeenAt,
            o.PercentComplete,
            o.EstimatedEnd
        }),
        LongTransactions = a.LongTransactions.Select(t => new
        {
            t.SessionId,
            t.BeganAt,
            t.LastSeenAt,
            DatabaseName = t.DatabaseName,
            LogMegabytes = t.MaxLogBytes / 1048576.0,
            LoginName = redact.Value(t.LoginName, sensitive : true),
            HostName = redact.Value(t.HostName, sensitive : true),
            ProgramName = redact.Value(t.ProgramName, sensitive : true),
            Statement = redact.Value(t.Statement, sensitive : true)
        }),
        Findings = a.Findings.Select(f => FindingSummary(f, redact))
    };

    /// <summary>
    /// Flattens an assessment for JSON, giving the level enum's name as a string beside the
    /// ready-made level text.
    /// </summary>
    private static object AssessmentJson(Assessment a) => new { Level = a.Level.ToString(), LevelText = a.LevelText, a.Summary, a.NextStep, a.Link };

    /// <summary>
    /// The activity share comes from the caller: AnalysisJson asks the analysis for it, while
    /// TopSqlAsync computes it from worker time over the window. Query text is always treated as
    /// sensitive.
    /// </summary>
    private static object TopQueryJson(TopQuery q, double? activity, Redactor redact) => new
    {
        q.QueryKey,
        DatabaseName = q.DatabaseName,
        Text = redact.Value(q.Text, sensitive : true),
        q.Executions,
        q.WorkerTimeUs,
        q.ElapsedTimeUs,
        q.LogicalReads,
        q.PhysicalReads,
        q.LogicalWrites,
        ActivityPercent = activity
    };

    /// <summary>
    /// The normal comparison block is null when no baseline is passed, and DisksAsync always passes
    /// none. The assessment is made from the window values alone.
    /// </summary>
    private static object DiskJson(DiskActivity w, DiskActivity? normal) => new
    {
        Volume = w.Volume,
        DataFiles = w.DataFiles,
        LogFiles = w.LogFiles,
        w.ReadIops,
        w.WriteIops,
        w.ReadMbPerSecond,
        w.WriteMbPerSecond,
        w.AverageReadMs,
        w.AverageWriteMs,
        Normal = normal is null ? null : new { normal.AverageReadMs, normal.AverageWriteMs, normal.ReadIops, normal.WriteIops },
        Assessment = AssessmentJson(MetricAssessment.AssessDisk(w))
    };

    /// <summary>
    /// Wraps the per-instance projections with the window bounds and a fixed Danish text. The text
    /// explains how the privilege data is gathered and how changes are detected.
    /// </summary>
    private static object AuditJson(PrivilegeAudit audit, Redactor redact) => new
    {
        audit.From,
        audit.To,
        HowToRead = "Rettighederne læses af OblaLin Agent hvert 15. minut fra SQL Servers egne kataloger: medlemmer af de faste serverroller "
            + "(sys.server_role_members) og CONTROL SERVER (sys.server_permissions), loginenes type og status (sys.server_principals) og "
            + "SQL-loginenes adgangskodepolitik (sys.sql_logins). Windows-grupper foldes rekursivt ud til personerne i dem ved at spørge "
            + "Active Directory fra agentens maskine; kan en gruppe ikke foldes ud, står årsagen ved gruppen, og dens medlemmer tælles ikke. "
            + "Ændringer findes ved at sammenligne hver måling med den forrige; den første måling efter installation er udgangspunktet. "
            + "Hvem der foretog en ændring af en serverrolle, og hvornår, læses fra SQL Servers default trace (hændelse 108), når agenten "
            + "har rettigheden ALTER TRACE; default trace gemmer kun de seneste hændelser (typisk dage), så et hul i agentens drift kan "
            + "betyde, at hvem/hvornår er ukendt. Ændringer i Windows-gruppers medlemmer registreres, når de opdages, uden hvem i Active "
            + "Directory der foretog dem. Alle navne bliver i kundens egen OblaLin-database og sendes ikke til OblaLin Hub.",
        Instances = audit.Instances.Select(e => InstanceAuditJson(e, redact))
    };

    /// <summary>
    /// Without a snapshot, the measurement time, sysadmin count, maximum, sa text and trace text
    /// are all null and the principal list is empty, so clients can tell never measured from zero
    /// sysadmins. A sysadmin source of direkte stays readable, and any other source goes through
    /// the Redactor. Members is null, not an empty array, when a principal has no member list.
    /// </summary>
    private static object InstanceAuditJson(PrivilegeAuditInstance e, Redactor redact) => new
    {
        Name = e.Instance.Name,
        MeasuredAt = e.Snapshot?.CapturedAt,
        Sysadmins = e.Snapshot is null ? null : (int?)e.Sysadmins.Count,
        MaximumSysadmins = e.Snapshot?.MaxSysadminAccounts,
        SysadminAccounts = e.Sysadmins.Select(a => new
        {
            Account = redact.Value(a.Account, sensitive : true),
            DisplayName = redact.Value(a.DisplayName, true),
            a.Type,
            Source = a.Source == "direkte" ? a.Source : redact.Value(a.Source, true)
        }),
        Principals = (e.Snapshot?.Principals ?? []).Select(p => new
        {
            Name = redact.Value(p.Name, sensitive : true),
            p.Type,
            p.Privilege,
            p.IsDisabled,
            p.ExpansionError,
            Members = p.Members?.Select(m => new { Account = redact.Value(m.Account, sensitive : true), DisplayName = redact.Value(m.DisplayName, true), m.Enabled })
        }),
        Sa = e.Snapshot is null ? null : PrivilegeAudit.SaText(e.Sa),
        LoginsWithoutPolicy = e.LoginsWithoutPolicy.Select(l => redact.Value(l.Name, sensitive : true)),
        Trace = e.Snapshot is null ? null : PrivilegeAudit.TraceText(e.Snapshot),
        Changes = e.Changes.Select(c => new
        {
            c.DetectedAt,
            c.Kind,
            c.Privilege,
            Principal = redact.Value(c.Principal, sensitive : true),
            c.PrincipalType,
            ViaGroup = redact.Value(c.ViaGroup, sensitive : true),
            ChangedBy = redact.Value(c.ChangedBy, sensitive : true),
            c.ChangedAt
        })
    };

    /// <summary>
    /// Shared by the windowed routes. The instance is looked up first, and Error carries 404 for an
    /// unknown name before the window is judged, then 400 for a non-positive or over-long window.
    /// The start is derived from the end, so a to of 10:00 with a 24-hour default starts at 10:00
    /// the previous day. Callers must return Error when it is set; when it is null the instance is
    /// known, which is why they use it with !.
    /// </summary>
    private static async Task<(InstanceOverview? Instance, DateTimeOffset From, DateTimeOffset To, IResult? Error)> WindowAsync(
        string name, InsightRepository repository, DateTimeOffset? from, DateTimeOffset? to, TimeSpan defaultLength, CancellationToken ct)
    {
        var instance = await repository.GetInstanceAsync(name, ct).ConfigureAwait(false);
        var now = DateTimeOffset.UtcNow;
        var end = to ?? now;
        var start = from ?? end - defaultLength;
        return (instance, start, end, instance is null ? Results.NotFound()
            : end <= start || end - start > TimeWindow.MaxLength
                ? Results.BadRequest("to skal ligge efter from, og tidsrummet må højst være 31 dage.") : null);
    }

    // ---------------------------------------------------------------- new analyses

    private static async Task<IResult> AnalysisAsync(string name, InsightRepository repository, IOptions<WebOptions> options, CancellationToken ct,
        DateTimeOffset? from = null, DateTimeOffset? to = null, string? sort = null)
    {
        // One hour is the default length here.
        var (instance, start, end, error) = await WindowAsync(name, repository, from, to, TimeSpan.FromHours(1), ct).ConfigureAwait(false);
        if (error is not null)
        {
            return error;
        }

        // This uses the same loader and the same raw retention source as the analyse report, so
        // both describe a given window alike.
        var analysis = await TimeWindowAnalysis.LoadAsync(
            repository, instance!, start, end, DateTimeOffset.UtcNow, new RetentionOptions().RawDays, AnalysisOrder.Parse(sort), ct).ConfigureAwait(false);
        return Results.Ok(AnalysisJson(analysis, RedactorFor(options)));
    }

    private static async Task<IResult> TopSqlAsync(string name, InsightRepository repository, IOptions<WebOptions> options, CancellationToken ct,
        DateTimeOffset? from = null, DateTimeOffset? to = null, string? sort = null, int? limit = null)
    {
        // Top SQL looks back 24 hours by default.
        var (instance, start, end, error) = await WindowAsync(name, repository, from, to, TimeSpan.FromHours(24), ct).ConfigureAwait(false);
        if (error is not null)
        {
            return error;
        }

        // The window length in seconds is always positive, because WindowAsync rejected an end at
        // or before the start. So the division below never divides by zero.
        var seconds = (end - start).TotalSeconds;
        // The row count defaults to 25 and is clamped to 1–200. Ordering uses the same parser as
        // the analysis.
        var queries = await repository.GetTopQueriesAsync(instance!.InstanceId, start, end,
            AnalysisOrder.Parse(sort), Math.Clamp(limit ?? 25, 1, 200), ct).ConfigureAwait(false);
        var redact = RedactorFor(options);
        // ActivityPercent is worker time as a share of one CPU over the window: 100 × µs ÷
        // (seconds × 1,000,000). Example: 1,800,000,000 µs in a one-hour window is 1800 of 3600
        // seconds, so 50. A query whose worker time exceeds the window length gives more than 100.
        return Results.Ok(new
        {
            Instance = instance.Name,
            From = start,
            To = end,
            Queries = queries.Select(q => TopQueryJson(q, 100d * q.WorkerTimeUs / (seconds * 1_000_000), redact))
        });
    }

    private static async Task<IResult> DisksAsync(string name, InsightRepository repository, CancellationToken ct,
        DateTimeOffset? from = null, DateTimeOffset? to = null)
    {
        var (instance, start, end, error) = await WindowAsync(name, repository, from, to, TimeSpan.FromHours(24), ct).ConfigureAwait(false);
        if (error is not null)
        {
            return error;
        }

        // The resolution depends on how far back the start lies relative to now and on the raw
        // retention days, not on the window length. Hourly picks the hourly repository query and
        // otherwise the raw one is used.
        var hourly = TimeWindow.ChooseResolution(start, DateTimeOffset.UtcNow, new RetentionOptions().RawDays) == WindowResolution.Hourly;
        var disks = hourly
            ? await repository.GetDiskActivityHourlyAsync(instance!.InstanceId, start, end, ct).ConfigureAwait(false)
            : await repository.GetDiskActivityAsync(instance!.InstanceId, start, end, ct).ConfigureAwait(false);
        // The series query receives only the start and no end.
        var series = await repository.GetDiskSeriesAsync(instance.InstanceId, start, ct).ConfigureAwait(false);

        // Resolution is reported under the same two names, so clients know which query produced
        // the rows.
        return Results.Ok(new
        {
            Instance = instance.Name,
            From = start,
            To = end,
            Resolution = hourly ? "Hourly" : "Raw",
            Explanation = new
            {
                DataRead = MetricAssessment.Explanation("disk.read"),
                LogWrite = MetricAssessment.Explanation("disk.write.log"),
                DataWrite = MetricAssessment.Explanation("disk.write")
            },
            Disks = disks.Select(d => DiskJson(d, null)),
            Series = series
        });
    }

    private static async Task<IResult> ConfigurationAsync(
        string name, InsightRepository repository, IOptions<WebOptions> options, CancellationToken ct, int? days = null)
    {
        var instance = await repository.GetInstanceAsync(name, ct).ConfigureAwait(false);
        if (instance is null)
        {
            return Results.NotFound();
        }

        var redact = RedactorFor(options);
        // Three separate snapshots are each found by their own key. Any of them may be missing,
        // and the response then shows null for that part instead of failing.
        var snapshot = await repository.GetSnapshotAsync<InstanceConfigurationSnapshot>(instance.InstanceId, "instance-config", ct).ConfigureAwait(false);
        var configuration = await repository.GetSnapshotAsync<ConfigurationSnapshot>(instance.InstanceId, "configuration", ct).ConfigureAwait(false);
        var traceFlags = await repository.GetSnapshotAsync<TraceFlagSnapshot>(instance.InstanceId, "trace-flags", ct).ConfigureAwait(false);
        var now = DateTimeOffset.UtcNow;
        // Returns at most 500 changes over 1 to 366 days, 90 by default, with the window ending
        // now.
        var changes = await repository.GetConfigurationChangesAsync(
            instance.InstanceId, now.AddDays(-Math.Clamp(days ?? 90, 1, 366)), now, 500, ct).ConfigureAwait(false);

        // Service accounts are redacted as sensitive. Each configuration option is shown beside
        // ConfigurationFingerprint's default for its name.
        return Results.Ok(new
        {
            Instance = instance.Name,
            Snapshot = snapshot is null ? null : new
            {
                snapshot.CapturedAt,
                snapshot.ProductVersion,
                snapshot.ProductLevel,
                snapshot.Edition,
                snapshot.Collation,
                snapshot.ServicesAvailable,
                Services = snapshot.Services.Select(s => new
                {
                    s.Name,
                    Account = redact.Value(s.Account, sensitive : true),
                    s.StartupType,
                    s.Status,
                    s.InstantFileInitialization
                }),
                snapshot.InstantFileInitialization,
                snapshot.MemoryModel,
                snapshot.TempdbFiles,
                snapshot.DefaultDataPath,
                snapshot.DefaultLogPath
            },
            Configuration = configuration?.Options.Select(o => new { o.Name, o.Value, o.ValueInUse, DefaultValue = ConfigurationFingerprint.DefaultValue(o.Name) }),
            GlobalTraceFlags = traceFlags?.GlobalTraceFlags,
            ChangeLog = changes.Select(c => ConfigurationChangeJson(c, redact))
        });
    }

    private static async Task<IResult> InstancePrivilegesAsync(
        string name, InsightRepository repository, IOptions<WebOptions> options, CancellationToken ct, int? days = null)
    {
        // An unknown name gives 404 before any audit is loaded.
        var instance = await repository.GetInstanceAsync(name, ct).ConfigureAwait(false);
        if (instance is null)
        {
            return Results.NotFound();
        }

        var now = DateTimeOffset.UtcNow;
        var audit = await PrivilegeAudit.LoadAsync(
            repository, instance, now.AddDays(-Math.Clamp(days ?? 90, 1, 366)), now, ct).ConfigureAwait(false);
        // The audit is scoped to one instance, and the response is its first entry. This relies on
        // LoadAsync returning at least one entry when it is given an instance.
        return Results.Ok(InstanceAuditJson(audit.Instances[0], RedactorFor(options)));
    }

    private static async Task<IResult> AllPrivilegesAsync(
        InsightRepository repository, IOptions<WebOptions> options, CancellationToken ct, int? days = null)
    {
        var now = DateTimeOffset.UtcNow;
        // A null scope asks for every instance. The result keeps the reading guide that AuditJson
        // adds.
        var audit = await PrivilegeAudit.LoadAsync(
            repository, null, now.AddDays(-Math.Clamp(days ?? 90, 1, 366)), now, ct).ConfigureAwait(false);
        // The rettigheder report's JSON format uses this same projection.
        return Results.Ok(AuditJson(audit, RedactorFor(options)));
    }

    private static async Task<IResult> ActivityAsync(string name, InsightRepository repository, IOptions<WebOptions> options, CancellationToken ct)
    {
        var instance = await repository.GetInstanceAsync(name, ct).ConfigureAwait(false);
        if (instance is null)
        {
            return Results.NotFound();
        }

        var redact = RedactorFor(options);
        // With no activity snapshot yet, the response still answers 200, with null times and empty
        // lists.
        var activity = await repository.GetSnapshotAsync<ActivitySnapshot>(instance.InstanceId, "activity", ct).ConfigureAwait(false);
        // Transaction age is measured against the snapshot's capture time, not the request time,
        // so it matches the sampled moment. The ! is safe because the list is non-empty only when
        // activity is not null. Request minutes divide milliseconds by 60000.0, so 90000 ms reads
        // 1.5.
        return Results.Ok(new
        {
            Instance = instance.Name,
            SurveyedAt = activity?.CapturedAt,
            OldestTransactionMinutes = activity is null ? null : new
            {
                Transactions = activity.TransactionMinutes,
                TransactionLogMegabytes = activity.TransactionLogMegabytes,
                Requests = activity.RequestMinutes
            },
            Transactions = (activity?.Transactions ?? []).Select(t => new
            {
                t.SessionId,
                t.BeganAt,
                Minutes = t.Age(activity!.CapturedAt).TotalMinutes,
                t.DatabaseName,
                Databases = t.Databases,
                LogMegabytes = t.LogMegabytes,
                t.SessionStatus,
                t.WaitType,
                LoginName = redact.Value(t.LoginName, sensitive : true),
                HostName = redact.Value(t.HostName, sensitive : true),
                ProgramName = redact.Value(t.ProgramName, sensitive : true),
                Statement = redact.Value(t.Statement, sensitive : true)
            }),
            Requests = (activity?.LongRequests ?? []).Select(r => new
            {
                r.SessionId,
                r.StartedAt,
                Minutes = r.ElapsedMs / 60000.0,
                r.Command,
                r.Status,
                r.WaitType,
                DatabaseName = r.DatabaseName,
                r.BlockingSessionId,
                LoginName = redact.Value(r.LoginName, sensitive : true),
                HostName = redact.Value(r.HostName, sensitive : true),
                ProgramName = redact.Value(r.ProgramName, sensitive : true),
                Statement = redact.Value(r.Statement, sensitive : true)
            }),
        });
    }

    private static async Task<IResult> TempdbAsync(string name, InsightRepository repository, IOptions<WebOptions> options, CancellationToken ct)
    {
        var instance = await repository.GetInstanceAsync(name, ct).ConfigureAwait(false);
        if (instance is null)
        {
            return Results.NotFound();
        }

        var redact = RedactorFor(options);
        // When no tempdb snapshot exists, the response holds only the instance name.
        var tempdb = await repository.GetSnapshotAsync<TempdbSnapshot>(instance.InstanceId, "tempdb", ct).ConfigureAwait(false);
        // The cast to object lets the conditional choose between two different anonymous types.
        // Without it, the two branches would have no common type.
        return Results.Ok(tempdb is null ? (object)new { Instance = instance.Name } : new
        {
            Instance = instance.Name,
            SurveyedAt = tempdb.CapturedAt,
            SizeMegabytes = tempdb.SizeMegabytes,
            FreeMegabytes = tempdb.FreeMegabytes,
            FreePercent = tempdb.FreePercent,
            CanGrow = tempdb.CanGrow,
            VersionStoreMegabytes = tempdb.VersionStoreMegabytes,
            UserObjectsMegabytes = tempdb.UserObjectsMegabytes,
            InternalObjectsMegabytes = tempdb.InternalObjectsMegabytes,
            VersionStoreThresholdMegabytes = tempdb.VersionStoreThresholdMegabytes,
            VersionStoreHistory = tempdb.VersionStoreHistory,
            VersionGenerators = tempdb.VersionGenerators,
            OldestSnapshotTransaction = tempdb.OldestSnapshotTransaction is null ? null : new
            {
                SessionId = tempdb.OldestSnapshotTransaction.SessionId,
                ElapsedSeconds = tempdb.OldestSnapshotTransaction.ElapsedSeconds,
                LoginName = redact.Value(tempdb.OldestSnapshotTransaction.LoginName, sensitive : true),
                ProgramName = redact.Value(tempdb.OldestSnapshotTransaction.ProgramName, sensitive : true)
            },
            TopSessions = tempdb.TopSessions.Select(s => new
            {
                s.SessionId,
                s.Since,
                s.UsedMegabytes,
                Status = s.Status,
                LoginName = redact.Value(s.LoginName, sensitive : true),
                ProgramName = redact.Value(s.ProgramName, sensitive : true),
                HostName = redact.Value(s.HostName, sensitive : true)
            }),
            Explanation = new
            {
                VersionStore = MetricAssessment.Explanation("tempdb.version_store_mb"),
                TempdbUsed = MetricAssessment.Explanation("tempdb.used_mb")
            }
        });
    }

    private static async Task<IResult> ReplicationAsync(string name, InsightRepository repository, IOptions<WebOptions> options, CancellationToken ct)
    {
        var instance = await repository.GetInstanceAsync(name, ct).ConfigureAwait(false);
        if (instance is null)
        {
            return Results.NotFound();
        }

        var redact = RedactorFor(options);
        // Every field null-propagates when no replication snapshot exists, and the agent list
        // becomes empty. Redactor.Value keeps null as null, so UnavailableDetail stays null too.
        var replication = await repository.GetSnapshotAsync<ReplicationSnapshot>(instance.InstanceId, "replication", ct).ConfigureAwait(false);
        return Results.Ok(new
        {
            Instance = instance.Name,
            SurveyedAt = replication?.CapturedAt,
            IsDistributor = replication?.IsDistributor,
            DistributionDatabase = replication?.DistributionDatabase,
            Unavailable = replication?.Unavailable,
            UnavailableDetail = redact.Value(replication?.UnavailableDetail, true),
            ErrorsLastDay = replication?.ErrorsLastDay,
            Agents = (replication?.Agents ?? []).Select(a => new
            {
                a.Name,
                PublisherDatabase = a.PublisherDatabase,
                RunStatus = a.RunStatus,
                StatusText = a.StatusText,
                LastRunAt = a.LastRunAt,
                DeliveryLatencyMs = a.DeliveryLatencyMs,
                Comment = redact.Value(a.Comment, true)
            })
        });
    }

    private static async Task<IResult> IndexUsageAsync(string name, InsightRepository repository, CancellationToken ct, int? days = null)
    {
        var instance = await repository.GetInstanceAsync(name, ct).ConfigureAwait(false);
        if (instance is null)
        {
            return Results.NotFound();
        }

        // Index usage allows a longer look-back than the other day-based routes: 1 to 400 days, 30
        // by default.
        var span = Math.Clamp(days ?? 30, 1, 400);
        var now = DateTimeOffset.UtcNow;
        // Capped at 1000 rows and returned without redaction, in the shape the repository
        // produced.
        var usage = await repository.GetIndexUsageAsync(instance.InstanceId, now.AddDays(-span), now, 1000, ct).ConfigureAwait(false);
        // WindowDays echoes the clamped span, so a client that asked for 1000 days sees 400.
        return Results.Ok(new { Instance = instance.Name, WindowDays = span, Indexes = usage });
    }

    private static async Task<IResult> ErrorLogAsync(
        string name, InsightRepository repository, IOptions<WebOptions> options, CancellationToken ct, int? days = null)
    {
        var instance = await repository.GetInstanceAsync(name, ct).ConfigureAwait(false);
        if (instance is null)
        {
            return Results.NotFound();
        }

        var redact = RedactorFor(options);
        var now = DateTimeOffset.UtcNow;
        // Error log events span 1 to 90 days, 7 by default, and are capped at 500. Only the sample
        // text is redacted.
        var events = await repository.GetErrorLogEventsAsync(
            instance.InstanceId, now.AddDays(-Math.Clamp(days ?? 7, 1, 90)), now, 500, ct).ConfigureAwait(false);
        // The snapshot adds the log source and coverage. When it is missing, those fields are null
        // while the events are still listed.
        var snapshot = await repository.GetSnapshotAsync<ErrorLogSnapshot>(instance.InstanceId, "error-log", ct).ConfigureAwait(false);
        return Results.Ok(new
        {
            Instance = instance.Name,
            Source = snapshot?.Source.ToString(),
            Coverage = snapshot?.Coverage,
            SurveyedAt = snapshot?.CapturedAt,
            Events = events.Select(e => new
            {
                Category = e.Category,
                Error = e.Error,
                Severity = e.Severity,
                Count = e.Count,
                FirstAt = e.FirstAt,
                LastAt = e.LastAt,
                Sample = redact.Value(e.Sample, sensitive : true),
                Source = e.Source
            })
        });
    }

    private static async Task<IResult> WaitTypeAsync(
        string name, string waitType, InsightRepository repository, IOptions<WebOptions> options, CancellationToken ct,
        DateTimeOffset? from = null, DateTimeOffset? to = null)
    {
        var (instance, start, end, error) = await WindowAsync(name, repository, from, to, TimeSpan.FromHours(24), ct).ConfigureAwait(false);
        if (error is not null)
        {
            return error;
        }

        // Normalising here makes the lookup, the series and the statements all use one spelling,
        // so ' pageiolatch_sh ' becomes PAGEIOLATCH_SH.
        var type = waitType.Trim().ToUpperInvariant();
        var explanation = WaitKnowledge.Lookup(type);
        // Resolution is chosen exactly as for disks, and the flag is handed to the series query.
        var hourly = TimeWindow.ChooseResolution(start, DateTimeOffset.UtcNow, new RetentionOptions().RawDays) == WindowResolution.Hourly;
        var series = await repository.GetWaitTypeSeriesAsync(instance!.InstanceId, type, start, end, hourly, ct).ConfigureAwait(false);
        // Returns at most 25 statements, with their text redacted as sensitive.
        var statements = await repository.GetWaitTypeStatementsAsync(instance.InstanceId, type, start, end, 25, ct).ConfigureAwait(false);
        var redact = RedactorFor(options);

        // The explanation's members are listed one by one, and the series is returned in the shape
        // the repository produced.
        return Results.Ok(new
        {
            Instance = instance.Name,
            WaitType = type,
            From = start,
            To = end,
            Explanation = new { explanation.Title, explanation.Meaning, explanation.Normal, explanation.Causes, explanation.Actions, explanation.DynamicsAx, explanation.Known },
            Series = series,
            Statements = statements.Select(s => new
            {
                s.QueryKey,
                s.DatabaseName,
                SqlText = redact.Value(s.Text, sensitive : true),
                s.Samples,
                s.Share,
                s.EstimatedWaitSeconds,
                s.AverageWaitMs,
                s.MaxWaitMs,
                s.BlockedSamples
            })
        });
    }

    // --------------------------------------------------------------- helpers

    /// <summary>The redaction belonging to the request — the single decision for every mapped value.</summary>
    private static Redactor RedactorFor(IOptions<WebOptions> options) => new(options.Value.ApiIncludesSensitiveEvidence);

    /// <summary>A finding without fix statement or references — the shape every list uses.</summary>
    private static object FindingSummary(StoredFinding f, Redactor redact) => new
    {
        f.FindingId,
        f.InstanceName,
        f.RuleId,
        Category = Category(f.RuleId),
        f.Subject,
        Severity = f.Severity.ToString(),
        f.Title,
        f.Explanation,
        f.Recommendation,
        Evidence = f.Evidence.Select(e => new
        {
            e.Name,
            Value = redact.Value(e.Value, e.Sensitive)
        }),
        f.FirstSeenAt,
        f.LastSeenAt,
        f.ResolvedAt
    };

    /// <summary>
    /// The rule's area from its id: the middle segment of an id with at least three
    /// dash-separated segments, otherwise the id itself.
    /// </summary>
    public static string Category(string ruleId)
    {
        // A null id throws rather than producing a category.
        ArgumentNullException.ThrowIfNull(ruleId);
        // Example: PERF-CPU-001 splits into three parts and yields CPU, and A-B-C-D yields B.
        // AB-CD has only two parts and is returned whole, as is an id without dashes.
        var parts = ruleId.Split('-');
        if (parts.Length < 3)
        {
            return ruleId;
        }

        return parts[1];
    }

    /// <summary>Turns sensitive values into <see cref="Redacted"/> unless sensitive evidence is included.</summary>
    private sealed class Redactor(bool include)
    {
        /// <summary>
        /// Exposes the flag so RuleStatesAsync can choose its own reason filter instead of calling
        /// Value.
        /// </summary>
        public bool Include => include;

        /// <summary>
        /// A value is replaced only when it is non-null, marked sensitive, and inclusion is off.
        /// sensitive defaults to true, so a bare call redacts. Null stays null in every case, so
        /// optional fields remain null.
        /// </summary>
        public string? Value(string? value, bool sensitive = true) => sensitive && !include && value is not null ? Redacted : value;
    }
}
