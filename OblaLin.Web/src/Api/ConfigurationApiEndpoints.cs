/*
 * Serves a versioned HTTP API for configuring monitored SQL Server instances and their databases,
 * and for queuing and reading requests that the agent carries out. Each handler that changes
 * something first calls InstanceSetup.MayChange, then hands the work to InstanceSetup or
 * InsightRepository, and reads the stored row again so the response shows what was actually saved.
 * Queuing endpoints answer 202 with a location under /api/v1/agent-requests, which RequestAsync
 * serves later. Rows are projected through the Json helpers with an Api.Sensitive built from
 * WebOptions, which decides whether logins, user names and error texts are shown or replaced. The
 * handlers share no state beyond the injected repository and options.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Options;
using OblaLin.Core.Configuration;
using OblaLin.Core.Servers;
using OblaLin.Core.SyntheticChecks;
using OblaLin.Repository;

namespace OblaLin.Web.Api;

/// <summary>
/// Endpoints for the monitored instances (and their databases) that the web application adds on
/// instances of its own: the agent then connects to them like to any other.
///
/// Changes require the scope "config:write" (API tokens), or for Windows users membership in a
/// group in "OblaLin:Web:AdminGroups" (empty: the local Administrators group on the web
/// server). The whole API requires the scope "read". Login, account and user name are "[udeladt]"
/// unless "OblaLin:Web:ApiIncludesSensitiveEvidence" is on.
///
/// An instance with "fromConfigFile": true comes from the agent's configuration file: its
/// connection cannot be changed here (409). An instance is removed with "DELETE": its
/// monitoring stops, but the data collected is kept. To pause it, send "{ "paused": true }"
/// as PATCH.
///
/// Adding an instance queues a connection test; "…/discovery" queues a scan of databases.
/// The result is in "GET …/connection-test" and "GET …/databases".
/// </summary>
public static class ConfigurationApiEndpoints
{
    /// <summary>
    /// Registers every route on one group under /api/v1. The {id:int} and {id:long} constraints
    /// mean a non-numeric id matches no route, so routing rejects it before any handler runs.
    /// </summary>
    public static void Map(IEndpointRouteBuilder app)
    {
        // Fails before anything is mapped, so a null builder never leaves a partial route table.
        ArgumentNullException.ThrowIfNull(app);

        // RequireRead puts the read scope on the whole group. Write rights are not set at group
        // level: each changing handler calls MayChange itself, so a new write route must do the
        // same. Antiforgery is turned off so that bodies from API clients are not checked for form
        // tokens.
        RouteGroupBuilder r = ApiScopes.RequireRead(app.MapGroup("/api/v1").DisableAntiforgery().WithTags("OblaLin Pro API v1"));

        r.MapGet("/monitored-instances", ListAsync)
            .WithSummary("Overvågede instanser / Monitored instances (configuration)")
            .WithDescription("Logins and user names are \"[udeladt]\" unless OblaLin:Web:ApiIncludesSensitiveEvidence is on.");
        r.MapPost("/monitored-instances", AddAsync)
            .WithSummary("Tilføj en instans / Add an instance")
            .WithDescription("201 Created. The agent tests the connection and lists the databases at once (connectionTestRequestId). Needs scope config:write for tokens, or for Windows users OblaLin:Web:AdminGroups (empty: the web server's local Administrators).");
        r.MapGet("/monitored-instances/{id:int}", GetAsync)
            .WithSummary("Én overvåget instans / One monitored instance")
            .WithDescription("Logins and user names are \"[udeladt]\" unless OblaLin:Web:ApiIncludesSensitiveEvidence is on.");
        r.MapPatch("/monitored-instances/{id:int}", PatchAsync)
            .WithSummary("Sæt på pause, genoptag, overvåg nye databaser / Pause, resume, monitor new databases")
            .WithDescription("Needs scope config:write for tokens, or for Windows users OblaLin:Web:AdminGroups (empty: the web server's local Administrators).");
        r.MapPut("/monitored-instances/{id:int}/connection", UpdateConnectionAsync)
            .WithSummary("Ret forbindelsen / Change the connection")
            .WithDescription("Instances added in OblaLin Web only (409 for the configuration file). The password must be given again when server, port or login change. Needs scope config:write for tokens, or for Windows users OblaLin:Web:AdminGroups (empty: the web server's local Administrators).");
        r.MapDelete("/monitored-instances/{id:int}", RemoveAsync)
            .WithSummary("Stop overvågningen af en instans / Remove an instance")
            .WithDescription("204. Collected data is kept. 409 for an instance from the agent's configuration file (pause it instead). Needs scope config:write for tokens, or for Windows users OblaLin:Web:AdminGroups (empty: the web server's local Administrators).");
        // The lambda binds the same services as the other handlers and fixes the kind to
        // ConnectionTest. The discovery route below shares QueueAsync in the same way with
        // DatabaseDiscovery.
        r.MapPost("/monitored-instances/{id:int}/connection-test", (int id, HttpContext http, InsightRepository repository, IOptions<WebOptions> options, CancellationToken ct) => QueueAsync(id, AgentRequestKind.ConnectionTest, http, repository, options, ct))
            .WithSummary("Test forbindelsen fra agenten / Test the connection from the agent")
            .WithDescription("202 Accepted with requestId. A test already waiting for the agent is returned instead of a new one. Needs scope config:write for tokens, or for Windows users OblaLin:Web:AdminGroups (empty: the web server's local Administrators).");
        r.MapGet("/monitored-instances/{id:int}/connection-test", LatestTestAsync)
            .WithSummary("Seneste forbindelsestest med manglende rettigheder / Latest connection test and missing permissions")
            .WithDescription("Logins and user names are \"[udeladt]\" unless OblaLin:Web:ApiIncludesSensitiveEvidence is on.");
        r.MapPost("/monitored-instances/{id:int}/discovery", (int id, HttpContext http, InsightRepository repository, IOptions<WebOptions> options, CancellationToken ct) => QueueAsync(id, AgentRequestKind.DatabaseDiscovery, http, repository, options, ct))
            .WithSummary("Søg efter databaser / Discover databases")
            .WithDescription("202 Accepted with requestId; the result is in GET …/databases. A discovery already waiting is returned instead of a new one. Needs scope config:write for tokens, or for Windows users OblaLin:Web:AdminGroups (empty: the web server's local Administrators).");
        r.MapGet("/monitored-instances/{id:int}/databases", DatabasesAsync)
            .WithSummary("Fundne databaser og valg / Discovered databases and choices")
            .WithDescription("Logins and user names are \"[udeladt]\" unless OblaLin:Web:ApiIncludesSensitiveEvidence is on.");
        r.MapPut("/monitored-instances/{id:int}/databases", ChooseAsync)
            .WithSummary("Vælg databaser og AX-fund til hubben / Choose databases and AX findings to the hub")
            .WithDescription("Databases not named keep their choice. 422 with the names that were not found. Needs scope config:write for tokens, or for Windows users OblaLin:Web:AdminGroups (empty: the web server's local Administrators).");
        r.MapGet("/monitored-instances/{id:int}/grant-script", GrantScriptAsync)
            .WithSummary("Least-privilege GRANT-script til agentens login / Least-privilege GRANT script for the agent's login")
            .WithDescription("With the login filled in only when OblaLin:Web:ApiIncludesSensitiveEvidence is on; otherwise the shipped script with its placeholder.");
        r.MapPost("/instance-discovery", FindAsync)
            .WithSummary("Find SQL Server-instanser på en computer / Find SQL Server instances on a computer")
            .WithDescription("202 Accepted with requestId. The agent asks SQL Server Browser (UDP 1434) and, on its own computer, the registry. Needs scope config:write for tokens, or for Windows users OblaLin:Web:AdminGroups (empty: the web server's local Administrators).");
        // Uses a long id, unlike the int instance ids. The description is built from the kind
        // constants, so the listed names match what RequestAsync can return.
        r.MapGet("/agent-requests/{id:long}", RequestAsync)
            .WithSummary("Status og resultat af en anmodning til agenten / Status and result of an agent request")
            .WithDescription("Kinds: " + AgentRequestKind.ConnectionTest + ", " + AgentRequestKind.DatabaseDiscovery + ", " + AgentRequestKind.InstanceDiscovery + " (instanceId), " + ServerRequestKind.ServerTest + " (serverId), " + ServerRequestKind.SyntheticCheckRun + " (checkId). Logins, accounts, user names, a failed check run's message and details marked sensitive are \"[udeladt]\" unless OblaLin:Web:ApiIncludesSensitiveEvidence is on.");
    }

    /// <summary>
    /// Gives a 403 problem result with a Danish detail. Every changing handler returns it before
    /// any repository read, so a caller without rights cannot learn whether an id exists.
    /// </summary>
    private static IResult Forbidden() => Results.Problem(
        "Ændringer kræver scope \"config:write\" (API-token) eller medlemskab af en gruppe i OblaLin:Web:AdminGroups (er den tom: den lokale gruppe Administratorer på webserveren).",
        statusCode: StatusCodes.Status403Forbidden,
        title: "Ikke tilladt");

    /// <summary>
    /// Gives a 422 problem result for input that InstanceSetup or ChooseAsync rejects, with the
    /// caller-facing reason as the detail.
    /// </summary>
    private static IResult Invalid(string detail) => Results.Problem(
        detail, statusCode: StatusCodes.Status422UnprocessableEntity, title: "Ugyldig");

    /// <summary>
    /// Projects an instance into camelCase names given explicitly. User name, creator and updater
    /// pass through s.Value, and the two error texts pass through s.Text. The projection carries
    /// hasPassword but no password. The source is "configFile" when FromConfigFile is set and "web"
    /// otherwise.
    /// </summary>
    private static object Json(ConfiguredInstanceRow i, Api.Sensitive s) => new
    {
        instanceId = i.ConfiguredInstanceId,
        name = i.Name,
        server = i.Server,
        port = i.Port,
        dataSource = i.DataSource,
        authentication = i.Authentication,
        userName = s.Value(i.UserName),
        hasPassword = i.HasPassword,
        encryption = i.Encryption,
        trustServerCertificate = i.TrustServerCertificate,
        source = i.FromConfigFile ? "configFile" : "web",
        paused = i.Paused,
        monitorNewDatabases = i.MonitorNewDatabases,
        createdAt = i.CreatedAt,
        createdBy = s.Value(i.CreatedBy),
        updatedAt = i.UpdatedAt,
        updatedBy = s.Value(i.UpdatedBy),
        lastDiscoveryAt = i.LastDiscoveryAt,
        lastDiscoveryError = s.Text(i.LastDiscoveryError),
        credentialError = s.Text(i.CredentialError)
    };

    /// <summary>
    /// Projects a discovered database. Only selectionChangedBy is sensitive here; every other field
    /// is copied as stored.
    /// </summary>
    private static object Json(ConfiguredDatabaseRow d, Api.Sensitive s) => new
    {
        databaseName = d.DatabaseName,
        monitored = d.Monitored,
        sendDynamicsAxToHub = d.SendDynamicsAxToHub,
        state = d.State,
        sizeMb = d.SizeMb,
        recoveryModel = d.RecoveryModel,
        compatibilityLevel = d.CompatibilityLevel,
        isReadOnly = d.IsReadOnly,
        isSystem = d.IsSystem,
        isSnapshot = d.IsSnapshot,
        hasAccess = d.HasAccess,
        isDynamicsAx = d.IsDynamicsAx,
        dynamicsAxVersion = d.DynamicsAxVersion,
        gone = d.Gone,
        firstSeenAt = d.FirstSeenAt,
        lastSeenAt = d.LastSeenAt,
        selectionChangedAt = d.SelectionChangedAt,
        selectionChangedBy = s.Value(d.SelectionChangedBy)
    };

    // A request as the agent sees it - the API shows its status and result; logins, accounts
    // and user names inside the result are "[udeladt]" unless
    // "OblaLin:Web:ApiIncludesSensitiveEvidence" is on.
    internal static object Json(AgentRequestRow r, Api.Sensitive s) => new
    {
        requestId = r.RequestId,
        kind = r.Kind,
        instanceId = r.ConfiguredInstanceId,
        serverId = r.Kind == ServerRequestKind.ServerTest ? r.TargetId : null,
        checkId = r.Kind == ServerRequestKind.SyntheticCheckRun ? r.TargetId : null,
        status = r.Status,
        requestedBy = s.Value(r.RequestedBy),
        requestedAt = r.RequestedAt,
        startedAt = r.StartedAt,
        completedAt = r.CompletedAt,
        error = s.ServerText(r.Error),
        result = ResultJson(r, s)
    };

    /// <summary>
    /// Turns the stored result text into a JsonElement, so that it is embedded in the response as
    /// JSON and not as an escaped string. Null or empty text gives null. When sensitive details are
    /// hidden, kinds that carry logins are first rewritten in masked form. Any text that still
    /// fails to parse gives null instead of an error response.
    /// </summary>
    private static System.Text.Json.JsonElement? ResultJson(AgentRequestRow r, Api.Sensitive s)
    {
        string? result = r.Result;

        if (result is not { Length: > 0 })
        {
            return null;
        }
        if (!s.Include)
        {

            // ConnectionTest has Login and Error masked with a record copy. ServerTest and
            // SyntheticCheckRun are masked by Api.Sensitive. Other kinds, such as database and
            // instance discovery, keep their stored text. SyntheticCheckRun uses the local
            // Deserialize, which turns unreadable input into null.
            string? omitted = r.Kind switch
            {
                AgentRequestKind.ConnectionTest => AgentRequestJson.Deserialize<ConnectionTestResult>(result) is { } t
                    ? AgentRequestJson.Serialize(t with { Login = s.Value(t.Login), Error = s.Text(t.Error) })
                    : result,
                ServerRequestKind.ServerTest => AgentRequestJson.Deserialize<WindowsServerTestResult>(result) is { } w
                    ? AgentRequestJson.Serialize(s.ServerTest(w))
                    : null,
                ServerRequestKind.SyntheticCheckRun => Deserialize<SyntheticCheckResult>(result) is { } c
                    ? AgentRequestJson.Serialize(s.CheckResult(c))
                    : null,
                _ => result
            };
            // Null here means a kind that needs masking could not be read into its type. The
            // result is then left out entirely rather than shown unmasked.
            if (omitted is null)
            {
                return null;
            }
            result = omitted;
        }
        try
        {
            // Parse throws JsonException on text that is not JSON; the catch below turns that into
            // a missing result.
            using var document = System.Text.Json.JsonDocument.Parse(result);

            // Clone copies the root out of the document. Without it, the element would refer to
            // memory released when the using block disposes the document.
            return document.RootElement.Clone();
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
    }

    // A request body from an older agent (a renamed property, a trailing field) is stale, not
    // ours to fail on: answer without its result.
    private static T? Deserialize<T>(string json) where T : class
    {
        // Uses the same AgentRequestJson.Options as the rest of the agent JSON, so property naming
        // matches what the agent wrote.
        try
        {
            return System.Text.Json.JsonSerializer.Deserialize<T>(json, AgentRequestJson.Options);
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
        catch (NotSupportedException)
        {
            // A type or member the serializer cannot handle is treated like malformed text: the
            // caller gets null, and the result is left out.
            return null;
        }
    }

    /// <summary>
    /// Maps the request body to the setup input. TrustServerCertificate and MonitorNewDatabases are
    /// passed as false when absent, both when adding an instance and when updating its connection.
    /// </summary>
    private static InstanceInput Input(MonitoredInstanceBody body) => new(
        body.Name, body.Server, body.Port, body.Authentication, body.UserName, body.Password,
        body.Encryption, body.TrustServerCertificate ?? false, body.MonitorNewDatabases ?? false);

    /// <summary>
    /// Needs only the read scope. One Sensitive is built and shared by every row. Select is lazy
    /// and runs when the response is serialized.
    /// </summary>
    private static async Task<IResult> ListAsync(InsightRepository repository, IOptions<WebOptions> options, CancellationToken ct)
    {
        Api.Sensitive s = Api.Sensitive.For(options);
        IReadOnlyList<ConfiguredInstanceRow> instances = await repository.GetConfiguredInstancesAsync(ct).ConfigureAwait(false);

        return Results.Ok(instances.Select(i => Json(i, s)));
    }

    /// <summary>
    /// A missing id gives 404; otherwise the single row gets the same projection as the list.
    /// </summary>
    private static async Task<IResult> GetAsync(int id, InsightRepository repository, IOptions<WebOptions> options, CancellationToken ct)
    {
        ConfiguredInstanceRow? instance = await repository.GetConfiguredInstanceAsync(id, ct).ConfigureAwait(false);

        return instance is null ? Results.NotFound() : Results.Ok(Json(instance, Api.Sensitive.For(options)));
    }

    private static async Task<IResult> AddAsync(
        MonitoredInstanceBody body, HttpContext http, InsightRepository repository,
        IOptions<WebOptions> options, CancellationToken ct)
    {
        // The permission check comes before validation, so a caller without rights gets 403 even
        // for an invalid body.
        if (!InstanceSetup.MayChange(http.User, options.Value))
        {
            return Forbidden();
        }
        // The identity name, which may be null, is recorded as the actor. The outcome carries an
        // error, the new id and the id of the queued connection test.
        InstanceSetup.Outcome outcome = await InstanceSetup.AddAsync(repository, Input(body), http.User.Identity?.Name, ct).ConfigureAwait(false);
        if (outcome.Error is { } error)
        {
            return Invalid(error);
        }
        // Reads the row again by the new id. The null-forgiving operators rely on Id being set,
        // and the row existing, whenever AddAsync reported no error.
        ConfiguredInstanceRow? added = await repository.GetConfiguredInstanceAsync(outcome.Id!.Value, ct).ConfigureAwait(false);

        // The location points at the stored id. connectionTestRequestId lets the client poll
        // /agent-requests for the test that was queued with the add.
        return Results.Created($"/api/v1/monitored-instances/{added!.ConfiguredInstanceId}", new
        {
            instance = Json(added, Api.Sensitive.For(options)),
            connectionTestRequestId = outcome.RequestId
        });
    }

    /// <summary>
    /// Both fields are optional and are applied independently. A body with neither makes no writes
    /// and returns the current row. Unlike connection changes, this works on instances from the
    /// configuration file too, which is why a pause is the alternative to DELETE.
    /// </summary>
    private static async Task<IResult> PatchAsync(
        int id, MonitoredInstancePatch body, HttpContext http, InsightRepository repository,
        IOptions<WebOptions> options, CancellationToken ct)
    {
        if (!InstanceSetup.MayChange(http.User, options.Value))
        {
            return Forbidden();
        }
        // Checks that the instance exists before any write, so an unknown id gives 404 and not a
        // half-applied patch.
        if (await repository.GetConfiguredInstanceAsync(id, ct).ConfigureAwait(false) is null)
        {
            return Results.NotFound();
        }
        string? by = http.User.Identity?.Name;

        // Null leaves the flag unchanged. For example, { "paused": true } pauses the instance and
        // leaves monitorNewDatabases as it was.
        if (body.Paused is { } paused)
        {
            await repository.SetInstancePausedAsync(id, paused, by, DateTimeOffset.UtcNow, ct).ConfigureAwait(false);
        }
        if (body.MonitorNewDatabases is { } monitorNew)
        {
            await repository.SetMonitorNewDatabasesAsync(id, monitorNew, by, DateTimeOffset.UtcNow, ct).ConfigureAwait(false);
        }
        // Reads the row again after both writes, so the response shows the stored flags and the
        // new updatedAt and updatedBy values.
        ConfiguredInstanceRow? changed = await repository.GetConfiguredInstanceAsync(id, ct).ConfigureAwait(false);

        return Results.Ok(Json(changed!, Api.Sensitive.For(options)));
    }

    private static async Task<IResult> UpdateConnectionAsync(
        int id, MonitoredInstanceBody body, HttpContext http, InsightRepository repository,
        IOptions<WebOptions> options, CancellationToken ct)
    {
        if (!InstanceSetup.MayChange(http.User, options.Value))
        {
            return Forbidden();
        }
        // UpdateAsync reports NotFound separately from Error, so an unknown id gives 404 before
        // any error is examined.
        InstanceSetup.Outcome outcome = await InstanceSetup.UpdateAsync(repository, id, Input(body), http.User.Identity?.Name, ct).ConfigureAwait(false);
        if (outcome.NotFound)
        {
            return Results.NotFound();
        }
        if (outcome.Error is { } error)
        {
            // The same error text becomes 409 when the instance comes from the agent's
            // configuration file, and 422 otherwise. The instance is read again here to tell the
            // two cases apart.
            ConfiguredInstanceRow? current = await repository.GetConfiguredInstanceAsync(id, ct).ConfigureAwait(false);

            return current?.FromConfigFile == true
                ? Results.Problem(error, statusCode: StatusCodes.Status409Conflict, title: "Fra konfigurationsfilen")
                : Invalid(error);
        }
        // Returns the stored instance together with the id of the connection test from the
        // outcome, so the client can follow the new connection's test.
        return Results.Ok(new
        {
            instance = Json((await repository.GetConfiguredInstanceAsync(id, ct).ConfigureAwait(false))!, Api.Sensitive.For(options)),
            connectionTestRequestId = outcome.RequestId
        });
    }

    private static async Task<IResult> RemoveAsync(
        int id, HttpContext http, InsightRepository repository, IOptions<WebOptions> options, CancellationToken ct)
    {
        if (!InstanceSetup.MayChange(http.User, options.Value))
        {
            return Forbidden();
        }

        // Maps the repository outcome: Changed gives 204, FromConfigFile gives 409 with a hint to
        // pause instead, and any other value gives 404.
        return await repository.RemoveConfiguredInstanceAsync(id, http.User.Identity?.Name, DateTimeOffset.UtcNow, ct).ConfigureAwait(false) switch
        {
            ConfigurationChangeOutcome.Changed => Results.NoContent(),
            ConfigurationChangeOutcome.FromConfigFile => Results.Problem(
                "Instansen kommer fra agentens konfigurationsfil og fjernes dér. Den kan sættes på pause med PATCH.",
                statusCode: StatusCodes.Status409Conflict, title: "Fra konfigurationsfilen"),
            _ => Results.NotFound()
        };
    }

    /// <summary>
    /// Shared by the connection-test and discovery routes, with kind fixed by the route lambda.
    /// Only NotFound is checked here; otherwise RequestId is taken as set.
    /// </summary>
    private static async Task<IResult> QueueAsync(
        int id, string kind, HttpContext http, InsightRepository repository,
        IOptions<WebOptions> options, CancellationToken ct)
    {
        if (!InstanceSetup.MayChange(http.User, options.Value))
        {
            return Forbidden();
        }
        InstanceSetup.Outcome outcome = await InstanceSetup.RequestAsync(repository, id, kind, http.User.Identity?.Name, ct).ConfigureAwait(false);
        if (outcome.NotFound)
        {
            return Results.NotFound();
        }
        // Reads the request row so the 202 body has the same shape as RequestAsync. The location
        // lets the client poll that route.
        AgentRequestRow? request = await repository.GetAgentRequestAsync(outcome.RequestId!.Value, ct).ConfigureAwait(false);

        return Results.Accepted($"/api/v1/agent-requests/{request!.RequestId}", Json(request!, Api.Sensitive.For(options)));
    }

    // The latest connection test against the instance, with what is missing to monitor it; the
    // logins' details are "[udeladt]" unless
    // "OblaLin:Web:ApiIncludesSensitiveEvidence" is on.
    private static async Task<IResult> LatestTestAsync(
        int id, InsightRepository repository, IOptions<WebOptions> options, CancellationToken ct)
    {
        // There are two distinct 404s: an unknown instance, and an instance that has no connection
        // test yet.
        if (await repository.GetConfiguredInstanceAsync(id, ct).ConfigureAwait(false) is null)
        {
            return Results.NotFound();
        }
        AgentRequestRow? request = await repository.GetLatestAgentRequestAsync(id, AgentRequestKind.ConnectionTest, ct).ConfigureAwait(false);
        if (request is null)
        {
            return Results.NotFound();
        }
        // The unmasked result is read only for the names of missing permissions. When the result
        // cannot be read, missingForMonitoring is an empty list.
        ConnectionTestResult? test = AgentRequestJson.Deserialize<ConnectionTestResult>(request.Result);

        return Results.Ok(new
        {
            request = Json(request, Api.Sensitive.For(options)),
            missingForMonitoring = test?.MissingRequired.Select(p => p.Name).ToList() ?? []
        });
    }

    private static async Task<IResult> DatabasesAsync(
        int id, InsightRepository repository, IOptions<WebOptions> options, CancellationToken ct)
    {
        // Checks that the instance exists first, so an unknown instance gives 404 rather than an
        // empty list.
        if (await repository.GetConfiguredInstanceAsync(id, ct).ConfigureAwait(false) is null)
        {
            return Results.NotFound();
        }
        Api.Sensitive s = Api.Sensitive.For(options);
        IReadOnlyList<ConfiguredDatabaseRow> databases = await repository.GetConfiguredDatabasesAsync(id, ct).ConfigureAwait(false);

        return Results.Ok(databases.Select(d => Json(d, s)));
    }

    private static async Task<IResult> ChooseAsync(
        int id, DatabaseChoicesBody body, HttpContext http, InsightRepository repository,
        IOptions<WebOptions> options, CancellationToken ct)
    {
        // The order is permission check, instance existence, then validation against the databases
        // the agent has found.
        if (!InstanceSetup.MayChange(http.User, options.Value))
        {
            return Forbidden();
        }
        if (await repository.GetConfiguredInstanceAsync(id, ct).ConfigureAwait(false) is null)
        {
            return Results.NotFound();
        }
        IReadOnlyList<ConfiguredDatabaseRow> found = await repository.GetConfiguredDatabasesAsync(id, ct).ConfigureAwait(false);
        // The dictionary is keyed without regard to case, so "sales" in a request matches a stored
        // "Sales".
        Dictionary<string, ConfiguredDatabaseRow> known = found.ToDictionary(d => d.DatabaseName, StringComparer.OrdinalIgnoreCase);
        // A missing list is treated as empty. Then no database changes, and only
        // monitorNewDatabases is passed on.
        IReadOnlyList<DatabaseChoiceBody> requested = body.Databases ?? [];
        // Blank names are rejected before any lookup. A null name reaching ContainsKey would
        // otherwise throw.
        if (requested.Any(d => string.IsNullOrWhiteSpace(d.Name)))
        {
            return Invalid("Hver database skal have et navn.");
        }
        // A name the agent has not found is an error: the choice would stay unseen until the
        // next discovery lists it, leaving the caller with a question about their own action.
        List<string> unknown = requested.Where(d => !known.ContainsKey(d.Name)).Select(d => d.Name)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // At most 20 unknown names are listed. For example, 25 unknown names give the first 20
        // followed by " og 5 flere".
        if (unknown.Count > 0)
        {
            return Invalid(
                "Agenten har ikke fundet disse databaser: " + string.Join(", ", unknown.Take(20)) + (unknown.Count > 20 ? $" og {unknown.Count - 20} flere" : string.Empty) +
                ". Start en søgning (POST …/discovery), og prøv igen.");
        }
        // A database named twice takes its first choice; the field a choice leaves alone keeps
        // its value.
        var choices = requested
            .Select(d => (d, found: known[d.Name]))
            .Select(x => new DatabaseChoice(
                x.found.DatabaseName, x.d.Monitored ?? x.found.Monitored, x.d.SendDynamicsAxToHub ?? x.found.SendDynamicsAxToHub))
            .DistinctBy(c => c.DatabaseName, StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Each choice uses the stored name, so the stored casing is kept. A null field falls back
        // to the stored value. For example, "sales" with monitored false, followed by "Sales" with
        // monitored true, gives one choice for "Sales" with monitored false.
        Api.Sensitive s = Api.Sensitive.For(options);
        (IReadOnlyList<string> unmatched, bool updated) = await InstanceSetup
            .ChooseDatabasesAsync(repository, id, choices, body.MonitorNewDatabases, http.User.Identity?.Name, ct).ConfigureAwait(false);

        // updated is false when InstanceSetup found nothing to update, which gives 404. On
        // success, the response is the full database list read again, not only the chosen
        // databases.
        return updated
            ? Results.Ok((await repository.GetConfiguredDatabasesAsync(id, ct).ConfigureAwait(false)).Select(d => Json(d, s)))
            : Results.NotFound();
    }

    // The GRANT script for the instance's login; with the login filled in only when
    // "OblaLin:Web:ApiIncludesSensitiveEvidence" is on.
    private static async Task<IResult> GrantScriptAsync(
        int id, InsightRepository repository, IOptions<WebOptions> options, CancellationToken ct)
    {
        // An unknown instance gives 404 before any script is built.
        ConfiguredInstanceRow? instance = await repository.GetConfiguredInstanceAsync(id, ct).ConfigureAwait(false);
        if (instance is null)
        {
            return Results.NotFound();
        }
        (string? login, string script, string hint) = await InstanceSetup.GrantScriptAsync(repository, instance, ct).ConfigureAwait(false);
        // The replacement applies only when a login was resolved. With a null login, the computed
        // script and hint are returned unchanged, even when sensitive details are hidden.
        if (!Api.Sensitive.For(options).Include && login is not null)
        {
            // The name of the instance's login is sensitive; the shipped script stays with its
            // placeholder.
            return Results.Ok(new
            {
                login = "[udeladt]",
                script = GrantScript.Template(),
                hint = "Login'et er udeladt (OblaLin:Web:ApiIncludesSensitiveEvidence er slået fra). Ret @LoginName i scriptet, eller se det udfyldte script under Servere og databaser."
            });
        }

        return Results.Ok(new { login, script, hint });
    }

    // Queues a scan of a computer for SQL Server instances by the agent.
    private static async Task<IResult> FindAsync(
        InstanceDiscoveryBody body, HttpContext http, InsightRepository repository,
        IOptions<WebOptions> options, CancellationToken ct)
    {
        // The host comes from the body as given; InstanceSetup decides whether it is acceptable,
        // and a rejection gives 422.
        if (!InstanceSetup.MayChange(http.User, options.Value))
        {
            return Forbidden();
        }
        InstanceSetup.Outcome outcome = await InstanceSetup.FindInstancesAsync(repository, body.Host, http.User.Identity?.Name, ct).ConfigureAwait(false);
        if (outcome.Error is { } error)
        {
            return Invalid(error);
        }
        // Reads the queued row so the 202 body matches what RequestAsync returns for the same id.
        AgentRequestRow? request = await repository.GetAgentRequestAsync(outcome.RequestId!.Value, ct).ConfigureAwait(false);

        return Results.Accepted($"/api/v1/agent-requests/{request!.RequestId}", Json(request, Api.Sensitive.For(options)));
    }

    // The status and result of a request to an agent: the instance discovery, the connection
    // test, the database discovery, a server check or a synthetic check run.
    private static async Task<IResult> RequestAsync(
        long id, InsightRepository repository, IOptions<WebOptions> options, CancellationToken ct)
    {
        // Any kind is served, and only the read scope is required. Masking of the result happens
        // in Json through ResultJson.
        AgentRequestRow? request = await repository.GetAgentRequestAsync(id, ct).ConfigureAwait(false);

        return request is null ? Results.NotFound() : Results.Ok(Json(request, Api.Sensitive.For(options)));
    }
}
