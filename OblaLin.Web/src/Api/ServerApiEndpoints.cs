/*
 * Maps the /api/v1 HTTP endpoints for Windows servers, synthetic checks and their findings, and
 * turns the repository's rows and snapshots into anonymous JSON objects. Every route sits in one
 * group that needs read access, and each handler that changes state asks InstanceSetup.MayChange
 * first and answers 403 before touching anything. Adds and updates go through ServerSetup, whose
 * Outcome becomes 404, 422, 409 or success; the handler then reads the row again and renders it
 * the same way the GET endpoints do. Texts that may carry accounts, logins or addresses pass
 * through a Sensitive value built from WebOptions for each request, so one setting decides
 * redaction across these responses.
 */
using System.Globalization;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Options;
using OblaLin.Core.Configuration;
using OblaLin.Core.Findings;
using OblaLin.Core.Servers;
using OblaLin.Core.SyntheticChecks;
using OblaLin.Repository;

namespace OblaLin.Web.Api;

/// <summary>
/// Desired state for a Windows server's pause flag, role and services. Every field is optional;
/// only the given ones change.
/// </summary>
public sealed record WindowsServerPatch(
    [property: JsonPropertyName("paused")] bool? Paused,
    [property: JsonPropertyName("role")] string? Role,
    [property: JsonPropertyName("watchedServices")] IReadOnlyList<string?>? WatchedServices,
    [property: JsonPropertyName("ignoredServices")] IReadOnlyList<string?>? IgnoredServices);

/// <summary>A synthetic check to add or change.</summary>
public sealed record SyntheticCheckBody(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("serverId")] int? ServerId,
    [property: JsonPropertyName("settings")] SyntheticCheckSettings? Settings,
    [property: JsonPropertyName("password")] string? Password,
    [property: JsonPropertyName("intervalSeconds")] int IntervalSeconds,
    [property: JsonPropertyName("timeoutSeconds")] int TimeoutSeconds);

/// <summary>
/// Desired state for a synthetic check. Every field is optional; only the pause flag is
/// applied here.
/// </summary>
public sealed record SyntheticCheckPatch(
    [property: JsonPropertyName("name")] string? Name,
    [property: JsonPropertyName("serverId")] int? ServerId,
    [property: JsonPropertyName("paused")] bool? Paused,
    [property: JsonPropertyName("settings")] SyntheticCheckSettings? Settings,
    [property: JsonPropertyName("password")] string? Password,
    [property: JsonPropertyName("intervalSeconds")] int? IntervalSeconds,
    [property: JsonPropertyName("timeoutSeconds")] int? TimeoutSeconds);

/// <summary>
/// The API for Windows servers, synthetic checks and their findings, under /api/v1.
/// Reads come from the stored snapshots, so they are as fresh as the agent's last run.
/// </summary>
public static class ServerApiEndpoints
{
    /// <summary>One page of findings, at most.</summary>
    public const int MaxFindingPage = 500;

    /// <summary>Adds the endpoints to <paramref name="app"/>.</summary>
    public static void Map(IEndpointRouteBuilder app)
    {
        // A null builder fails here at once, before any route is registered, rather than with a
        // less clear error inside MapGroup.
        ArgumentNullException.ThrowIfNull(app);
        // Every route below is mapped on this group, so read access applies to all of them. Write
        // access is not set on the routes; each changing handler checks it itself through
        // InstanceSetup.MayChange. Antiforgery is off for the whole group, so form posts are not
        // asked for an antiforgery token.
        RouteGroupBuilder group = ApiScopes.RequireRead(
            app.MapGroup("/api/v1")
                .DisableAntiforgery()
                .WithTags("OblaLin Pro API v1"));

        // The list and the single GET share one description because both render servers through
        // the same Json(WindowsServerRow, ...) shape.
        group.MapGet("/windows-servers", ListServersAsync)
            .WithSummary("Windows-servere med status / Windows servers")
            .WithDescription(
                "With the latest CPU and memory (last 10 minutes), the fullest disk, the disk "
                + "that will be full first and the active findings per severity (none for a " +
                "paused server), as on the page Windows-servere. The agent's account, logins " +
                "and user names are \"[udeladt]\" unless " +
                "OblaLin:Web:ApiIncludesSensitiveEvidence is on.");

        // The body binds to WindowsServerBody, whose fields are copied into a ServerInput in
        // AddServerAsync; validation and the queued test happen in ServerSetup.
        group.MapPost("/windows-servers", AddServerAsync)
            .WithSummary("Tilføj en Windows-server / Add a Windows server")
            .WithDescription(
                "201 Created. The agent tests the connection and rights at once "
                + "(serverTestRequestId). Service lists are trimmed and duplicates removed. "
                + "Needs scope config:write for tokens, or for Windows users "
                + "OblaLin:Web:AdminGroups (empty: the web server's local Administrators).");

        // The {id:int} constraint means a non-numeric id does not match this route at all, so
        // ASP.NET Core routing answers 404 before the handler runs.
        group.MapGet("/windows-servers/{id:int}", GetServerAsync)
            .WithSummary("Én Windows-server / One Windows server")
            .WithDescription(
                "With the latest CPU and memory (last 10 minutes), the fullest disk, the disk "
                + "that will be full first and the active findings per severity (none for a " +
                "paused server), as on the page Windows-servere. The agent's account, logins " +
                "and user names are \"[udeladt]\" unless " +
                "OblaLin:Web:ApiIncludesSensitiveEvidence is on.");

        // PATCH reads WindowsServerPatch: role and service lists go to
        // ServerSetup.UpdateServerAsync, and the pause flag is set separately afterwards.
        group.MapPatch("/windows-servers/{id:int}", PatchServerAsync)
            .WithSummary("Pause, rolle, overvågede og ignorerede tjenester / Pause, role, watched and ignored services")
            .WithDescription((
                "Needs scope config:write for tokens, or for Windows users "
                + "OblaLin:Web:AdminGroups (empty: the web server's local Administrators).").Trim());

        // The handler maps the repository's ConfigurationChangeOutcome to 204, 409 or 404; the 409
        // text tells the caller to pause a SQL Server host instead.
        group.MapDelete("/windows-servers/{id:int}", RemoveServerAsync)
            .WithSummary("Stop overvågningen af en server / Remove a Windows server")
            .WithDescription(
                "204. Collected data is kept. The server's synthetic checks are kept without the " +
                "server (and its service). 409 for a SQL Server host (it follows its instances; " +
                "pause it instead). Needs scope config:write for tokens, or for Windows users " +
                "OblaLin:Web:AdminGroups (empty: the web server's local Administrators).");

        // Returns 202 with a Location pointing at /api/v1/agent-requests/{requestId}, built by the
        // private Accepted helper.
        group.MapPost("/windows-servers/{id:int}/test", TestServerAsync)
            .WithSummary("Test forbindelse og rettigheder fra agenten / Test the connection and rights from the agent")
            .WithDescription(
                "202 Accepted with requestId. A test already waiting for the agent is returned " +
                "instead of a new one. Needs scope config:write for tokens, or for Windows users " +
                "OblaLin:Web:AdminGroups (empty: the web server's local Administrators).");

        // Answers 204 until a ServerTest request exists for the server, and 404 when the server
        // itself is unknown.
        group.MapGet("/windows-servers/{id:int}/test", LatestTestAsync)
            .WithSummary("Seneste test og manglende rettigheder / Latest test and missing rights")
            .WithDescription((
                "The agent's account, logins and user names are \"[udeladt]\" unless " +
                "OblaLin:Web:ApiIncludesSensitiveEvidence is on.").Trim());

        // The script and account come from ServerSetup.GrantScriptAsync; when sensitive evidence
        // is off and an account is known, the handler swaps in ServerGrantScript.Template()
        // instead.
        group.MapGet("/windows-servers/{id:int}/grant-script", GrantScriptAsync)
            .WithSummary("PowerShell-script med least-privilege-rettigheder til agentens konto / Least-privilege grant script for the agent's account")
            .WithDescription(
                "With the agent's account filled in only when " +
                "OblaLin:Web:ApiIncludesSensitiveEvidence is on; otherwise the shipped script " +
                "with its placeholder (give the account with -Account). Run it with -WhatIf first.");

        // The hours query value is clamped in PerformanceAsync to 1–744, with 24 when it is left
        // out.
        group.MapGet("/windows-servers/{id:int}/performance", PerformanceAsync)
            .WithSummary("CPU og hukommelse pr. minut (hours, standard 24) / CPU and memory per minute");

        // Forecasts are matched to disks by volume name, ignoring case, inside DisksAsync.
        group.MapGet("/windows-servers/{id:int}/disks", DisksAsync)
            .WithSummary("Diske med ledig plads og prognose / Disks with free space and forecast")
            .WithDescription(
                "forecast.historyDays: how many days of OblaLin's own samples the forecast "
                + "is computed from.");

        // The watched and ignored lists come from the server row, the service states from the
        // latest "services" snapshot.
        group.MapGet("/windows-servers/{id:int}/services", ServicesAsync)
            .WithSummary("Tjenester / Services");

        // The period comes from the days query value, clamped to 1–90; the snapshot fields
        // describe the latest collection, not the period.
        group.MapGet("/windows-servers/{id:int}/events", EventsAsync)
            .WithSummary("Grupperede fejl fra hændelsesloggen (days, standard 1) / Grouped event log errors")
            .WithDescription(
                "{ capturedAt, method, ignored, coverage, events }: how the latest collection "
                + "read the logs, how many events it left out as known noise, why less may be "
                + "seen, and the groups last seen in the period (days 1–90). Samples are "
                + "\"[udeladt]\" unless OblaLin:Web:ApiIncludesSensitiveEvidence is on.");

        // Result codes are shown as hex with a text from TaskResults, and each task carries a
        // failed flag.
        group.MapGet("/windows-servers/{id:int}/tasks", TasksAsync)
            .WithSummary("Overvågede planlagte opgaver / Watched scheduled tasks");

        // The lambda binds the scope string "Server", so one RuleStatesAsync serves both servers
        // and checks; the check route below passes "Check". These strings also key the finding
        // counts and must match what the repository stores.
        group.MapGet("/windows-servers/{id:int}/rule-states",
                (int id, InsightRepository repository, IOptions<WebOptions> options, CancellationToken ct) =>
                    RuleStatesAsync("Server", id, repository, options, ct))
            .WithSummary("Reglernes udfald på serveren / Rule outcomes on the server")
            .WithDescription((
                "The agent's account, logins and user names are \"[udeladt]\" unless " +
                "OblaLin:Web:ApiIncludesSensitiveEvidence is on.").Trim());

        // The query names status, scope, id, limit and continuation bind by name to the optional
        // parameters of FindingsAsync.
        group.MapGet("/server-findings", FindingsAsync)
            .WithSummary("Fund på Windows-servere og syntetiske tjek / Findings on Windows servers and synthetic checks")
            .WithDescription(
                "status=active|resolved|all (default active), scope=server|check, id (with "
                + "scope), limit (1–500, default 100), continuation. Active leaves out removed "
                + "servers and checks, and paused ones unless scope and id name one (as on the "
                + "pages). Returns an array. More pages: the response header X-Continuation " +
                "holds the value for ?continuation=.");
        // {id:long} because finding ids are long, unlike the int ids of servers and checks.
        group.MapGet("/server-findings/{id:long}", FindingAsync)
            .WithSummary("Ét fund på en server eller et tjek, med historik / One server or check finding with history")
            .WithDescription(
                "history: the earlier occurrences of the same finding (same server or check, "
                + "rule and subject), newest first.");

        // Each check carries the active finding counts keyed by ("Check", id), from the same
        // counts query the servers use.
        group.MapGet("/synthetic-checks", ListChecksAsync)
            .WithSummary("Syntetiske tjek med seneste resultat / Synthetic checks")
            .WithDescription(
                "With the active findings per severity (none for a paused check). The query of an " +
                "HTTP address, SQL logins and user names are \"[udeladt]\" unless " +
                "OblaLin:Web:ApiIncludesSensitiveEvidence is on.");

        // Kinds are validated by ServerSetup.AddCheckAsync; an unknown kind comes back as a 422
        // from Invalid.
        group.MapPost("/synthetic-checks", AddCheckAsync)
            .WithSummary("Tilføj et syntetisk tjek / Add a synthetic check")
            .WithDescription(
                "201 Created; the agent runs it at once (runRequestId). Kinds: Tcp, Http, Sql, Dns, " +
                "AxLogon. Needs scope config:write for tokens, or for Windows users " +
                "OblaLin:Web:AdminGroups (empty: the web server's local Administrators).");

        // GET gives 404 for an id the repository no longer returns, such as a removed check.
        group.MapGet("/synthetic-checks/{id:int}", GetCheckAsync)
            .WithSummary("Ét syntetisk tjek / One synthetic check")
            .WithDescription(
                "The query of an HTTP address, SQL logins and user names are \"[udeladt]\" unless " +
                "OblaLin:Web:ApiIncludesSensitiveEvidence is on.");

        // PUT replaces the whole definition from SyntheticCheckBody, so missing settings become an
        // empty SyntheticCheckSettings through Input.
        group.MapPut("/synthetic-checks/{id:int}", UpdateCheckAsync)
            .WithSummary("Ret et syntetisk tjek / Change a synthetic check")
            .WithDescription(
                "The kind cannot change. A SQL login password must be given again when server, port " +
                "or login change. Give the full address and login again: the redacted values from GET " +
                "are not real ones. Needs scope config:write for tokens, or for Windows users " +
                "OblaLin:Web:AdminGroups (empty: the web server's local Administrators).");

        // Only the paused field of SyntheticCheckPatch is read by PatchCheckAsync; the response is
        // the check as stored afterwards.
        group.MapPatch("/synthetic-checks/{id:int}", PatchCheckAsync)
            .WithSummary("Sæt på pause eller genoptag / Pause or resume")
            .WithDescription((
                "Needs scope config:write for tokens, or for Windows users " +
                "OblaLin:Web:AdminGroups (empty: the web server's local Administrators).").Trim());

        // The repository call returns a bool: true gives 204, false gives 404.
        group.MapDelete("/synthetic-checks/{id:int}", RemoveCheckAsync)
            .WithSummary("Fjern et syntetisk tjek / Remove a synthetic check")
            .WithDescription(
                "204. The sealed password is deleted at once; results and findings follow " +
                "retention. Needs scope config:write for tokens, or for Windows users " +
                "OblaLin:Web:AdminGroups (empty: the web server's local Administrators).");

        // A paused check makes ServerSetup report Conflict, which RunCheckAsync turns into a 409
        // problem with the outcome's error as detail.
        group.MapPost("/synthetic-checks/{id:int}/run", RunCheckAsync)
            .WithSummary("Kør tjekket nu fra agenten / Run the check now from the agent")
            .WithDescription(
                "202 Accepted with requestId. A run already waiting for the agent is returned " +
                "instead of a new one. 409 for a paused check. Needs scope config:write for " +
                "tokens, or for Windows users OblaLin:Web:AdminGroups (empty: the web " +
                "server's local Administrators).");

        // The hours query value is clamped in ResultsAsync to 1–744, with 24 when it is left out.
        group.MapGet("/synthetic-checks/{id:int}/results", ResultsAsync)
            .WithSummary("Seneste kørsler (hours, standard 24) / Latest runs")
            .WithDescription(
                "A failed run's message and details marked sensitive are \"[udeladt]\" unless " +
                "OblaLin:Web:ApiIncludesSensitiveEvidence is on.");

        // Same handler as the server rule states, bound to the scope string "Check", so existence
        // is checked against the synthetic checks instead.
        group.MapGet("/synthetic-checks/{id:int}/rule-states",
                (int id, InsightRepository repository, IOptions<WebOptions> options, CancellationToken ct) =>
                    RuleStatesAsync("Check", id, repository, options, ct))
            .WithSummary("Reglernes udfald på tjekket / Rule outcomes on the check")
            .WithDescription((
                "The agent's account, logins and user names are \"[udeladt]\" unless " +
                "OblaLin:Web:ApiIncludesSensitiveEvidence is on.").Trim());
    }

    /// <summary>403 with the same wording as the administration pages.</summary>
    private static IResult Forbidden() =>
        Results.Problem(
            "Ændringer kræver scope \"config:write\" (API-token) eller medlemskab af en gruppe i "
            + "OblaLin:Web:AdminGroups (er den tom: den lokale gruppe Administratorer på webserveren).",
            statusCode: StatusCodes.Status403Forbidden,
            title: "Ikke tilladt");

    /// <summary>422 with a wording from OblaLin.Core.</summary>
    private static IResult Invalid(string detail) =>
        Results.Problem(detail, statusCode: StatusCodes.Status422UnprocessableEntity, title: "Ugyldig");

    /// <summary>A severity-count object with the exact severities as keys.</summary>
    private static object Counts(IReadOnlyDictionary<Severity, int>? counts) => new
    {
        critical = counts?.GetValueOrDefault(Severity.Critical) ?? 0,
        abnormal = counts?.GetValueOrDefault(Severity.High) ?? 0,
        warning = counts?.GetValueOrDefault(Severity.Medium) ?? 0,
        attention = counts?.GetValueOrDefault(Severity.Low) ?? 0,
        information = counts?.GetValueOrDefault(Severity.Info) ?? 0,
    };

    /// <summary>A Windows server for the API, with its running status.</summary>
    private static object Json(
        WindowsServerRow w, Sensitive s, WindowsServerOverview? overview,
        IReadOnlyDictionary<Severity, int>? counts) => new
        {
            id = w.ServerId,
            name = w.Name,
            host = w.Host,
            role = w.Role,
            kind = w.IsSqlHost ? "sqlHost" : "web",
            paused = w.Paused,
            watchedServices = w.Watched,
            ignoredServices = w.Ignored,
            reachable = w.Reachable,
            lastContactAt = w.LastContactAt,
            lastErrorAt = w.LastErrorAt,
            lastError = s.ServerText(w.LastError),
            protocol = w.Protocol,
            operatingSystem = w.OperatingSystem,
            osVersion = w.OsVersion,
            lastBootUpTime = w.LastBootUpTime,
            totalMemoryMb = w.TotalMemoryMb,
            logicalProcessors = w.LogicalProcessors,
            // What the agent could read, area by area, and the right each area needs.
            areas = w.Areas.Select(a => new
            {
                area = a.Area,
                ok = a.Ok,
                detail = s.ServerText(a.Detail),
                right = a.Right,
            }),
            latest = overview?.Latest is { } p ? new
            {
                capturedAt = p.SampledAt,
                cpuPercent = p.CpuPercent,
                availableMb = p.AvailableMb,
                availablePct = p.AvailablePct,
            } : null,
            worstDisk = overview?.WorstDisk is { } d ? new
            {
                volume = d.Volume,
                label = d.Label,
                sizeGb = d.SizeGb,
                freeGb = d.FreeGb,
                freePercent = d.FreePercent,
            } : null,
            // The disk that will be full first, by the forecast of the latest disk snapshot.
            soonestFull = overview?.SoonestFull is { } full && overview.Disks is { } ds ? new
            {
                volume = full.Volume,
                daysUntilFull = full.DaysUntilFull,
                fullAt = full.FullAt(ds.CapturedAt),
                text = full.Describe(),
            } : null,
            counts = Counts(counts),
            createdAt = w.CreatedAt,
            createdBy = s.Value(w.CreatedBy),
            updatedAt = w.UpdatedAt,
            updatedBy = s.Value(w.UpdatedBy),
        };

    /// <summary>A synthetic check's definition, for editing.</summary>
    private static object Json(SyntheticCheckSettings c, Sensitive s) => new
    {
        host = c.Host,
        port = c.Port,
        url = s.Url(c.Url),
        expectedStatus = c.ExpectedStatus,
        expectedText = c.ExpectedText,
        useWindowsAuthentication = c.UseWindowsAuthentication,
        allowInvalidCertificate = c.AllowInvalidCertificate,
        server = c.Server,
        database = c.Database,
        authentication = c.Authentication,
        userName = s.Value(c.UserName),
        encryption = c.Encryption,
        trustServerCertificate = c.TrustServerCertificate,
        query = c.Query,
        expectedAddresses = c.ExpectedAddresses,
        company = c.Company,
        objectServer = c.ObjectServer,
        configuration = c.Configuration,
        businessConnectorLogon = c.BusinessConnectorLogon,
        serviceName = c.ServiceName,
        warnMilliseconds = c.WarnMilliseconds,
    };

    /// <summary>A synthetic check, with what the last run found.</summary>
    private static object Json(SyntheticCheckRow c, Sensitive s,
        IReadOnlyDictionary<Severity, int>? counts) => new
        {
            id = c.CheckId,
            name = c.Name,
            kind = c.Kind,
            serverId = c.ServerId,
            serverName = c.ServerName,
            target = s.Target(c.Kind, c.Settings),
            intervalSeconds = c.IntervalSeconds,
            timeoutSeconds = c.TimeoutSeconds,
            paused = c.Paused,
            settings = Json(c.Settings, s),
            hasPassword = c.HasSecret,
            passwordError = s.ServerText(c.SecretError),
            lastRunAt = c.LastRunAt,
            lastSuccess = c.LastSuccess,
            lastDurationMs = c.LastDurationMs,
            lastMessage = c.LastSuccess == false ? s.Value(c.LastMessage) : c.LastMessage,
            consecutiveFailures = c.ConsecutiveFailures,
            counts = Counts(counts),
            createdAt = c.CreatedAt,
            createdBy = s.Value(c.CreatedBy),
            updatedAt = c.UpdatedAt,
            updatedBy = s.Value(c.UpdatedBy),
        };

    /// <summary>
    /// A stored finding: on which server or synthetic check it stands, whether it is still
    /// active, the evidence as redacted for the audience, and the references.
    /// </summary>
    private static object Json(StoredServerFinding f, Sensitive s) => new
    {
        id = f.FindingId,
        scope = f.Scope == "Server" ? "server" : "check",
        scopeId = f.ScopeId,
        scopeName = f.ScopeName,
        scopePaused = f.ScopePaused,
        scopeRemoved = f.ScopeRemoved,
        status = f.ResolvedAt is null ? "active" : "resolved",
        ruleId = f.RuleId,
        subject = f.Subject,
        severity = f.Severity.ToString(),
        title = s.ServerText(f.Title),
        explanation = s.ServerText(f.Explanation),
        recommendation = s.ServerText(f.Recommendation),
        evidence = f.Evidence.Select(e => new
        {
            name = e.Name,
            value = s.Value(e.Value, e.Sensitive),
            sensitive = e.Sensitive,
        }),
        references = f.References.Select(r => new { title = r.Title, url = r.Url }),
        firstSeenAt = f.FirstSeenAt,
        lastSeenAt = f.LastSeenAt,
        resolvedAt = f.ResolvedAt,
    };

    /// <summary>
    /// 202 with where the change can be followed: GET /agent-requests/{id}.
    /// </summary>
    private static IResult Accepted(AgentRequestRow request, Sensitive s) =>
        Results.Accepted(
            $"/api/v1/agent-requests/{request.RequestId}",
            ConfigurationApiEndpoints.Json(request, s));

    /// <summary>Both views over the stored state: Windows-server statuses and finding counts.</summary>
    private static async Task<(IReadOnlyDictionary<int, WindowsServerOverview> Overviews,
        IReadOnlyDictionary<(string Scope, int Id), IReadOnlyDictionary<Severity, int>> Counts)>
        OverviewAsync(InsightRepository repository, CancellationToken ct)
    {
        // The latest sample from the last ten minutes.
        IReadOnlyDictionary<int, WindowsServerOverview> overviews = await repository
            .GetWindowsServerOverviewsAsync(DateTimeOffset.UtcNow.AddMinutes(-10), ct)
            .ConfigureAwait(false);
        // Counts are keyed by ("Server", id) or ("Check", id); the same dictionary serves both
        // servers and checks.
        IReadOnlyDictionary<(string Scope, int Id), IReadOnlyDictionary<Severity, int>> counts =
            await repository.GetServerFindingCountsAsync(ct).ConfigureAwait(false);
        // Returned as a tuple so callers deconstruct both views from one call.
        return (overviews, counts);
    }

    /// <summary>One Windows server with its overview and finding counts, ready to render.</summary>
    private static async Task<object> ServerJsonAsync(
        WindowsServerRow row, InsightRepository repository, Sensitive s, CancellationToken ct)
    {
        (IReadOnlyDictionary<int, WindowsServerOverview> overviews,
            IReadOnlyDictionary<(string Scope, int Id), IReadOnlyDictionary<Severity, int>> counts) =
                await OverviewAsync(repository, ct).ConfigureAwait(false);
        // Both lookups use GetValueOrDefault, so a server without a recent sample or without
        // active findings still renders, with null status fields and zero counts.
        return Json(row, s, overviews.GetValueOrDefault(row.ServerId),
            counts.GetValueOrDefault(("Server", row.ServerId)));
    }

    /// <summary>
    /// Every Windows server, with the latest CPU and memory (last 10 minutes), the fullest
    /// disk and the active findings per severity.
    /// </summary>
    private static async Task<IResult> ListServersAsync(
        InsightRepository repository, IOptions<WebOptions> options, CancellationToken ct)
    {
        // Built once per request and shared by every server in the list, so all items follow the
        // same redaction setting.
        Sensitive s = Sensitive.For(options);
        // The servers are read first and the overviews second; each server is then matched to its
        // overview and counts by ServerId.
        IReadOnlyList<WindowsServerRow> servers = await repository.GetWindowsServersAsync(ct).ConfigureAwait(false);
        (IReadOnlyDictionary<int, WindowsServerOverview> overviews,
            IReadOnlyDictionary<(string Scope, int Id), IReadOnlyDictionary<Severity, int>> counts) =
                await OverviewAsync(repository, ct).ConfigureAwait(false);
        // The projection is lazy and is run when the result is serialized, after the handler has
        // returned; all lookups are in memory by then.
        return Results.Ok(servers.Select(w => Json(w, s,
            overviews.GetValueOrDefault(w.ServerId),
            counts.GetValueOrDefault(("Server", w.ServerId)))));
    }

    /// <summary>One Windows server with its overview and active findings per severity.</summary>
    private static async Task<IResult> GetServerAsync(
        int id, InsightRepository repository, IOptions<WebOptions> options, CancellationToken ct)
    {
        // A missing row gives 404 without loading the overviews; only a found server pays for
        // OverviewAsync.
        WindowsServerRow? row = await repository.GetWindowsServerAsync(id, ct).ConfigureAwait(false);
        return row is null
            ? Results.NotFound()
            : Results.Ok(await ServerJsonAsync(row, repository, Sensitive.For(options), ct).ConfigureAwait(false));
    }

    /// <summary>
    /// Adds a Windows server; the agent tests the connection and the rights at once.
    /// </summary>
    private static async Task<IResult> AddServerAsync(
        WindowsServerBody body, HttpContext http, InsightRepository repository,
        IOptions<WebOptions> options, CancellationToken ct)
    {
        // The permission check comes before validation, so a caller without write access gets 403
        // even for an invalid body.
        if (!InstanceSetup.MayChange(http.User, options.Value))
            return Forbidden();

        // ServerSetup validates the input, trims and removes duplicates from the service lists,
        // stores the server and queues the first connection test, recording who asked through the
        // identity name, which may be null.
        ServerSetup.Outcome outcome = await ServerSetup.AddServerAsync(
                repository,
                new ServerInput(body.Name, body.Host, body.Role, body.WatchedServices, body.IgnoredServices),
                http.User.Identity?.Name, ct)
            .ConfigureAwait(false);
        // Any error text means nothing usable was created; it becomes a 422 with that text.
        if (outcome.Error is { } detail)
            return Invalid(detail);

        // With no error, the code relies on Id holding the new server's id and on the row being
        // readable at once; the null-forgiving operators carry that assumption.
        WindowsServerRow row = (await repository.GetWindowsServerAsync(outcome.Id!.Value, ct)
            .ConfigureAwait(false))!;
        // The Location header points at the single-server GET, so a client can read the server
        // again later.
        string location = $"/api/v1/windows-servers/{row.ServerId}";
        // The created body wraps the server in a server field and adds serverTestRequestId, which
        // a client can follow under /api/v1/agent-requests.
        return Results.Created(location, new
        {
            server = await ServerJsonAsync(row, repository, Sensitive.For(options), ct).ConfigureAwait(false),
            serverTestRequestId = outcome.RequestId,
        });
    }

    /// <summary>
    /// Changes the role, the services and the pause flag.
    /// </summary>
    private static async Task<IResult> PatchServerAsync(
        int id, WindowsServerPatch body, HttpContext http, InsightRepository repository,
        IOptions<WebOptions> options, CancellationToken ct)
    {
        // As with every change, 403 comes first, before the id is looked up, so an unauthorised
        // caller cannot learn whether the id exists.
        if (!InstanceSetup.MayChange(http.User, options.Value))
            return Forbidden();

        // Read once and used for both the update and the pause change, so both are recorded with
        // the same name.
        string? by = http.User.Identity?.Name;
        // Name and host are passed as null because this patch has no fields for them; role and
        // service lists are passed as they came, null where left out, and ServerSetup decides what
        // a null means.
        ServerSetup.Outcome outcome = await ServerSetup.UpdateServerAsync(
                repository, id,
                new ServerInput(null, null, body.Role, body.WatchedServices, body.IgnoredServices),
                by, ct)
            .ConfigureAwait(false);
        // NotFound is checked before Error, so an unknown id gives 404 even when the body would
        // also be invalid.
        if (outcome.NotFound)
            return Results.NotFound();
        if (outcome.Error is { } detail)
            return Invalid(detail);

        // The pause flag is set only after the update has returned neither 404 nor 422, so a
        // rejected body leaves the pause flag as it was. A body without paused leaves it
        // unchanged.
        if (body.Paused is { } paused)
            await repository.SetWindowsServerPausedAsync(id, paused, by, DateTimeOffset.UtcNow, ct)
                .ConfigureAwait(false);

        // Read again after both steps so the response shows the stored state, including the new
        // pause flag and the updated timestamps.
        WindowsServerRow row = (await repository.GetWindowsServerAsync(id, ct)
            .ConfigureAwait(false))!;
        // Rendered through ServerJsonAsync like the GET, so a paused server's counts come from the
        // same counts query.
        return Results.Ok(await ServerJsonAsync(row, repository, Sensitive.For(options), ct)
            .ConfigureAwait(false));
    }

    /// <summary>
    /// Stops watching a server. Collected data is kept; the server's synthetic checks are
    /// kept without the server. A SQL Server host is removed with its instances instead (409).
    /// </summary>
    private static async Task<IResult> RemoveServerAsync(
        int id, HttpContext http, InsightRepository repository,
        IOptions<WebOptions> options, CancellationToken ct)
    {
        // Write access is checked before the removal is attempted.
        if (!InstanceSetup.MayChange(http.User, options.Value))
            return Forbidden();

        // The repository reports Changed, NotAllowed or some other outcome: Changed becomes 204,
        // NotAllowed becomes 409 because a SQL Server host cannot be removed on its own, and every
        // other outcome is answered with 404.
        return await repository.RemoveWindowsServerAsync(id, http.User.Identity?.Name, DateTimeOffset.UtcNow, ct)
                .ConfigureAwait(false) switch
        {
            ConfigurationChangeOutcome.Changed => Results.NoContent(),
            ConfigurationChangeOutcome.NotAllowed => Results.Problem(
                "Serveren følger de overvågede SQL Server-instanser og fjernes sammen med dem. "
                + "Den kan sættes på pause med PATCH.",
                statusCode: StatusCodes.Status409Conflict, title: "SQL Server-host"),
            _ => Results.NotFound(),
        };
    }

    /// <summary>
    /// Queues a connection test from the agent (202 with requestId).
    /// </summary>
    private static async Task<IResult> TestServerAsync(
        int id, HttpContext http, InsightRepository repository,
        IOptions<WebOptions> options, CancellationToken ct)
    {
        // The permission check comes first, so even queuing a test needs write access.
        if (!InstanceSetup.MayChange(http.User, options.Value))
            return Forbidden();

        // ServerSetup either reports NotFound or gives a request id; per the route description it
        // may return a test already waiting rather than queue a new one.
        ServerSetup.Outcome outcome = await ServerSetup.RequestServerTestAsync(
                repository, id, http.User.Identity?.Name, ct)
            .ConfigureAwait(false);
        // Only NotFound is checked here, so any other outcome is expected to carry a RequestId.
        if (outcome.NotFound)
            return Results.NotFound();

        // The request row is read back so the 202 body shows its current state; the Location
        // header comes from the Accepted helper.
        return Accepted(await repository.GetAgentRequestAsync(outcome.RequestId!.Value, ct)
            .ConfigureAwait(false), Sensitive.For(options));
    }

    /// <summary>
    /// The latest connection test and the rights it found missing; 204 until one has run.
    /// </summary>
    private static async Task<IResult> LatestTestAsync(
        int id, InsightRepository repository, IOptions<WebOptions> options, CancellationToken ct)
    {
        // The server must exist first; otherwise 404, before any request lookup.
        WindowsServerRow? row = await repository.GetWindowsServerAsync(id, ct).ConfigureAwait(false);
        if (row is null)
            return Results.NotFound();

        // Only the newest request of kind "ServerTest" for this server is considered; older tests
        // are not shown.
        AgentRequestRow? request = await repository.GetLatestServerRequestAsync("ServerTest", id, ct)
            .ConfigureAwait(false);
        // No test has been queued yet, so there is nothing to show: 204 rather than an empty
        // object.
        if (request is null)
            return Results.NoContent();

        Sensitive s = Sensitive.For(options);
        // Result holds the agent's stored answer; Deserialize returning null, for a test that has
        // not finished or has no result, leaves missing as an empty list while the request itself
        // is still returned.
        WindowsServerTestResult? result = AgentRequestJson.Deserialize<WindowsServerTestResult>(request.Result);
        // s.ServerTest gives a copy of the test result with sensitive parts redacted by the same
        // setting as elsewhere; only its Missing list is used below.
        WindowsServerTestResult? shown = result is null ? null : s.ServerTest(result);
        // missing is a materialised list of area, right and detail, so the response shows which
        // rights the agent still needs per area.
        return Results.Ok(new
        {
            request = ConfigurationApiEndpoints.Json(request, s),
            missing = (shown?.Missing ?? []).Select(a => new { area = a.Area, right = a.Right, detail = a.Detail }).ToList(),
        });
    }

    /// <summary>The least-privilege grant script for the agent's account on that server.</summary>
    private static async Task<IResult> GrantScriptAsync(
        int id, InsightRepository repository, IOptions<WebOptions> options, CancellationToken ct)
    {
        // 404 for an unknown server, before the script is built.
        WindowsServerRow? server = await repository.GetWindowsServerAsync(id, ct).ConfigureAwait(false);
        if (server is null)
            return Results.NotFound();

        (string? account, string? script, string? note) =
            await ServerSetup.GrantScriptAsync(repository, server, ct).ConfigureAwait(false);
        // Redaction applies only when an account is known: with sensitive evidence off and a
        // non-null account, the filled script would expose the account name, so the shipped
        // template with its placeholder is returned instead. A null account, or the setting on,
        // returns whatever ServerSetup gave, including its note.
        if (!Sensitive.For(options).Include && account is not null)
        {
            // Without sensitive evidence: the shipped template with its placeholder.
            return Results.Ok(new
            {
                account = "[udeladt]",
                script = ServerGrantScript.Template(),
                note = "Agentens konto er udeladt (OblaLin:Web:ApiIncludesSensitiveEvidence er slået fra). "
                    + "Angiv den med -Account, eller hent det udfyldte script på serverens side under Windows-servere.",
            });
        }

        // The tuple's values go out under their own names, so the field names match the redacted
        // response above.
        return Results.Ok(new { account, script, note });
    }

    /// <summary>
    /// CPU and memory per minute for the last <paramref name="hours"/>.
    /// Numbers only, so nothing is redacted.
    /// </summary>
    private static async Task<IResult> PerformanceAsync(
        int id, InsightRepository repository, CancellationToken ct, int? hours = null)
    {
        // Unknown servers give 404; the performance query runs only for a known id.
        if (await repository.GetWindowsServerAsync(id, ct).ConfigureAwait(false) is null)
            return Results.NotFound();
        // hours is clamped to 1–744 before going back from now: no value gives 24, 0 or a negative
        // gives 1, and 1000 gives 744. Clamping keeps the window at least one hour and bounds how
        // far back the query reaches.
        DateTimeOffset since = DateTimeOffset.UtcNow.AddHours(-Math.Clamp(hours ?? 24, 1, 744));
        // The repository's result is returned as it is; it holds only numbers, so no redaction is
        // applied.
        return Results.Ok(await repository.GetServerPerformanceAsync(id, since, ct).ConfigureAwait(false));
    }

    /// <summary>Disks with free space and the forecast, from the latest disk snapshot.</summary>
    private static async Task<IResult> DisksAsync(
        int id, InsightRepository repository, CancellationToken ct)
    {
        // Unknown servers give 404; a known server without disk data gets 200 with an empty list
        // instead.
        if (await repository.GetWindowsServerAsync(id, ct).ConfigureAwait(false) is null)
            return Results.NotFound();
        // Reads the latest snapshot stored under the "disks" key and deserialises it as
        // ServerDiskSnapshot.
        ServerDiskSnapshot? snapshot = await repository
            .ServerSnapshotAsync<ServerDiskSnapshot>(id, "disks", ct)
            .ConfigureAwait(false);
        // No snapshot yet means the agent has not collected disks: capturedAt is null and disks is
        // empty, so clients need not handle a missing field.
        if (snapshot is null)
            return Results.Ok(new { capturedAt = (DateTimeOffset?)null, disks = Array.Empty<object>() });

        return Results.Ok(new
        {
            capturedAt = snapshot.CapturedAt,
            disks = snapshot.Disks.Select(d =>
            {
                // Each disk looks up its forecast by volume, ignoring case, so "c:" and "C:" pair
                // up; the first match wins and a disk without one gets a null forecast.
                DiskForecast? f = snapshot.Forecasts.FirstOrDefault(
                    f => string.Equals(f.Volume, d.Volume, StringComparison.OrdinalIgnoreCase));
                // fullAt is derived from the snapshot's capture time, not from now, so the date
                // stays tied to the data it was forecast from.
                return new
                {
                    volume = d.Volume,
                    label = d.Label,
                    fileSystem = d.FileSystem,
                    sizeGb = d.SizeGb,
                    freeGb = d.FreeGb,
                    freePercent = d.FreePercent,
                    forecast = f is null ? null : new
                    {
                        daysUntilFull = f.DaysUntilFull,
                        fullAt = f.FullAt(snapshot.CapturedAt),
                        growthGbPerDay = f.GrowthGbPerDay,
                        samples = f.Samples,
                        // How many days of samples the forecast is computed from, and its fit.
                        historyDays = f.HistoryDays,
                        fit = f.Fit,
                        note = f.Note,
                        text = f.Describe(),
                    },
                };
            }),
        });
    }

    /// <summary>Services with the status the agent read, and the watched and ignored lists.</summary>
    private static async Task<IResult> ServicesAsync(
        int id, InsightRepository repository, CancellationToken ct)
    {
        // The row is kept because the watched and ignored lists below come from it, not from the
        // snapshot.
        WindowsServerRow? row = await repository.GetWindowsServerAsync(id, ct).ConfigureAwait(false);
        if (row is null)
            return Results.NotFound();
        // May be null when no services have been collected; the response then keeps the lists from
        // the row and gives an empty services array with a null capturedAt.
        ServerServiceSnapshot? snapshot = await repository
            .ServerSnapshotAsync<ServerServiceSnapshot>(id, "services", ct)
            .ConfigureAwait(false);

        // The services are copied into an array here, so the response holds the snapshot's order
        // and only the listed fields.
        return Results.Ok(new
        {
            capturedAt = snapshot?.CapturedAt,
            watchedServices = row.Watched,
            ignoredServices = row.Ignored,
            services = (snapshot?.Services ?? []).Select(s => new
            {
                name = s.Name,
                displayName = s.DisplayName,
                state = s.State,
                startMode = s.StartMode,
                delayedAutoStart = s.DelayedAutoStart,
                exitCode = s.ExitCode,
            }).ToArray(),
        });
    }

    /// <summary>
    /// Grouped event log errors, last seen in the period (1–90 days, default 1), with how
    /// the latest collection read the logs. Samples are redacted like findings' evidence.
    /// </summary>
    private static async Task<IResult> EventsAsync(
        int id, InsightRepository repository, IOptions<WebOptions> options, CancellationToken ct,
        int? days = null)
    {
        // Unknown servers give 404 before the snapshot and the events are read.
        if (await repository.GetWindowsServerAsync(id, ct).ConfigureAwait(false) is null)
            return Results.NotFound();

        // One time is taken for both ends of the window, so the period is exactly the clamped
        // number of days.
        DateTimeOffset now = DateTimeOffset.UtcNow;
        // Used only for the samples; the other event fields are returned as stored.
        Sensitive s = Sensitive.For(options);
        // The snapshot describes the latest collection as a whole (method, ignored noise,
        // coverage); it may be null when nothing has been collected yet, giving null for those
        // fields.
        ServerEventSnapshot? snapshot = await repository
            .ServerSnapshotAsync<ServerEventSnapshot>(id, "events", ct)
            .ConfigureAwait(false);
        // days is clamped to 1–90 with 1 when left out: days=0 gives 1 and days=365 gives 90.
        // MaxFindingPage (500) is passed along with the window, so the events share that page
        // size.
        IReadOnlyList<StoredServerEvent> events = await repository.GetServerEventsAsync(
                id, now.AddDays(-Math.Clamp(days ?? 1, 1, 90)), now, MaxFindingPage, ct)
            .ConfigureAwait(false);
        // The collection fields come from the snapshot and the groups from the stored events, so
        // they may describe different collection runs.
        return Results.Ok(new
        {
            capturedAt = snapshot?.CapturedAt,
            method = snapshot?.Method,
            ignored = snapshot?.Ignored,

            // What the latest collection managed to read, and why less may be seen.
            coverage = snapshot?.Coverage,
            events = events.Select(e => new
            {
                collectedAt = e.CollectedAt,
                log = e.LogName,
                source = e.Source,
                eventId = e.EventId,
                level = e.Level,
                category = e.Category,
                count = e.Count,
                firstAt = e.FirstAt,
                lastAt = e.LastAt,
                sample = s.Value(e.Sample),
            }),
        });
    }

    /// <summary>Watched scheduled tasks and whether each last run succeeded.</summary>
    private static async Task<IResult> TasksAsync(
        int id, InsightRepository repository, CancellationToken ct)
    {
        // The row serves only the existence check here; unknown servers give 404.
        WindowsServerRow? row = await repository.GetWindowsServerAsync(id, ct).ConfigureAwait(false);
        if (row is null)
            return Results.NotFound();
        // The latest "tasks" snapshot; when it is null, visible is 0, coverage and capturedAt are
        // null, and tasks is empty.
        ServerTaskSnapshot? snapshot = await repository
            .ServerSnapshotAsync<ServerTaskSnapshot>(id, "tasks", ct)
            .ConfigureAwait(false);
        // Task fields are renamed for the API, for example FullName as path and LastRunTime as
        // lastRunAt.
        return Results.Ok(new
        {
            capturedAt = snapshot?.CapturedAt,
            visible = snapshot?.Visible ?? 0,

            // How much of the task folder the agent could read.
            coverage = snapshot?.Coverage,
            tasks = (snapshot?.Tasks ?? []).Select(t => new
            {
                path = t.FullName,
                state = t.State,
                lastRunAt = t.LastRunTime,

                // The last result code as hex, and what it means.
                lastResult = t.LastTaskResult is { } result ? TaskResults.Hex(result) : null,
                resultText = t.LastTaskResult is { } code ? TaskResults.Describe(code) : null,
                failed = TaskResults.IsFailure(t.LastTaskResult),

                // When the task will run again, and how many runs it missed.
                nextRunAt = t.NextRunTime,
                missedRuns = t.MissedRuns,
            }).ToArray(),
        });
    }

    /// <summary>
    /// How each rule came out on a Windows server or a synthetic check, with the reason
    /// redacted like other server text.
    /// </summary>
    private static async Task<IResult> RuleStatesAsync(
        string scope, int id, InsightRepository repository,
        IOptions<WebOptions> options, CancellationToken ct)
    {
        // The scope string picks which table proves the id exists: "Server" looks at Windows
        // servers, anything else at synthetic checks. Only the two mapped lambdas call this, with
        // "Server" or "Check".
        bool known = scope == "Server"
            ? await repository.GetWindowsServerAsync(id, ct).ConfigureAwait(false) is not null
            : await repository.GetSyntheticCheckAsync(id, ct).ConfigureAwait(false) is not null;
        // An unknown server or check gives 404 rather than an empty list, so callers can tell the
        // two apart.
        if (!known)
            return Results.NotFound();

        // Built only after the existence check, since only the reasons are redacted.
        Sensitive s = Sensitive.For(options);
        // The same scope string is passed on to the repository, which stores rule states under it.
        IReadOnlyList<StoredRuleState> states = await repository
            .GetServerRuleStatesAsync(scope, id, ct)
            .ConfigureAwait(false);
        // The outcome's enum name is sent with its first letter lowered, so a value named Passed
        // is sent as "passed"; the rest of the name keeps its case. Reasons pass through
        // ServerText like other server text.
        return Results.Ok(states.Select(r => new
        {
            ruleId = r.RuleId,
            rule = r.RuleTitle,
            outcome = char.ToLowerInvariant(r.Outcome.ToString()[0]) + r.Outcome.ToString()[1..],
            reason = s.ServerText(r.Reason),
            evaluatedAt = r.EvaluatedAt,
        }));
    }

    /// <summary>
    /// Findings from Windows-server rules and synthetic checks: status (default active),
    /// scope and id, limit and continuation (X-Continuation holds the value for more pages).
    /// </summary>
    private static async Task<IResult> FindingsAsync(
        HttpContext http, InsightRepository repository, IOptions<WebOptions> options, CancellationToken ct,
        string? status = null, string? scope = null, int? id = null, int? limit = null,
        string? continuation = null)
    {
        // Status is matched after lowering case, so "Active" and "ACTIVE" are accepted; missing or
        // empty means active. Any other value maps to null and becomes a 400 below.
        FindingStatus? filter = status?.ToLowerInvariant() switch
        {
            null or "" or "active" => FindingStatus.Active,
            "resolved" => FindingStatus.Resolved,
            "all" => FindingStatus.All,
            _ => null,
        };
        // Scope maps to the repository's stored strings "Server" and "Check"; missing or empty
        // means no scope, and "?" marks an unknown value so it can be rejected below.
        string? scopeName = scope?.ToLowerInvariant() switch
        {
            null or "" => null,
            "server" => "Server",
            "check" => "Check",
            _ => "?",
        };
        // Rejects an unknown status, an unknown scope, or an id given without a scope, since an id
        // alone cannot say whether it names a server or a check. A scope without an id is allowed
        // and filters to that scope.
        if (filter is null || scopeName == "?" || (id is not null && scopeName is null))
        {
            return Results.BadRequest(
                "status skal være active, resolved eller all; scope skal være server eller check "
                + "(og angives sammen med id).");
        }
        // Starts at the first row when no continuation is given; an empty continuation also counts
        // as none.
        int offset = 0;
        // NumberStyles.None accepts digits only: no sign, spaces or separators, so a negative or
        // malformed offset, or one too big for an int, is rejected with 400 instead of being read.
        if (continuation is { Length: > 0 }
            && !int.TryParse(continuation, NumberStyles.None, CultureInfo.InvariantCulture, out offset))
        {
            return Results.BadRequest("Ugyldig continuation.");
        }

        // limit is clamped to 1–500 with 100 when left out: limit=0 gives 1 and limit=1000 gives
        // 500.
        int size = Math.Clamp(limit ?? 100, 1, MaxFindingPage);
        // One row more than the page is asked for, only to learn whether a further page exists;
        // that extra row is never returned.
        IReadOnlyList<StoredServerFinding> findings = await repository
            .GetServerFindingsAsync(scopeName, id, filter.Value, size + 1, offset, ct)
            .ConfigureAwait(false);
        // Example: limit=100 and no continuation fetch up to 101 rows; if 101 come back,
        // X-Continuation is set to 100 and the next call with continuation=100 starts there. Fewer
        // rows mean the last page, and no header is sent.
        if (findings.Count > size)
        {
            // Summed as long so offset plus size cannot wrap around to a negative number before it
            // is written to the header.
            http.Response.Headers["X-Continuation"] =
                ((long)offset + size).ToString(CultureInfo.InvariantCulture);
        }

        Sensitive s = Sensitive.For(options);
        // Take(size) drops the extra row used to detect the next page, so a page never holds more
        // than the clamped limit.
        return Results.Ok(findings.Take(size).Select(f => Json(f, s)));
    }

    /// <summary>
    /// One finding on a server or synthetic check, with its history: the earlier occurrences
    /// of the same finding, newest first.
    /// </summary>
    private static async Task<IResult> FindingAsync(
        long id, InsightRepository repository, IOptions<WebOptions> options, CancellationToken ct)
    {
        // Finding ids are long; an unknown id gives 404 before the history is read.
        StoredServerFinding? finding = await repository.GetServerFindingAsync(id, ct).ConfigureAwait(false);
        if (finding is null)
            return Results.NotFound();

        // One Sensitive value covers the finding, its evidence and the history titles, so they are
        // redacted alike.
        Sensitive s = Sensitive.For(options);
        // The repository finds the earlier occurrences from the finding itself; the route
        // description gives the match as same server or check, rule and subject, newest first.
        IReadOnlyList<StoredServerFinding> history = await repository
            .GetServerFindingHistoryAsync(finding, ct)
            .ConfigureAwait(false);
        // The same fields as Json(StoredServerFinding, Sensitive) with history added; keep the two
        // in step when a field changes.
        return Results.Ok(new
        {
            id = finding.FindingId,
            scope = finding.Scope == "Server" ? "server" : "check",
            scopeId = finding.ScopeId,
            scopeName = finding.ScopeName,
            scopePaused = finding.ScopePaused,
            scopeRemoved = finding.ScopeRemoved,
            status = finding.ResolvedAt is null ? "active" : "resolved",
            ruleId = finding.RuleId,
            subject = finding.Subject,
            severity = finding.Severity.ToString(),
            title = s.ServerText(finding.Title),
            explanation = s.ServerText(finding.Explanation),
            recommendation = s.ServerText(finding.Recommendation),
            evidence = finding.Evidence.Select(e => new
            {
                name = e.Name,
                value = s.Value(e.Value, e.Sensitive),
                sensitive = e.Sensitive,
            }),
            references = finding.References.Select(r => new { title = r.Title, url = r.Url }),
            firstSeenAt = finding.FirstSeenAt,
            lastSeenAt = finding.LastSeenAt,
            resolvedAt = finding.ResolvedAt,
            history = history.Select(f => new
            {
                id = f.FindingId,
                severity = f.Severity.ToString(),
                title = s.ServerText(f.Title),
                firstSeenAt = f.FirstSeenAt,
                lastSeenAt = f.LastSeenAt,
                resolvedAt = f.ResolvedAt,
            }),
        });
    }

    /// <summary>The API's view of a form's input.</summary>
    private static CheckInput Input(SyntheticCheckBody body) =>
        new(body.Name, body.Kind, body.ServerId, body.Settings ?? new SyntheticCheckSettings(),
            body.Password, body.IntervalSeconds, body.TimeoutSeconds);

    /// <summary>One synthetic check for the API, with its last run and status.</summary>
    private static async Task<object> CheckJsonAsync(
        SyntheticCheckRow row, InsightRepository repository, Sensitive s, CancellationToken ct)
    {
        // Checks need only the finding counts, not the server overviews, so OverviewAsync is not
        // used here.
        IReadOnlyDictionary<(string Scope, int Id), IReadOnlyDictionary<Severity, int>> counts =
            await repository.GetServerFindingCountsAsync(ct).ConfigureAwait(false);
        // Looked up by ("Check", id); a check without active findings gets null and thus zero
        // counts.
        return Json(row, s, counts.GetValueOrDefault(("Check", row.CheckId)));
    }

    /// <summary>All synthetic checks, with the active findings per severity.</summary>
    private static async Task<IResult> ListChecksAsync(
        InsightRepository repository, IOptions<WebOptions> options, CancellationToken ct)
    {
        // Built once and shared by every check in the list.
        Sensitive s = Sensitive.For(options);
        // Checks and counts are read separately and joined in memory by CheckId.
        IReadOnlyList<SyntheticCheckRow> checks = await repository.GetSyntheticChecksAsync(ct).ConfigureAwait(false);
        IReadOnlyDictionary<(string Scope, int Id), IReadOnlyDictionary<Severity, int>> counts =
            await repository.GetServerFindingCountsAsync(ct).ConfigureAwait(false);
        // As with servers, the projection is run during serialization, after the handler returns.
        return Results.Ok(checks.Select(c => Json(
            c, s, counts.GetValueOrDefault(("Check", c.CheckId)))));
    }

    /// <summary>One synthetic check with its last run and status — 404 when it has been removed.</summary>
    private static async Task<IResult> GetCheckAsync(
        int id, InsightRepository repository, IOptions<WebOptions> options, CancellationToken ct)
    {
        // A null row, such as for a removed check, gives 404; otherwise the counts are loaded for
        // the response.
        SyntheticCheckRow? row = await repository.GetSyntheticCheckAsync(id, ct).ConfigureAwait(false);
        return row is null
            ? Results.NotFound()
            : Results.Ok(await CheckJsonAsync(row, repository, Sensitive.For(options), ct).ConfigureAwait(false));
    }

    /// <summary>Adds a synthetic check; the agent runs it at once.</summary>
    private static async Task<IResult> AddCheckAsync(
        SyntheticCheckBody body, HttpContext http, InsightRepository repository,
        IOptions<WebOptions> options, CancellationToken ct)
    {
        // 403 before validation, so an unauthorised caller learns nothing about the body.
        if (!InstanceSetup.MayChange(http.User, options.Value))
            return Forbidden();

        // ServerSetup validates and stores the check, queues its first run and records the
        // identity name, which may be null.
        ServerSetup.Outcome outcome = await ServerSetup.AddCheckAsync(
                repository, Input(body), http.User.Identity?.Name, ct)
            .ConfigureAwait(false);
        // Any error text means nothing usable was created and becomes a 422.
        if (outcome.Error is { } detail)
            return Invalid(detail);

        // With no error, Id is relied on to hold the new check's id and the row to be readable at
        // once.
        SyntheticCheckRow row = (await repository.GetSyntheticCheckAsync(outcome.Id!.Value, ct)
            .ConfigureAwait(false))!;
        // The Location header points at the single-check GET.
        string location = $"/api/v1/synthetic-checks/{row.CheckId}";
        // The body wraps the check and adds runRequestId, the queued first run that a client can
        // follow under /api/v1/agent-requests.
        return Results.Created(location, new
        {
            check = await CheckJsonAsync(row, repository, Sensitive.For(options), ct).ConfigureAwait(false),
            runRequestId = outcome.RequestId,
        });
    }

    /// <summary>
    /// Changes a check's definition.
    /// </summary>
    private static async Task<IResult> UpdateCheckAsync(
        int id, SyntheticCheckBody body, HttpContext http, InsightRepository repository,
        IOptions<WebOptions> options, CancellationToken ct)
    {
        // Write access is checked before the body is validated or the id looked up.
        if (!InstanceSetup.MayChange(http.User, options.Value))
            return Forbidden();

        // The full body is passed through Input, so fields left out of the PUT are taken as empty
        // or default rather than kept from the stored check.
        ServerSetup.Outcome outcome = await ServerSetup.UpdateCheckAsync(
                repository, id, Input(body), http.User.Identity?.Name, ct)
            .ConfigureAwait(false);
        // NotFound is checked before Error, so an unknown id gives 404 whatever the body holds.
        if (outcome.NotFound)
            return Results.NotFound();
        if (outcome.Error is { } detail)
            return Invalid(detail);
        // Reads the check again so the response shows the stored result of the update.
        return Results.Ok(await CheckJsonAsync(
            (await repository.GetSyntheticCheckAsync(id, ct).ConfigureAwait(false))!,
            repository, Sensitive.For(options), ct)
            .ConfigureAwait(false));
    }

    /// <summary>Pauses or resumes a check.</summary>
    private static async Task<IResult> PatchCheckAsync(
        int id, SyntheticCheckPatch body, HttpContext http, InsightRepository repository,
        IOptions<WebOptions> options, CancellationToken ct)
    {
        // Write access is checked before the id is looked up.
        if (!InstanceSetup.MayChange(http.User, options.Value))
            return Forbidden();
        // Existence is checked first so an unknown id gives 404 instead of a pause change on
        // nothing.
        if (await repository.GetSyntheticCheckAsync(id, ct).ConfigureAwait(false) is null)
            return Results.NotFound();

        // Only a given paused value changes anything; a body without it returns the check as it
        // is, with 200.
        if (body.Paused is { } paused)
            await repository.SetSyntheticCheckPausedAsync(id, paused, http.User.Identity?.Name,
                DateTimeOffset.UtcNow, ct).ConfigureAwait(false);

        // Read again so the response shows the new pause state and the updated timestamps.
        return Results.Ok(await CheckJsonAsync(
            (await repository.GetSyntheticCheckAsync(id, ct).ConfigureAwait(false))!,
            repository, Sensitive.For(options), ct)
            .ConfigureAwait(false));
    }

    /// <summary>Removes a check: the sealed password at once, results and findings through retention.</summary>
    private static async Task<IResult> RemoveCheckAsync(
        int id, HttpContext http, InsightRepository repository,
        IOptions<WebOptions> options, CancellationToken ct)
    {
        // Write access is checked before anything is removed.
        if (!InstanceSetup.MayChange(http.User, options.Value))
            return Forbidden();

        // The repository reports by bool whether it removed a check; false, for an unknown or
        // already removed id, gives 404.
        return await repository.RemoveSyntheticCheckAsync(id, http.User.Identity?.Name,
                DateTimeOffset.UtcNow, ct).ConfigureAwait(false)
            ? Results.NoContent()
            : Results.NotFound();
    }

    /// <summary>
    /// Queues an immediate run from the agent (202 with requestId); 409 for a paused check.
    /// </summary>
    private static async Task<IResult> RunCheckAsync(
        int id, HttpContext http, InsightRepository repository,
        IOptions<WebOptions> options, CancellationToken ct)
    {
        // Queuing a run needs write access, checked first.
        if (!InstanceSetup.MayChange(http.User, options.Value))
            return Forbidden();

        // ServerSetup decides between NotFound, Conflict for a paused check, and a queued or
        // already waiting request.
        ServerSetup.Outcome outcome = await ServerSetup.RequestCheckRunAsync(
                repository, id, http.User.Identity?.Name, ct)
            .ConfigureAwait(false);
        // NotFound comes first, so an unknown id gives 404 even if other flags were set.
        if (outcome.NotFound)
            return Results.NotFound();
        // Conflict carries its own text in Error, passed on as the problem detail with status 409.
        if (outcome.Conflict)
        {
            return Results.Problem(outcome.Error, statusCode: StatusCodes.Status409Conflict,
                title: "På pause");
        }
        // Past the two checks, RequestId is relied on to be set; the request row is read back for
        // the 202 body.
        return Accepted(await repository.GetAgentRequestAsync(outcome.RequestId!.Value, ct)
            .ConfigureAwait(false), Sensitive.For(options));
    }

    /// <summary>Runs from the last <paramref name="hours"/> hours.</summary>
    private static async Task<IResult> ResultsAsync(
        int id, InsightRepository repository, IOptions<WebOptions> options, CancellationToken ct,
        int? hours = null)
    {
        // Unknown checks give 404 before any results are read.
        if (await repository.GetSyntheticCheckAsync(id, ct).ConfigureAwait(false) is null)
            return Results.NotFound();

        // Used for failure messages and for details marked sensitive.
        Sensitive s = Sensitive.For(options);
        // hours is clamped to 1–744 with 24 when left out: hours=0 gives 1 and hours=1000 gives
        // 744.
        DateTimeOffset since = DateTimeOffset.UtcNow.AddHours(-Math.Clamp(hours ?? 24, 1, 744));
        // 5000 is passed with the window, so the number of runs in one response is bounded even
        // for a short interval over 744 hours.
        IReadOnlyList<StoredSyntheticCheckResult> results = await repository
            .GetSyntheticCheckResultsAsync(id, 5000, since, ct)
            .ConfigureAwait(false);
        // A successful run's message is returned as it is; only failures go through s.Value, and
        // details are redacted by their own sensitive flag.
        return Results.Ok(results.Select(r => new
        {
            runAt = r.RunAt,
            success = r.Success,
            durationMs = r.DurationMs,

            // A failure's text can echo what was given to the test: redacted behind the
            // same switch as findings' evidence.
            message = r.Success ? r.Message : s.Value(r.Message),

            // Details marked sensitive are redacted as findings' evidence is.
            details = r.Details.Select(d => new { name = d.Name, value = s.Value(d.Value, d.Sensitive), sensitive = d.Sensitive }),
            certificateExpiresAt = r.CertificateExpiresAt,
            certificateSubject = r.CertificateSubject,
            serviceState = r.ServiceState,
            partial = r.Partial,
        }));
    }
}
