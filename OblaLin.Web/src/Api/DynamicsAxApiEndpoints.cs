/*
 * Serves read-only JSON views of Dynamics AX monitoring data through minimal-API handlers that
 * share one route group. Most handlers call LoadAsync to turn the optional instance name into
 * AxInstanceView objects, return 404 when the name is unknown, and then flatten each instance's
 * databases into anonymous rows. The batch-run and sample handlers query InsightRepository
 * directly, using a clamped day window and a row cap. A Redactor built from WebOptions for each
 * request decides whether logins, host names and principal names appear or are replaced.
 */
using System.Globalization;
using Microsoft.Extensions.Options;
using OblaLin.Core.DynamicsAx;
using OblaLin.Repository;

namespace OblaLin.Web.Api;

/// <summary>
/// The REST views behind the console's Dynamics AX paths: databases with their
/// detection problems, the grant script, batch jobs with their own history, number
/// sequences and RecIds with their forecasts, the daily samples behind them and
/// blocking <em>by AX user</em>. The shapes are built from <see cref="DynamicsAxView"/>.
/// Each endpoint is read-only and accepts an optional <c>?instance=&lt;name&gt;</c>;
/// logins, host names and principal names are only returned when
/// <see cref="WebOptions.ApiIncludesSensitiveEvidence"/> allows it.
/// </summary>
public static class DynamicsAxApiEndpoints
{
    /// <summary>
    /// Caps the rows returned by batch-runs and blocking, and is also the per-instance limit passed
    /// to the batch-run query, so the merged list can briefly hold more than this before it is cut.
    /// </summary>
    private const int MaxRuns = 1000;
    /// <summary>
    /// Caps sample rows; the repository is asked for one more than this so the handler can tell
    /// whether rows were left out.
    /// </summary>
    private const int MaxSamples = 10000;

    /// <summary>
    /// Build the Dynamics AX endpoint group, which requires read access, and map every subroute.
    /// </summary>
    public static void Map(IEndpointRouteBuilder app)
    {
        // Fails before any route is registered, so a null builder never leaves a partly mapped
        // group.
        ArgumentNullException.ThrowIfNull(app);

        // DisableAntiforgery, the tag and RequireRead are set on the group, so every MapGet below
        // inherits them without repeating them; a route mapped straight onto app would not.
        var group = app.MapGroup("/api/v1/dynamics-ax")
            .DisableAntiforgery()
            .WithTags("OblaLin Pro API v1")
            .RequireRead();

        // Summaries pair a Danish and an English title, and descriptions document the query
        // parameters; the handlers enforce the parameter rules themselves, not these texts.
        group.MapGet("/databases", DatabasesAsync)
            .WithSummary("AX-databaser: version, skema, firmaer og læseadgang / Recognised Dynamics AX databases")
            .WithDescription("Version (verified only for Axapta 3.0), schema owner (bmssa/dbo), model database, companies, which AX tables the agent may read, the missing tables and the GRANT that gives them. Optional ?instance= limits it to one instance.");
        group.MapGet("/detection-problems", DetectionProblemsAsync)
            .WithSummary("Databaser, AX-genkendelsen ikke kunne læse / Databases the AX detection could not read")
            .WithDescription("Per monitored database: why its metadata could not be read (typically no database user before SQL Server 2014), as shown under Dynamics AX → AX-databaser. Logins are redacted unless sensitive values are allowed. Optional ?instance= limits it to one instance.");
        group.MapGet("/grant-script", GrantScriptAsync)
            .WithSummary("GRANT-sætninger til den valgfri AX-læseadgang / GRANT statements for the optional AX read access")
            .WithDescription("?instance= and ?database= are required. Returns the exact statements for the database (only SELECT on the version's AX system tables) and the full grant-dynamics-ax-read.sql with database and login filled in.");
        group.MapGet("/batch-jobs", BatchJobsAsync)
            .WithSummary("AX-batchjob lige nu med deres egen historik / Dynamics AX batch jobs now")
            .WithDescription("Status, planned and actual start (UTC), how late or how long running, median and 90th percentile of the job's own runs, the raw STATUS counts and what each STATUS value means in this AX version. Optional ?instance= limits it to one instance.");
        group.MapGet("/batch-runs", BatchRunsAsync)
            .WithSummary("Afsluttede AX-batchkørsler / Completed Dynamics AX batch runs")
            .WithDescription("From OblaLin's repository, newest first. ?instance=, ?database=, ?job= (job key) and ?days= (1–365, default 7) filter; at most 1000.");
        group.MapGet("/number-sequences", NumberSequencesAsync)
            .WithSummary("AX-nummerserier med forbrug og prognose / Dynamics AX number sequences")
            .WithDescription("Used share, format capacity, numbers per day and days left from OblaLin's own daily samples, blocked/continuous flags. Optional ?instance= limits it to one instance.");
        group.MapGet("/recids", RecIdsAsync)
            .WithSummary("AX RecId pr. tabel med prognose / Dynamics AX RecId per table")
            .WithDescription("NEXTVAL against the limit (32-bit in Axapta 3.0), per day and days left. Optional ?instance= limits it to one instance.");
        group.MapGet("/sequence-samples", SamplesAsync)
            .WithSummary("Daglige målinger bag prognoserne / Daily samples behind the forecasts")
            .WithDescription("?instance= is required; ?database=, ?kind= (N = number sequence, R = RecId), ?key= and ?days= (1–400, default 30) filter. At most 10,000 rows; the header X-Truncated: true says there are more.");
        group.MapGet("/blocking", BlockingAsync)
            .WithSummary("AX-brugere bag blokering / Dynamics AX users behind blocking")
            .WithDescription("Blocking in AX databases with the AX user from CONTEXT_INFO (AX 2009/2012 with connectioncontext; never in Axapta 3.0/4.0, which the explanation says). ?days= (1–365, default 7). Optional ?instance= limits it to one instance.");
    }

    /// <summary>
    /// Reads the option value each time it is called, so every request gets a Redactor that matches
    /// the current setting; include true keeps all values unchanged.
    /// </summary>
    private static Redactor RedactorFor(IOptions<WebOptions> options) =>
        new(options.Value.ApiIncludesSensitiveEvidence);

    /// <summary>
    /// Returns either the loaded views with a null Problem, or an empty list with a 404 result;
    /// callers must return Problem first when it is set. A null or empty instance skips the
    /// existence check and loads every instance. Only detection-problems passes withProblems as
    /// true.
    /// </summary>
    private static async Task<(IReadOnlyList<AxInstanceView> Instances, IResult? Problem)> LoadAsync(
        InsightRepository repository, string? instance, CancellationToken ct, bool withProblems = false)
    {
        // A known instance that has no AX data still gets 200 with an empty array; only a name the
        // repository cannot find yields 404.
        if (!string.IsNullOrEmpty(instance) && await repository.GetInstanceAsync(instance, ct) is null)
            return ([], Results.NotFound());   // unknown instance — not a 204
        return (await DynamicsAxView.LoadAsync(repository, instance, withProblems, ct), null);
    }

    private static async Task<IResult> DatabasesAsync(
        InsightRepository repository, IOptions<WebOptions> options, CancellationToken ct,
        string? instance = null)
    {
        // Every database of every loaded view becomes one flat row, tagged with its instance name.
        var (views, problem) = await LoadAsync(repository, instance, ct);
        if (problem is not null) return problem;
        Redactor redact = RedactorFor(options);
        return Results.Ok(views.SelectMany(v => v.Databases.Databases.Select(d =>
        {
            // Missing is computed once and used twice: it is returned as is, and its count decides
            // whether Grant is built at all, so Grant is null when the agent can already read
            // every table. The login for the GRANT falls back from the database's own AgentLogin
            // to the snapshot-wide one. The generated SQL goes through redact.Text, so principals
            // are stripped from it when sensitive values are off.
            var missing = AxReadAccess.Missing(d);
            return new
            {
                v.Instance.Name,
                Database = d.Database,
                Version = d.Version.ToString(),
                VersionText = d.VersionText,
                Verified = d.Verified,
                VersionVerification = AxVersions.VerificationText(d.Version),
                Schema = d.Schema,
                ModelDatabase = d.ModelDatabase,
                Companies = d.Companies?.Select(c => new { Id = c.Id, Name = c.Name, Virtual = c.IsVirtual }),
                CompaniesReason = redact.Text(d.CompaniesReason),
                Isolation = d.Isolation.ToString(),
                Notes = redact.Texts(d.Notes),
                Tables = AxReadAccess.Tables(d).Select(t => new
                {
                    Name = d.Schema + "." + t,
                    Readable = d.CanRead(t)
                }),
                Missing = missing,
                Grant = missing.Count == 0 ? null : redact.Text(AxReadAccess.GrantSql(d, d.AgentLogin ?? v.Databases.AgentLogin, missing)),
                CapturedAt = v.Databases.CapturedAt
            };
        })));
    }

    /// <summary>
    /// Problems is read as key/value pairs: the key is the database name and the value is the
    /// reason text, which passes through redaction like the other free text.
    /// </summary>
    private static async Task<IResult> DetectionProblemsAsync(
        InsightRepository repository, IOptions<WebOptions> options, CancellationToken ct,
        string? instance = null)
    {
        var (views, problem) = await LoadAsync(repository, instance, ct, withProblems: true);
        if (problem is not null) return problem;
        Redactor redact = RedactorFor(options);
        return Results.Ok(views.SelectMany(v => v.Databases.Problems.Select(p => new
        {
            v.Instance.Name,
            Database = p.Key,
            Problem = redact.Text(p.Value),
            v.Databases.CapturedAt
        })));
    }

    private static async Task<IResult> GrantScriptAsync(
        InsightRepository repository, IOptions<WebOptions> options, CancellationToken ct,
        string? instance = null, string? database = null)
    {
        // Both parameters are checked before any repository call, so a missing one gives 400 even
        // when the instance does not exist.
        if (string.IsNullOrEmpty(instance) || string.IsNullOrEmpty(database))
            return Results.BadRequest("instance og database er påkrævet.");
        var (views, problem) = await LoadAsync(repository, instance, ct);
        if (problem is not null) return problem;
        // Because instance is non-empty here, LoadAsync filters to that one instance; if it has no
        // AX data the view is null, which falls through to 404 below.
        AxDatabaseSnapshot? db = views.SingleOrDefault()?.Databases;
        // The pattern binds d only when Find returns a non-null database; an unknown database name
        // gives 404.
        if (db?.Find(database) is not { } d) return Results.NotFound();
        Redactor redact = RedactorFor(options);
        string? agentLogin = d.AgentLogin ?? db.AgentLogin;
        string? login = agentLogin;
        // Value is used as a probe: it returns something other than its input only when sensitive
        // values are off and the login is non-null. A null login therefore stays null, while "X"
        // with redaction on becomes "[udeladt]" and triggers the placeholder.
        if (redact.Value(login) != login)
            // Logins are redacted unless sensitive values are allowed; the placeholder
            // keeps the DOMAIN\account$ form.
            login = "DOMÆNE\\svc-oblalin$";
        // The with-expression builds a new copy and rebinds only the local d, so the placeholder
        // user appears in the generated statements without touching the snapshot. It applies only
        // when the login itself was replaced.
        if (login != agentLogin && d.DatabaseUser is not null)
            d = d with { DatabaseUser = "DOMÆNE\\svc-oblalin$" };
        // Statements and Script both use the possibly replaced login, so the two stay consistent.
        // Revoke is a fixed relative path string, not generated content.
        return Results.Ok(new
        {
            Instance = instance,
            Database = d.Database,
            Version = d.Version.ToString(),
            Schema = d.Schema,
            Tables = AxReadAccess.Tables(d),
            Missing = AxReadAccess.Missing(d),
            Statements = AxReadAccess.GrantSql(d, login, null),
            Script = AxReadAccess.Script(d.Database, login),
            Revoke = "db/permissions/revoke-dynamics-ax-read.sql"
        });
    }

    /// <summary>
    /// Views whose Batch snapshot is null are skipped, so an instance with no batch capture simply
    /// adds no rows.
    /// </summary>
    private static async Task<IResult> BatchJobsAsync(
        InsightRepository repository, IOptions<WebOptions> options, CancellationToken ct,
        string? instance = null)
    {
        var (views, problem) = await LoadAsync(repository, instance, ct);
        if (problem is not null) return problem;
        Redactor redact = RedactorFor(options);
        // StatusCounts keys become invariant-culture strings for the JSON object, while
        // StatusValues keeps the numeric code, sorted ascending. The schema adapter is looked up
        // from the database version, and when no adapter exists Name and Meaning are null.
        // RunningMinutes and LateMinutes are measured against the snapshot's CapturedAt, not the
        // request time, so they describe the moment of capture.
        return Results.Ok(views.Where(v => v.Batch is not null).SelectMany(v => v.Batch!.Databases.Select(d => new
        {
            v.Instance.Name,
            Database = d.Database,
            Version = d.Version.ToString(),
            v.Batch!.CapturedAt,
            v.Batch.Thresholds,
            NotMeasurable = redact.Text(d.NotMeasurable),
            Notes = redact.Texts(d.Notes),
            StatusCounts = d.StatusCounts.ToDictionary(
                s => s.Key.ToString(CultureInfo.InvariantCulture), s => s.Value),
            StatusValues = d.StatusCounts.OrderBy(s => s.Key).Select(s => new
            {
                Status = s.Key,
                Name = AxSchemaAdapter.For(d.Version)?.BatchStatus(s.Key).ToString(),
                Meaning = AxSchemaAdapter.For(d.Version) is { } adapter
                    ? DynamicsAxView.StatusText(adapter.BatchStatus(s.Key))
                    : null,
                Count = s.Value
            }),
            Jobs = d.Jobs.Select(j => new
            {
                j.Key,
                j.RecId,
                j.Caption,
                j.Company,
                j.Group,
                Status = j.Status.ToString(),
                StatusCode = j.StatusCode,
                j.PlannedStartUtc,
                j.StartedUtc,
                j.EndedUtc,
                j.FirstSeenExecutingUtc,
                RunningMinutes = j.Running(v.Batch.CapturedAt)?.TotalMinutes,
                LateMinutes = j.Late(v.Batch.CapturedAt)?.TotalMinutes,
                HistoryRuns = j.HistoryRuns,
                MedianSeconds = j.MedianSeconds,
                P90Seconds = j.P90Seconds,
                LastRunSeconds = j.LastRunSeconds,
                LastRunStatus = j.LastRunStatus?.ToString(),
                LastRunEnded = j.LastRunEndedUtc
            })
        })));
    }

    /// <summary>
    /// Takes no options parameter, so none of these run fields go through a Redactor.
    /// </summary>
    private static async Task<IResult> BatchRunsAsync(
        InsightRepository repository, CancellationToken ct,
        string? instance = null, string? database = null, string? job = null, int? days = null)
    {
        var (views, problem) = await LoadAsync(repository, instance, ct);
        if (problem is not null) return problem;
        // now is taken once so every instance is queried over the same window; days null gives 7,
        // 0 becomes 1 and 500 becomes 365.
        var now = DateTimeOffset.UtcNow;
        // Each instance is queried separately, each capped at MaxRuns. The merged list is then
        // sorted by EndedAt descending and cut again; with two instances returning 1000 runs each,
        // only the newest 1000 of the 2000 survive.
        List<StoredAxBatchRun> runs = [];
        foreach (AxInstanceView v in views)
            runs.AddRange(await repository.GetAxBatchRunsAsync(
                v.Instance.InstanceId, database, job, now.AddDays(-Math.Clamp(days ?? 7, 1, 365)), now, MaxRuns, ct));
        return Results.Ok(runs.OrderByDescending(r => r.EndedAt).Take(MaxRuns).Select(r => new
        {
            r.InstanceName,
            r.DatabaseName,
            JobKey = r.JobKey,
            RunKey = r.RunKey,
            Caption = r.Caption,
            Company = r.Company,
            StartedAt = r.StartedAt,
            EndedAt = r.EndedAt,
            DurationSeconds = r.Duration.TotalSeconds,
            Status = r.Status.ToString()
        }));
    }

    /// <summary>
    /// A sequence with no Forecast still appears, with PerDay, DaysLeft and BasisDays set to null.
    /// </summary>
    private static async Task<IResult> NumberSequencesAsync(
        InsightRepository repository, IOptions<WebOptions> options, CancellationToken ct,
        string? instance = null)
    {
        var (views, problem) = await LoadAsync(repository, instance, ct);
        if (problem is not null) return problem;
        Redactor redact = RedactorFor(options);
        return Results.Ok(views.Where(v => v.Sequences is not null).SelectMany(v =>
            v.Sequences!.Databases.Select(d => new
            {
                v.Instance.Name,
                Database = d.Database,
                Version = d.Version.ToString(),
                v.Sequences!.CapturedAt,
                v.Sequences.Thresholds,
                NotMeasurable = redact.Text(d.NumberSequencesNotMeasurable),
                Notes = redact.Texts(d.Notes),
                NumberSequences = d.NumberSequences.Select(s => new
                {
                    Key = s.Key,
                    Company = s.Company,
                    Code = s.Code,
                    Text = s.Text,
                    Lowest = s.Lowest,
                    Highest = s.Highest,
                    Next = s.Next,
                    Format = s.Format,
                    FormatDigits = s.FormatDigits,
                    FormatCapacity = s.FormatCapacity,
                    FormatTooShort = s.FormatTooShort,
                    Max = s.Max,
                    UsedPercent = s.UsedPercent,
                    Remaining = s.Remaining,
                    Blocked = s.Blocked,
                    Referenced = s.Referenced,
                    Continuous = s.Continuous,
                    Cyclic = s.Cyclic,
                    Manual = s.Manual,
                    LastCleanUtc = s.LastCleanUtc,
                    CleanIntervalHours = s.CleanIntervalHours,
                    PerDay = s.Forecast?.PerDay,
                    DaysLeft = s.Forecast?.DaysLeft,
                    BasisDays = s.Forecast?.BasisDays
                })
            })));
    }

    /// <summary>
    /// Reads from the same Sequences snapshot as the number-sequence handler but uses the RecId
    /// not-measurable reason, and the database Notes are not included.
    /// </summary>
    private static async Task<IResult> RecIdsAsync(
        InsightRepository repository, IOptions<WebOptions> options, CancellationToken ct,
        string? instance = null)
    {
        var (views, problem) = await LoadAsync(repository, instance, ct);
        if (problem is not null) return problem;
        Redactor redact = RedactorFor(options);
        return Results.Ok(views.Where(v => v.Sequences is not null).SelectMany(v =>
            v.Sequences!.Databases.Select(d => new
            {
                v.Instance.Name,
                Database = d.Database,
                Version = d.Version.ToString(),
                v.Sequences!.CapturedAt,
                v.Sequences.Thresholds,
                NotMeasurable = redact.Text(d.RecIdsNotMeasurable),
                RecIds = d.RecIds.Select(r => new
                {
                    Key = r.Key,
                    TableId = r.TableId,
                    TableName = r.TableName,
                    Company = r.Company,
                    Next = r.Next,
                    Max = r.Max,
                    Bits = r.Bits,
                    UsedPercent = r.UsedPercent,
                    Remaining = r.Remaining,
                    PerDay = r.Forecast?.PerDay,
                    DaysLeft = r.Forecast?.DaysLeft,
                    BasisDays = r.Forecast?.BasisDays
                })
            })));
    }

    /// <summary>
    /// The instance is checked here and not through LoadAsync, so a missing or unknown instance
    /// gives 400 instead of 404.
    /// </summary>
    private static async Task<IResult> SamplesAsync(
        HttpContext context, InsightRepository repository, CancellationToken ct,
        string? instance = null, string? database = null, string? kind = null,
        string? key = null, int? days = null)
    {
        if (string.IsNullOrEmpty(instance) ||
            await repository.GetInstanceAsync(instance, ct).ConfigureAwait(false) is not { } i)
            return Results.BadRequest("instance er påkrævet og skal være en kendt instans.");
        // The match is case-insensitive: null or empty means no kind filter, "n" becomes 'N' and
        // "r" becomes 'R'. Any other value maps to the '?' sentinel, which is rejected on the next
        // line.
        char? k = kind?.ToUpperInvariant() switch
        {
            null or "" => null,
            "N" => 'N',
            "R" => 'R',
            _ => '?'
        };
        if (k is '?') return Results.BadRequest("kind skal være N (nummerserie) eller R (RecId).");
        // days defaults to 30 and is clamped to 1–400; asking for MaxSamples + 1 rows is what
        // makes truncation detectable.
        IReadOnlyList<StoredAxSequenceSample> samples = await repository.GetAxSequenceSamplesAsync(
            i.InstanceId, database, k, key, DateTimeOffset.UtcNow.AddDays(-Math.Clamp(days ?? 30, 1, 400)),
            MaxSamples + 1, ct);
        // The header is set before the result is returned; Take then drops the extra row, so at
        // most 10,000 rows go out.
        if (samples.Count > MaxSamples) context.Response.Headers["X-Truncated"] = "true";
        return Results.Ok(samples.Take(MaxSamples).Select(s => new
        {
            Database = s.DatabaseName,
            Kind = s.Kind.ToString(),
            Key = s.SequenceKey,
            SampledAt = s.SampledAt,
            Value = s.Value
        }));
    }

    /// <summary>
    /// The blocking rows come from DynamicsAxView over the same views, so the instance filter still
    /// applies; days defaults to 7 and is clamped to 1–365, and at most MaxRuns rows are returned.
    /// </summary>
    private static async Task<IResult> BlockingAsync(
        InsightRepository repository, IOptions<WebOptions> options, CancellationToken ct,
        string? instance = null, int? days = null)
    {
        var (views, problem) = await LoadAsync(repository, instance, ct);
        if (problem is not null) return problem;
        Redactor redact = RedactorFor(options);
        IReadOnlyList<AxBlockingRow> rows = await DynamicsAxView.BlockingAsync(
            repository, views, DateTimeOffset.UtcNow.AddDays(-Math.Clamp(days ?? 7, 1, 365)), ct);
        return Results.Ok(rows.Take(MaxRuns).Select(r => new
        {
            Instance = r.Instance,
            Database = r.Database,
            Version = r.Version.ToString(),
            SampledAt = r.SampledAt,
            BlockedCount = r.BlockedCount,
            MaxWaitMs = r.MaxWaitMs,
            AxUser = redact.Value(r.Identity.AxUser),
            AxSessionId = r.Identity.AxSessionId,
            Source = r.Identity.Source,
            Explanation = r.Identity.Explanation,
            HeadSessionId = r.Head.SessionId,
            HeadStatus = r.Head.Status,
            HeadOpenTransactionCount = r.Head.OpenTransactionCount,
            HeadHostName = redact.Value(r.Head.HostName),
            HeadProgramName = redact.Value(r.Head.ProgramName),
            HeadLoginName = redact.Value(r.Head.LoginName),
            HeadSqlTextSample = redact.Value(r.Head.SqlText),
            RawContext = redact.Value(r.Identity.RawContext)
        }));
    }

    /// <summary>
    /// include comes from ApiIncludesSensitiveEvidence; when it is true every method passes its
    /// input through unchanged.
    /// </summary>
    private sealed class Redactor(bool include)
    {
        /// <summary>
        /// Null stays null so absent fields stay absent; any other value, even an empty string,
        /// becomes the fixed placeholder when include is false.
        /// </summary>
        public string? Value(string? value) => include || value is null ? value : "[udeladt]";

        /// <summary>
        /// Free text is not blanked but passed through AxReadAccess.WithoutPrincipals, so the rest
        /// of a message survives.
        /// </summary>
        public string? Text(string? text) => include ? text : AxReadAccess.WithoutPrincipals(text);

        /// <summary>
        /// Always returns a new list, and a null result from Text becomes an empty string, so the
        /// JSON array never holds nulls.
        /// </summary>
        public List<string> Texts(IEnumerable<string> texts) => texts.Select(t => Text(t) ?? "").ToList();
    }
}
