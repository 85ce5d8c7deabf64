/*
 * Runs either as a one-off command that creates an API token, or as the web host. The host binds
 * OblaLin:Web options, requires a repository connection string and registers a singleton
 * InsightRepository with display and encoding services. When Authentication is "Windows", a policy
 * scheme sends bearer calls on API paths to ApiTokenHandler and all other requests to Negotiate.
 * Security headers are set on every response before authentication runs. Health, deadlock-XML,
 * API, setup and PDF-report endpoints are then mapped, ahead of the Razor components.
 */
using System.Text.Encodings.Web;
using System.Text.Unicode;
using Microsoft.AspNetCore.Authentication;
using OblaLin.Repository;
using OblaLin.Reports;
using OblaLin.Updates;
using OblaLin.Web;
using OblaLin.Web.Api;
using OblaLin.Web.Components;
using Microsoft.Net.Http.Headers;

// The token command prints its result and returns without building the web host.
if (args.FirstOrDefault() == "new-api-token")
{
    Console.OutputEncoding = System.Text.Encoding.UTF8;
    var (token, hash) = ApiTokenHandler.Create();
    // The name is the first later argument not starting with "--", e.g. "new-api-token grafana
    // --scope read,write" gives "grafana".
    var name = args.Skip(1).FirstOrDefault(a => !a.StartsWith("--", StringComparison.Ordinal)) ?? "prometheus";
    var scopeIndex = Array.IndexOf(args, "--scope");
    // The scope list must follow the flag; when the flag is absent or last, the token gets only
    // "read".
    var scopes = scopeIndex > 0 && scopeIndex + 1 < args.Length
        ? args[scopeIndex + 1].Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        : ["read"];
    // An unknown scope stops the command before any token is printed.
    var unknown = scopes.Except(ApiToken.KnownScopes).ToList();
    if (unknown.Count > 0)
    {
        Console.Error.WriteLine($"Ukendt scope: {string.Join(", ", unknown)}. Mulige: {string.Join(", ", ApiToken.KnownScopes)}.");
        return;
    }
    Console.WriteLine("Token (vises kun nu, gem det i det system, der skal hente data): " + token);
    // A read-only token is written as a plain name-to-hash entry; other scope sets use the object
    // form with hash and scopes. Doubled braces give literal braces in the output.
    Console.WriteLine(scopes.SequenceEqual(["read"])
        ? $"Tilføj i appsettings.json under OblaLin:Web:ApiTokens:  \"{name}\": \"{hash}\""
        : $"Tilføj i appsettings.json under OblaLin:Web:ApiTokens:  \"{name}\": {{ \"hash\": \"{hash}\", \"scopes\": [ {string.Join(", ", scopes.Select(s => $"\"{s}\""))} ] }}");
    return;
}

var builder = WebApplication.CreateBuilder(args);
// Runs before the options below are read, so whatever it adds to configuration is part of what
// gets bound.
InstallerSettings.Add(builder.Configuration, AppContext.BaseDirectory);
builder.Services.AddWindowsService(o => o.ServiceName = "OblaLin Web");
builder.Services.AddSystemd();

builder.Services.Configure<WebOptions>(builder.Configuration.GetSection("OblaLin:Web"));
// Bound once for startup decisions; the endpoints below read IOptions<WebOptions> instead. A
// missing section falls back to defaults.
var web = builder.Configuration.GetSection("OblaLin:Web").Get<WebOptions>() ?? new WebOptions();

var connectionString = builder.Configuration["OblaLin:Repository:ConnectionString"];
if (string.IsNullOrWhiteSpace(connectionString))
{
    throw new InvalidOperationException(
        "OblaLin:Repository:ConnectionString mangler. Angiv forbindelsen til repository-databasen.");
}

builder.Services.AddSingleton(new InsightRepository(connectionString));
builder.Services.AddSingleton<Display>();
// An encoder allowing all Unicode ranges leaves non-ASCII letters such as æ, ø and å unescaped in
// HTML.
builder.Services.AddSingleton(HtmlEncoder.Create(UnicodeRanges.All));
builder.Services.AddRazorComponents();
// Only endpoints whose relative path starts with api/v1 go into the v1 OpenAPI document.
builder.Services.AddOpenApi("v1", o => o.ShouldInclude = d => d.RelativePath?.StartsWith("api/v1", StringComparison.OrdinalIgnoreCase) ?? false);

// Any value other than "Windows" (case-insensitive) means no authentication, and that is accepted
// only in Development.
var windowsAuth = string.Equals(web.Authentication, "Windows", StringComparison.OrdinalIgnoreCase);
if (windowsAuth)
{
    // Windows Authentication giver den indloggede bruger som ClaimsPrincipal;
    // grupperne kommer som roller.
    // API'et accepterer i stedet en bearer-API-token som alternativ.
    builder.Services
        .AddAuthentication("Smart")
        .AddPolicyScheme("Smart", "Windows eller API-token", o => o.ForwardDefaultSelector = context =>
            ApiTokenHandler.AppliesTo(context.Request.Path)
            && context.Request.Headers.Authorization.ToString().StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
                ? "ApiToken" : "Negotiate")
        .AddNegotiate()
        .AddScheme<AuthenticationSchemeOptions, ApiTokenHandler>("ApiToken", null);
    builder.Services.AddAuthorization(options =>
    {
        var policy = new Microsoft.AspNetCore.Authorization.AuthorizationPolicyBuilder()
            .RequireAuthenticatedUser();
        // With groups configured, API-token users pass through their claim and others need one of
        // the listed roles. With an empty list, any authenticated user passes.
        if (web.AllowedGroups.Count > 0)
        {
            policy.RequireAssertion(ctx =>
                ctx.User.HasClaim(c => c.Type == "oblalin:api-token")
                || web.AllowedGroups.Any(ctx.User.IsInRole));
        }
        // The fallback policy covers every endpoint without its own authorization metadata;
        // /health opts out with AllowAnonymous.
        options.FallbackPolicy = policy.Build();
    });
}
else if (!builder.Environment.IsDevelopment())
{
    throw new InvalidOperationException(
        "OblaLin:Web:Authentication = None er kun tilladt i Development. " +
        "Web-UI'et viser oplysninger om jeres SQL Servere.");
}

var app = builder.Build();

if (!app.Environment.IsDevelopment())
{
    app.UseExceptionHandler("/fejl", createScopeForErrors: true);
    app.UseHsts();
}

// Headere, der skal på alle svar, også statiske filer
app.Use(async (context, next) =>
{
    context.Response.Headers.XContentTypeOptions = "nosniff";
    context.Response.Headers.XFrameOptions = "DENY";
    context.Response.Headers["Referrer-Policy"] = "no-referrer";
    // Only same-origin scripts and styles are allowed; images may also be data: URIs.
    context.Response.Headers.ContentSecurityPolicy =
        "default-src 'self'; style-src 'self'; script-src 'self'; img-src 'self' data:";
    await next();
});

// Auth skal være aktiv, når den er valgt – også på statiske filer og de
// endpoints, der registreres hernede.
if (windowsAuth)
{
    // Registered after the header middleware, so 401 and 403 responses also carry the security
    // headers.
    app.UseAuthentication();
    app.UseAuthorization();
}

app.UseAntiforgery();

app.MapStaticAssets();

// Sundhedstjek
app.MapGet("/health", () => Results.Ok(new { status = "ok" })).AllowAnonymous();

// Deadlock-graf som ren XML-fil, til SSMS
app.MapGet("/deadlocks/{id:long}.xdl", async (long id, InsightRepository repository, CancellationToken ct) =>
{
    // An unknown id gives 404; otherwise the graph XML is returned as UTF-8 bytes under the name
    // deadlock-<id>.xdl.
    var deadlock = await repository.GetDeadlockAsync(id, ct);
    return deadlock is null
        ? Results.NotFound()
        : Results.File(System.Text.Encoding.UTF8.GetBytes(deadlock.GraphXml), "application/xml", $"deadlock-{id}.xdl");
});

IntegrationEndpoints.Map(app);
ApiV1Endpoints.Map(app);
SupportApiEndpoints.Map(app);
ConfigurationApiEndpoints.Map(app);
DynamicsAxApiEndpoints.Map(app);
ServerApiEndpoints.Map(app);
app.MapOpenApi("/api/v1/openapi.json").RequireRead();
Support.Map(app);

InstanceSetupEndpoints.Map(app);
ServerSetupEndpoints.Map(app);

// Rapporter som PDF
app.MapGet("/rapporter/driftsrapport.pdf", async (int? dage, InsightRepository repository,
    Microsoft.Extensions.Options.IOptions<WebOptions> options, CancellationToken ct) =>
{
    // Defaults to 30 days and is clamped to 1–366, e.g. dage=1000 gives 366 and dage=0 gives 1.
    var days = Math.Clamp(dage ?? 30, 1, 366);
    var web = options.Value;
    // An empty or unset TimeZone uses the server's local zone; an unknown id throws from
    // FindSystemTimeZoneById.
    var zone = web.TimeZone is { Length: > 0 } id ? TimeZoneInfo.FindSystemTimeZoneById(id) : TimeZoneInfo.Local;
    var now = DateTimeOffset.UtcNow;
    var data = await ReportData.LoadAsync(repository, web.Organization, now.AddDays(-days), now, zone, TimeProvider.System, ct);
    return Results.File(ManagementReport.Render(data), "application/pdf", $"driftsrapport-{now:yyyy-MM-dd}.pdf");
});

app.MapGet("/rapporter/rettigheder.pdf", async (int? dage, string? instans, InsightRepository repository,
    Display display, Microsoft.Extensions.Options.IOptions<WebOptions> options, CancellationToken ct) =>
{
    InstanceOverview? instance = null;
    // The instance is looked up only when instans is given, and an unknown name gives 404. Without
    // it, the audit covers all instances and the file is tagged "alle".
    if (!string.IsNullOrEmpty(instans)
        && (instance = await repository.GetInstanceAsync(instans, ct)) is null)
    {
        return Results.NotFound();
    }
    var days = Math.Clamp(dage ?? 90, 1, 366);
    var now = DateTimeOffset.UtcNow;
    var audit = await PrivilegeAudit.LoadAsync(repository, instance, now.AddDays(-days), now, ct);
    // Characters other than letters, digits and hyphens become underscores, e.g. "SQL01\PROD"
    // gives "SQL01_PROD".
    var tag = instance is null ? "alle" : string.Concat(instance.Name.Select(c => char.IsLetterOrDigit(c) || c == '-' ? c : '_'));
    return Results.File(audit.Render(options.Value.Organization, display.Zone), "application/pdf",
        $"rettigheder-{tag}-{now:yyyy-MM-dd}.pdf");
});

app.MapGet("/analyse.pdf", async (string instans, string fra, string til, string? sortering, InsightRepository repository,
    Display display, Microsoft.Extensions.Options.IOptions<WebOptions> options, CancellationToken ct) =>
{
    if ((await repository.GetInstanceAsync(instans, ct)) is not { } instance)
    {
        return Results.NotFound();
    }
    // Both ends are parsed in the display zone; on failure the parser's error text is returned as
    // 400.
    if (!TimeWindow.TryParse(fra, til, display.Zone, out var from, out var to, out var error))
    {
        return Results.BadRequest(error!);
    }
    var now = DateTimeOffset.UtcNow;
    // rawDays comes from a fresh RetentionOptions, so its default is used rather than
    // configuration.
    var analysis = await TimeWindowAnalysis.LoadAsync(repository, instance, from, to, now,
        rawDays: new RetentionOptions().RawDays, order: AnalysisOrder.Parse(sortering), cancellationToken: ct);
    // The file name holds the sanitised instance name and the window start in the display zone,
    // with colons replaced by hyphens.
    var name = $"analyse-{string.Concat(instance.Name.Select(c => char.IsLetterOrDigit(c) || c == '-' ? c : '_'))}-{TimeWindow.ToInput(from, display.Zone).Replace(':', '-')}.pdf";
    return Results.File(TimeWindowReport.Render(analysis, options.Value.Organization, display.Zone),
        "application/pdf", name);
});

// Razor components are mapped last, after all explicit routes.
app.MapRazorComponents<App>();

app.Run();
