/*
 * Handles the form posts behind the instance setup pages: adding, editing, pausing and removing
 * monitored instances, queuing connection tests and database discovery, choosing databases and
 * searching a host for instances. Every handler first calls RefuseAsync, which checks the
 * antiforgery token and then admin rights, and goes on only when it returns null. Each handler
 * then reads the posted form, passes it to InstanceSetup or the repository, and turns the outcome
 * into a redirect. The redirect goes to the list or detail page with a query flag, or with a fejl
 * message built by WithMessage, or the handler returns 404 when the instance is not found.
 */
using System.Globalization;
using OblaLin.Repository;
using Microsoft.AspNetCore.Antiforgery;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Options;

namespace OblaLin.Web;

/// <summary>Administreringen af overvågede instanser: <c>/opsaetning/instanser</c>.</summary>
public static class InstanceSetupEndpoints
{
    /// <summary>
    /// Base path that DetailPage and every mapped route are built on; RemoveAsync redirects to the
    /// same path written out in full.
    /// </summary>
    public const string ListPage = "/opsaetning/instanser";

    /// <summary>
    /// Formats the id with invariant culture so the path holds plain digits whatever the server
    /// culture, e.g. 42 gives /opsaetning/instanser/42.
    /// </summary>
    public static string DetailPage(int id) => $"{ListPage}/{id.ToString(CultureInfo.InvariantCulture)}";

    public static void Map(IEndpointRouteBuilder app)
    {
        ArgumentNullException.ThrowIfNull(app);

        // All routes accept POST only, and the {id:int} constraint means a non-numeric id segment
        // matches none of them.
        app.MapPost(ListPage + "/tilfoej", AddAsync);
        app.MapPost(ListPage + "/{id:int}/forbindelse", UpdateAsync);
        app.MapPost(ListPage + "/{id:int}/pause", PauseAsync);
        app.MapPost(ListPage + "/{id:int}/fjern", RemoveAsync);
        // Test and discovery share RequestAsync; the lambda supplies the request kind,
        // ConnectionTest here and DatabaseDiscovery for the soeg route.
        app.MapPost(ListPage + "/{id:int}/test", (int id, HttpContext http, InsightRepository repository, IAntiforgery antiforgery, IOptions<WebOptions> options)
            => RequestAsync(id, "ConnectionTest", http, repository, antiforgery, options));
        app.MapPost(ListPage + "/{id:int}/soeg", (int id, HttpContext http, InsightRepository repository, IAntiforgery antiforgery, IOptions<WebOptions> options)
            => RequestAsync(id, "DatabaseDiscovery", http, repository, antiforgery, options));
        app.MapPost(ListPage + "/{id:int}/databaser", DatabasesAsync);
        app.MapPost("/opsaetning/find-instanser", FindAsync);
    }

    /// <summary>
    /// Appends key=value with the value URL-escaped, using &amp; when the page already has a query,
    /// e.g. ListPage + "?server=a" with key fejl becomes ...?server=a&amp;fejl=...
    /// </summary>
    private static string WithMessage(string page, string key, string value)
        => page + (page.Contains('?', StringComparison.Ordinal) ? "&" : "?")
               + key + "=" + Uri.EscapeDataString(value);

    /// <summary>
    /// Returns null when the request may go on, otherwise the result the handler must return. The
    /// antiforgery check runs first and gives 400; a valid token without change rights redirects to
    /// back with a fejl message.
    /// </summary>
    private static async Task<IResult?> RefuseAsync(HttpContext http, IAntiforgery antiforgery, WebOptions options, string back)
    {
        if (!await antiforgery.IsRequestValidAsync(http).ConfigureAwait(false))
        {
            return Results.BadRequest("Formularen er udløbet. Genindlæs siden, og prøv igen.");
        }

        return InstanceSetup.MayChange(http.User, options)
            ? null
            : Results.Redirect(WithMessage(back, "fejl",
                "Kun administratorer kan ændre, hvilke servere og databaser der overvåges (OblaLin:Web:AdminGroups, eller den lokale gruppe Administratorer på webserveren, når den er tom). Bed en administrator om at tilføje jeres gruppe."));
    }

    /// <summary>
    /// Port accepts digits only (NumberStyles.None allows no sign, spaces or separators), so "1433"
    /// gives 1433 while an empty or invalid value gives null. Empty authentication and encryption
    /// become null, and the two checkboxes are true only when posted as exactly "true", so an
    /// absent box counts as false.
    /// </summary>
    private static InstanceInput Input(IFormCollection form)
    {
        var port = int.TryParse(form["port"].ToString(), NumberStyles.None, CultureInfo.InvariantCulture, out var parsedPort)
            ? parsedPort
            : (int?)null;
        var authentication = form["authentication"].ToString();
        var encryption = form["encryption"].ToString();

        return new InstanceInput(
            form["name"].ToString(),
            form["server"].ToString(),
            port,
            authentication is { Length: > 0 } ? authentication : null,
            form["userName"].ToString(),
            form["password"].ToString(),
            encryption is { Length: > 0 } ? encryption : null,
            form["trustServerCertificate"] == "true",
            form["monitorNew"] == "true");
    }

    private static async Task<IResult> AddAsync(
        HttpContext http, InsightRepository repository, IAntiforgery antiforgery, IOptions<WebOptions> options)
    {
        if (await RefuseAsync(http, antiforgery, options.Value, ListPage).ConfigureAwait(false) is { } refused)
        {
            return refused;
        }

        var form = await http.Request.ReadFormAsync(http.RequestAborted).ConfigureAwait(false);
        // Input turns bad port text into null, but an add refuses a non-empty port that is not
        // plain digits; an empty port still passes through as null.
        var portText = form["port"].ToString();
        if (portText.Length > 0 && !int.TryParse(portText, NumberStyles.None, CultureInfo.InvariantCulture, out _))
        {
            return Results.Redirect(WithMessage(ListPage, "fejl", "Porten skal være et tal."));
        }

        var outcome = await InstanceSetup.AddAsync(
            repository, Input(form), http.User.Identity?.Name, http.RequestAborted).ConfigureAwait(false);
        // On success Id is read as present. On error the posted server text is carried back as
        // ?server=, so WithMessage joins fejl with &.
        return outcome.Error is null
            ? Results.Redirect(DetailPage(outcome.Id!.Value) + "?tilfoejet=1")
            : Results.Redirect(WithMessage(ListPage + "?server=" + Uri.EscapeDataString(form["server"].ToString()), "fejl", outcome.Error));
    }

    private static async Task<IResult> UpdateAsync(
        int id, HttpContext http, InsightRepository repository, IAntiforgery antiforgery, IOptions<WebOptions> options)
    {
        if (await RefuseAsync(http, antiforgery, options.Value, DetailPage(id)).ConfigureAwait(false) is { } refused)
        {
            return refused;
        }

        var form = await http.Request.ReadFormAsync(http.RequestAborted).ConfigureAwait(false);
        var outcome = await InstanceSetup.UpdateAsync(
            repository, id, Input(form), http.User.Identity?.Name, http.RequestAborted).ConfigureAwait(false);
        // NotFound takes precedence over Error; otherwise success adds gemt=1 and failure carries
        // the error text back to the same detail page.
        return outcome.NotFound
            ? Results.NotFound()
            : Results.Redirect(outcome.Error is null ? DetailPage(id) + "?gemt=1" : WithMessage(DetailPage(id), "fejl", outcome.Error));
    }

    private static async Task<IResult> PauseAsync(
        int id, HttpContext http, InsightRepository repository, IAntiforgery antiforgery, IOptions<WebOptions> options)
    {
        if (await RefuseAsync(http, antiforgery, options.Value, DetailPage(id)).ConfigureAwait(false) is { } refused)
        {
            return refused;
        }

        var form = await http.Request.ReadFormAsync(http.RequestAborted).ConfigureAwait(false);
        // An absent paused field means false, so the same route both pauses and resumes depending
        // on the posted value.
        var paused = form["paused"] == "true";
        var outcome = await repository.SetInstancePausedAsync(
            id, paused, http.User.Identity?.Name, DateTimeOffset.UtcNow, http.RequestAborted).ConfigureAwait(false);
        // Any outcome other than Changed is reported as 404, including a file-managed instance,
        // which may still be paused here.
        return outcome == ConfigurationChangeOutcome.Changed
            ? Results.Redirect(DetailPage(id) + (paused ? "?pause=1" : "?genoptaget=1"))
            : Results.NotFound();
    }

    private static async Task<IResult> RemoveAsync(
        int id, HttpContext http, InsightRepository repository, IAntiforgery antiforgery, IOptions<WebOptions> options)
    {
        if (await RefuseAsync(http, antiforgery, options.Value, DetailPage(id)).ConfigureAwait(false) is { } refused)
        {
            return refused;
        }

        // Only Changed leaves the detail page; FromConfigFile stays on it with an explanation, and
        // any other outcome gives 404.
        return await repository.RemoveConfiguredInstanceAsync(
                id, http.User.Identity?.Name, DateTimeOffset.UtcNow, http.RequestAborted).ConfigureAwait(false) switch
        {
            ConfigurationChangeOutcome.Changed => Results.Redirect("/opsaetning/instanser?fjernet=1"),
            ConfigurationChangeOutcome.FromConfigFile => Results.Redirect(WithMessage(DetailPage(id), "fejl",
                "Instansen kommer fra agentens konfigurationsfil og fjernes dér (OblaLin:Instances). Den kan sættes på pause her.")),
            _ => Results.NotFound(),
        };
    }

    private static async Task<IResult> RequestAsync(
        int id, string kind, HttpContext http, InsightRepository repository, IAntiforgery antiforgery, IOptions<WebOptions> options)
    {
        if (await RefuseAsync(http, antiforgery, options.Value, DetailPage(id)).ConfigureAwait(false) is { } refused)
        {
            return refused;
        }

        var outcome = await InstanceSetup.RequestAsync(
            repository, id, kind, http.User.Identity?.Name, http.RequestAborted).ConfigureAwait(false);
        // Any kind other than ConnectionTest jumps to the #databaser anchor.
        return outcome.NotFound
            ? Results.NotFound()
            : Results.Redirect(DetailPage(id) + (kind == "ConnectionTest" ? "#forbindelse" : "#databaser"));
    }

    private static async Task<IResult> DatabasesAsync(
        int id, HttpContext http, InsightRepository repository, IAntiforgery antiforgery, IOptions<WebOptions> options)
    {
        if (await RefuseAsync(http, antiforgery, options.Value, DetailPage(id)).ConfigureAwait(false) is { } refused)
        {
            return refused;
        }

        var form = await http.Request.ReadFormAsync(http.RequestAborted).ConfigureAwait(false);
        // Both sets compare names case-insensitively and skip null values; a database missing from
        // the monitor or ax fields is passed on as unchecked.
        var monitored = new HashSet<string>(form["monitor"].OfType<string>(), StringComparer.OrdinalIgnoreCase);
        var sendToHub = new HashSet<string>(form["ax"].OfType<string>(), StringComparer.OrdinalIgnoreCase);
        var databases = await repository.GetConfiguredDatabasesAsync(id, http.RequestAborted).ConfigureAwait(false);

        // Only databases not marked Gone get a choice, each flagged by whether its name was
        // posted, so gone databases are not sent to ChooseDatabasesAsync.
        var choices = databases
            .Where(database => !database.Gone)
            .Select(database => new DatabaseChoice(
                database.DatabaseName,
                monitored.Contains(database.DatabaseName),
                sendToHub.Contains(database.DatabaseName)))
            .ToList();
        // The first element of the result is not used; found alone decides between the redirect
        // and 404.
        var (_, found) = await InstanceSetup.ChooseDatabasesAsync(
            repository, id, choices, form["monitorNew"] == "true",
            http.User.Identity?.Name, http.RequestAborted).ConfigureAwait(false);

        return found ? Results.Redirect(DetailPage(id) + "?databaser=1#databaser") : Results.NotFound();
    }

    private static async Task<IResult> FindAsync(
        HttpContext http, InsightRepository repository, IAntiforgery antiforgery, IOptions<WebOptions> options)
    {
        if (await RefuseAsync(http, antiforgery, options.Value, ListPage).ConfigureAwait(false) is { } refused)
        {
            return refused;
        }

        var form = await http.Request.ReadFormAsync(http.RequestAborted).ConfigureAwait(false);
        var result = await InstanceSetup.FindInstancesAsync(
            repository, form["host"].ToString(), http.User.Identity?.Name, http.RequestAborted).ConfigureAwait(false);
        // On success RequestId is read as present and placed in ?soegning= with the #find anchor,
        // e.g. request 7 gives /opsaetning/instanser?soegning=7#find.
        return result.Error is { } error
            ? Results.Redirect(WithMessage(ListPage, "fejl", error))
            : Results.Redirect(ListPage + "?soegning=" + result.RequestId!.Value.ToString(CultureInfo.InvariantCulture) + "#find");
    }
}
