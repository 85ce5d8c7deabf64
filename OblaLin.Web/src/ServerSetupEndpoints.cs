/*
 * Handles the admin form posts for monitored Windows servers and synthetic checks, plus one GET
 * that downloads a server's grant script. Each POST handler follows the same path: RefuseAsync
 * checks the antiforgery token and then the admin role, the form is read and turned into a
 * ServerInput or CheckInput, ServerSetup or the repository does the work, and the result becomes a
 * redirect or a 404. Redirects go back to the page with a query flag such as tilfoejet, gemt,
 * pause or fjernet, or with a "fejl" message added by WithMessage.
 */
using System.Globalization;
using Microsoft.AspNetCore.Antiforgery;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Options;
using OblaLin.Repository;

namespace OblaLin.Web;

/// <summary>
/// Sættes op herfra: hvilke Windows-servere OblaLin skal holde øje med, og hvilke syntetiske
/// tjek der kører rundt i netværket. Kun administratorer.
/// </summary>
public static class ServerSetupEndpoints
{
    /// <summary>
    /// The {id:int} constraint means a path with a non-integer id matches none of these routes, so
    /// the handlers always receive a parsed int.
    /// </summary>
    public static void Map(IEndpointRouteBuilder app)
    {
        // Throws before any route is registered, so a null builder leaves no routes half-mapped.
        ArgumentNullException.ThrowIfNull(app);

        app.MapPost("/servere/tilfoej", AddServerAsync);
        app.MapPost("/servere/{id:int}/indstillinger", UpdateServerAsync);
        app.MapPost("/servere/{id:int}/pause", PauseServerAsync);
        app.MapPost("/servere/{id:int}/fjern", RemoveServerAsync);
        app.MapPost("/servere/{id:int}/test", TestServerAsync);
        app.MapGet("/servere/{id:int}/grant-windows-server.ps1", GrantScriptAsync);

        app.MapPost("/syntetiske-tjek/tilfoej", AddCheckAsync);
        app.MapPost("/syntetiske-tjek/{id:int}/ret", UpdateCheckAsync);
        app.MapPost("/syntetiske-tjek/{id:int}/pause", PauseCheckAsync);
        app.MapPost("/syntetiske-tjek/{id:int}/fjern", RemoveCheckAsync);
        app.MapPost("/syntetiske-tjek/{id:int}/koer", RunCheckAsync);
    }

    /// <summary>
    /// Adds "&amp;" when the page already has a query and "?" otherwise, and escapes only the
    /// value. For example, WithMessage("/servere", "fejl", "a b") gives "/servere?fejl=a%20b".
    /// Callers that add "#tilfoej" or "#ret" do so after this call, so the fragment comes after the
    /// query.
    /// </summary>
    private static string WithMessage(string page, string key, string value) =>
        page + (page.Contains('?', StringComparison.Ordinal) ? "&" : "?") + key + "=" + Uri.EscapeDataString(value);

    /// <summary>Formularens CSRF-token og rollen. Alle indstillingsendpoints deler det.</summary>
    private static async Task<IResult?> RefuseAsync(HttpContext http, IAntiforgery antiforgery, WebOptions options, string back)
    {
        // The token is checked before the role, so an expired form gets a plain 400 even for an
        // admin. A null result means the request may proceed, and every caller continues only on
        // null.
        if (!await antiforgery.IsRequestValidAsync(http).ConfigureAwait(false))
            return Results.BadRequest("Formularen er udløbet. Genindlæs siden, og prøv igen.");

        // A user who lacks the role is sent back to the given page with the message in "fejl"
        // rather than getting a status code.
        return InstanceSetup.MayChange(http.User, options)
            ? null
            : Results.Redirect(WithMessage(back, "fejl",
                "Kun administratorer kan ændre servere og syntetiske tjek (OblaLin:Web:AdminGroups, eller den lokale gruppe Administratorer på webserveren, når den er tom). Bed en administrator om at tilføje jeres gruppe."));
    }

    /// <summary>Et heltalsfelt: tomt er "ikke angivet", tekst der ikke er et heltal er ugyldig.</summary>
    private static (int? Value, bool Invalid) Number(IFormCollection form, string name)
    {
        // A missing field gives an empty string through StringValues.ToString(), so it counts as
        // "not given", the same as a blank one.
        string text = form[name].ToString().Trim();
        if (text.Length == 0)
            return (null, false);

        // Invariant culture with NumberStyles.Integer allows surrounding whitespace and a sign but
        // no separators. For example, "-3" gives (-3, false), while "1,5" or "1.5" gives (null,
        // true).
        return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value)
            ? (value, false)
            : (null, true);
    }

    /// <summary>
    /// CheckInput validates these fields in this order and reports only the first invalid one.
    /// Every field that CheckInput later reads through Int is in this list, so by then each is
    /// either empty or a valid integer.
    /// </summary>
    private static readonly (string Name, string Message)[] NumberFields =
    [
        ("intervalMinutes", "Intervallet skal være et helt antal minutter."),
        ("intervalSeconds", "Intervallet skal være et helt antal sekunder."),
        ("timeoutSeconds", "Timeout skal være et helt antal sekunder."),
        ("serverId", "Vælg Windows-serveren på listen."),
        ("port", "Porten skal være et tal."),
        ("warnMilliseconds", "Grænsen for langsomt svar skal være et tal (millisekunder)."),
    ];

    private static ServerInput ServerInput(IFormCollection form)
    {
        // A blank role becomes null. Name and host are passed untrimmed, and the watched and
        // ignored lists are split by ServerHost.ParseList.
        string role = form["role"].ToString();
        return new ServerInput(
            form["name"].ToString(),
            form["host"].ToString(),
            role.Length > 0 ? role : null,
            OblaLin.Core.Servers.ServerHost.ParseList(form["watched"].ToString()),
            OblaLin.Core.Servers.ServerHost.ParseList(form["ignored"].ToString()));
    }

    private static async Task<IResult> AddServerAsync(HttpContext http, InsightRepository repository, IAntiforgery antiforgery, IOptions<WebOptions> options)
    {
        IResult? refused = await RefuseAsync(http, antiforgery, options.Value, "/servere").ConfigureAwait(false);
        if (refused != null)
            return refused;

        var form = await http.Request.ReadFormAsync(http.RequestAborted).ConfigureAwait(false);
        // The signed-in user's name, which may be null, goes along as the actor for the change.
        var outcome = await ServerSetup.AddServerAsync(repository, ServerInput(form), http.User.Identity?.Name, http.RequestAborted).ConfigureAwait(false);
        // When Error is null, Id is expected to be set, because the success branch dereferences it
        // with "!". An error goes back to the add form section through "#tilfoej".
        return outcome.Error != null
            ? Results.Redirect(WithMessage("/servere", "fejl", outcome.Error) + "#tilfoej")
            : Results.Redirect(ServerSetup.ServerPage(outcome.Id!.Value) + "?tilfoejet=1");
    }

    private static async Task<IResult> UpdateServerAsync(int id, HttpContext http, InsightRepository repository, IAntiforgery antiforgery, IOptions<WebOptions> options)
    {
        string back = ServerSetup.ServerPage(id);
        IResult? refused = await RefuseAsync(http, antiforgery, options.Value, back).ConfigureAwait(false);
        if (refused != null)
            return refused;

        // Værtsnavnet er serverens identitet og skifter ikke.
        var form = await http.Request.ReadFormAsync(http.RequestAborted).ConfigureAwait(false);
        var input = ServerInput(form) with { Host = null };
        var outcome = await ServerSetup.UpdateServerAsync(repository, id, input, http.User.Identity?.Name, http.RequestAborted).ConfigureAwait(false);
        // NotFound is tested before Error, so a missing server always gives a 404.
        if (outcome.NotFound)
            return Results.NotFound();

        // On success, the "gemt" flag is followed by the "#indstillinger" fragment so the browser
        // returns to the settings section.
        return outcome.Error != null
            ? Results.Redirect(WithMessage(back, "fejl", outcome.Error))
            : Results.Redirect(back + "?gemt=1#indstillinger");
    }

    private static async Task<IResult> PauseServerAsync(int id, HttpContext http, InsightRepository repository, IAntiforgery antiforgery, IOptions<WebOptions> options)
    {
        string back = ServerSetup.ServerPage(id);
        IResult? refused = await RefuseAsync(http, antiforgery, options.Value, back).ConfigureAwait(false);
        if (refused != null)
            return refused;

        var form = await http.Request.ReadFormAsync(http.RequestAborted).ConfigureAwait(false);
        // Only the exact value "true" pauses. A missing field or any other value resumes the
        // server.
        bool paused = form["paused"] == "true";
        // The repository reports whether a row was changed, and false is treated as an unknown id.
        return await repository.SetWindowsServerPausedAsync(id, paused, http.User.Identity?.Name, DateTimeOffset.UtcNow, http.RequestAborted).ConfigureAwait(false)
            ? Results.Redirect(back + (paused ? "?pause=1" : "?genoptaget=1"))
            : Results.NotFound();
    }

    private static async Task<IResult> RemoveServerAsync(int id, HttpContext http, InsightRepository repository, IAntiforgery antiforgery, IOptions<WebOptions> options)
    {
        IResult? refused = await RefuseAsync(http, antiforgery, options.Value, ServerSetup.ServerPage(id)).ConfigureAwait(false);
        if (refused != null)
            return refused;

        var outcome = await repository.RemoveWindowsServerAsync(id, http.User.Identity?.Name, DateTimeOffset.UtcNow, http.RequestAborted).ConfigureAwait(false);
        // Changed goes to the list page. NotAllowed goes back to the server page with a message
        // that a SQL Server host follows its instances and can only be paused here. Any other
        // outcome becomes a 404.
        return outcome switch
        {
            ConfigurationChangeOutcome.Changed => Results.Redirect("/servere?fjernet=1"),
            ConfigurationChangeOutcome.NotAllowed => Results.Redirect(WithMessage(ServerSetup.ServerPage(id), "fejl",
                "Serveren er en SQL Server-host og følger instanserne under Servere og databaser. Den kan sættes på pause her.")),
            _ => Results.NotFound(),
        };
    }

    private static async Task<IResult> TestServerAsync(int id, HttpContext http, InsightRepository repository, IAntiforgery antiforgery, IOptions<WebOptions> options)
    {
        IResult? refused = await RefuseAsync(http, antiforgery, options.Value, ServerSetup.ServerPage(id)).ConfigureAwait(false);
        if (refused != null)
            return refused;

        var outcome = await ServerSetup.RequestServerTestAsync(repository, id, http.User.Identity?.Name, http.RequestAborted).ConfigureAwait(false);
        // Only NotFound is inspected. Every other outcome redirects to the rights section, where
        // the test result is expected to appear.
        return outcome.NotFound ? Results.NotFound() : Results.Redirect(ServerSetup.ServerPage(id) + "#rettigheder");
    }

    private static async Task<IResult> GrantScriptAsync(int id, InsightRepository repository, CancellationToken ct)
    {
        // An unknown id gives a 404 before any script is built.
        var host = await repository.GetWindowsServerAsync(id, ct).ConfigureAwait(false);
        if (host == null)
            return Results.NotFound();

        // When ServerSetup yields no script for this host, the generic template is sent instead,
        // so the download always has content.
        string script = (await ServerSetup.GrantScriptAsync(repository, host, ct).ConfigureAwait(false)).Script
                      ?? OblaLin.Core.Servers.ServerGrantScript.Template();

        // The UTF-8 preamble is put in front of the bytes so that Windows PowerShell and editors
        // read the file as UTF-8. The file name makes the response an attachment.
        return Results.File(
            System.Text.Encoding.UTF8.GetPreamble().Concat(System.Text.Encoding.UTF8.GetBytes(script)).ToArray(),
            "text/plain; charset=utf-8",
            "grant-windows-server.ps1");
    }

    /// <summary>
    /// Returns either an input or an error message, never both.
    /// </summary>
    private static (CheckInput? Input, string? Error) CheckInput(IFormCollection form)
    {
        // This helper drops the Invalid flag. That is safe only because the loop below has already
        // rejected any invalid field.
        int? Int(string name) => Number(form, name).Value;

        foreach (var (field, message) in NumberFields)
            if (Number(form, field).Invalid)
                return (null, message);

        // Seconds take precedence, and minutes are used only when seconds are blank. Minutes are
        // clamped to 0 through 1441 before multiplying, so 5 gives 300, 2000 gives 86460, and -4
        // gives 0. If both are blank, the interval stays null.
        int? seconds = Int("intervalSeconds");
        if (!seconds.HasValue && Int("intervalMinutes") is int minutes)
            seconds = Math.Clamp(minutes, 0, 1_441) * 60;

        string name = form["name"].ToString();
        string? kind = form["kind"].ToString() is { Length: > 0 } k ? k : null;
        // Only a positive id counts, so 0 or a negative number means no server is chosen.
        int? serverId = Int("serverId") is > 0 and var id ? id : null;

        // Every setting is filled from the form whatever the check kind is, and fields the kind
        // does not use stay as posted. Authentication defaults to "Windows" and encryption to
        // "Mandatory" when blank, and each checkbox is true only for "true".
        var settings = new OblaLin.Core.SyntheticChecks.SyntheticCheckSettings
        {
            Host = form["host"].ToString(),
            Port = Int("port"),
            Url = ServerSetup.ParseUrl(form["url"].ToString()),
            ExpectedStatus = ServerSetup.ParseStatusCodes(form["expectedStatus"].ToString()),
            ExpectedText = form["expectedText"].ToString(),
            UseWindowsAuthentication = form["useWindowsAuthentication"] == "true",
            AllowInvalidCertificate = form["allowInvalidCertificate"] == "true",
            Server = form["server"].ToString(),
            Database = form["database"].ToString(),
            Authentication = form["authentication"].ToString() is { Length: > 0 } authentication ? authentication : "Windows",
            UserName = form["userName"].ToString(),
            Encryption = form["encryption"].ToString() is { Length: > 0 } encryption ? encryption : "Mandatory",
            TrustServerCertificate = form["trustServerCertificate"] == "true",
            Query = form["query"].ToString(),
            ExpectedAddresses = OblaLin.Core.Servers.ServerHost.ParseList(form["expectedAddresses"].ToString()),
            Company = form["company"].ToString(),
            ObjectServer = form["objectServer"].ToString(),
            Configuration = form["configuration"].ToString(),
            BusinessConnectorLogon = form["businessConnectorLogon"] == "true",
            ServiceName = form["serviceName"].ToString(),
            WarnMilliseconds = Int("warnMilliseconds"),
        };

        // The password is carried outside the settings object as raw form text.
        return (new CheckInput(
            name,
            kind,
            serverId,
            settings,
            form["password"].ToString(),
            seconds,
            Int("timeoutSeconds")), null);
    }

    private static async Task<IResult> AddCheckAsync(HttpContext http, InsightRepository repository, IAntiforgery antiforgery, IOptions<WebOptions> options)
    {
        IResult? refused = await RefuseAsync(http, antiforgery, options.Value, "/syntetiske-tjek").ConfigureAwait(false);
        if (refused != null)
            return refused;

        var form = await http.Request.ReadFormAsync(http.RequestAborted).ConfigureAwait(false);
        var (input, error) = CheckInput(form);
        // A parse error is wrapped in a ServerSetup.Outcome, so a single redirect expression
        // handles both validation errors and errors from ServerSetup.
        var outcome = input != null
            ? await ServerSetup.AddCheckAsync(repository, input, http.User.Identity?.Name, http.RequestAborted).ConfigureAwait(false)
            : new ServerSetup.Outcome(null, null, error, false, false);

        return outcome.Error != null
            ? Results.Redirect(WithMessage("/syntetiske-tjek", "fejl", outcome.Error) + "#tilfoej")
            : Results.Redirect(ServerSetup.CheckPage(outcome.Id!.Value) + "?tilfoejet=1");
    }

    private static async Task<IResult> UpdateCheckAsync(int id, HttpContext http, InsightRepository repository, IAntiforgery antiforgery, IOptions<WebOptions> options)
    {
        string back = ServerSetup.CheckPage(id);
        IResult? refused = await RefuseAsync(http, antiforgery, options.Value, back).ConfigureAwait(false);
        if (refused != null)
            return refused;

        var form = await http.Request.ReadFormAsync(http.RequestAborted).ConfigureAwait(false);
        var (input, error) = CheckInput(form);
        // The wrapped parse error is not marked NotFound, so invalid input for an unknown id
        // redirects with the message instead of giving a 404.
        var outcome = input != null
            ? await ServerSetup.UpdateCheckAsync(repository, id, input, http.User.Identity?.Name, http.RequestAborted).ConfigureAwait(false)
            : new ServerSetup.Outcome(id, null, error, false, false);

        if (outcome.NotFound)
            return Results.NotFound();

        // An error returns to the edit section through "#ret".
        return outcome.Error != null
            ? Results.Redirect(WithMessage(back, "fejl", outcome.Error) + "#ret")
            : Results.Redirect(back + "?gemt=1");
    }

    private static async Task<IResult> PauseCheckAsync(int id, HttpContext http, InsightRepository repository, IAntiforgery antiforgery, IOptions<WebOptions> options)
    {
        string back = ServerSetup.CheckPage(id);
        IResult? refused = await RefuseAsync(http, antiforgery, options.Value, back).ConfigureAwait(false);
        if (refused != null)
            return refused;

        var form = await http.Request.ReadFormAsync(http.RequestAborted).ConfigureAwait(false);
        // Uses the same rule as for servers: only "true" pauses.
        bool paused = form["paused"] == "true";
        return await repository.SetSyntheticCheckPausedAsync(id, paused, http.User.Identity?.Name, DateTimeOffset.UtcNow, http.RequestAborted).ConfigureAwait(false)
            ? Results.Redirect(back + (paused ? "?pause=1" : "?genoptaget=1"))
            : Results.NotFound();
    }

    private static async Task<IResult> RemoveCheckAsync(int id, HttpContext http, InsightRepository repository, IAntiforgery antiforgery, IOptions<WebOptions> options)
    {
        IResult? refused = await RefuseAsync(http, antiforgery, options.Value, ServerSetup.CheckPage(id)).ConfigureAwait(false);
        if (refused != null)
            return refused;

        // A false result from the repository means no check had this id.
        return await repository.RemoveSyntheticCheckAsync(id, http.User.Identity?.Name, DateTimeOffset.UtcNow, http.RequestAborted).ConfigureAwait(false)
            ? Results.Redirect("/syntetiske-tjek?fjernet=1")
            : Results.NotFound();
    }

    private static async Task<IResult> RunCheckAsync(int id, HttpContext http, InsightRepository repository, IAntiforgery antiforgery, IOptions<WebOptions> options)
    {
        IResult? refused = await RefuseAsync(http, antiforgery, options.Value, ServerSetup.CheckPage(id)).ConfigureAwait(false);
        if (refused != null)
            return refused;

        var outcome = await ServerSetup.RequestCheckRunAsync(repository, id, http.User.Identity?.Name, http.RequestAborted).ConfigureAwait(false);
        // The arms are tried in order: NotFound, then any error message, and otherwise a redirect
        // that carries the queued run's RequestId. That id is formatted with the invariant culture
        // so the query value is a plain integer.
        return outcome switch
        {
            { NotFound: true } => Results.NotFound(),
            { Error: { } error } => Results.Redirect(WithMessage(ServerSetup.CheckPage(id), "fejl", error)),
            _ => Results.Redirect(ServerSetup.CheckPage(id) + "?koersel=" + outcome.RequestId!.Value.ToString(CultureInfo.InvariantCulture)),
        };
    }
}
