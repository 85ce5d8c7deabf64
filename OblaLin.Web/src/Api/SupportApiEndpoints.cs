/*
 * Serves support cases over the JSON API under /api/v1: searching, reading one case, filing a new
 * one and asking for one to be closed. Every route sits in one group that needs read access, and
 * the two writing handlers check the token scope themselves before doing anything else. Filing
 * goes through Support.FileAsync and closing through the repository. Both then read the case back
 * so that the reply shows its stored state. Every case leaves through Json, where people's names
 * and contact details pass through the Sensitive chosen from the options.
 */
using System.Globalization;
using Microsoft.Extensions.Options;
using OblaLin.Contracts;
using OblaLin.Repository;

namespace OblaLin.Web.Api;

/// <summary>
/// A support case to file through the API. The client picks ClientRequestId, so a request sent again returns
/// the case already filed instead of a second one.
/// </summary>
public sealed record SupportCaseBody(
    Guid ClientRequestId,
    string? Title,
    string? Description,
    string? ContactName,
    string? ContactEmail,
    string? ContactPhone,
    long? FindingId);

/// <summary>
/// Support cases over the API: the same cases, filing and closing as the page <c>/support</c>. Filing needs
/// a plan that allows support cases, as on the page; writing needs the scope "support:write" for tokens.
/// </summary>
public static class SupportApiEndpoints
{
    public static void Map(IEndpointRouteBuilder app)
    {
        ArgumentNullException.ThrowIfNull(app);

        // RequireRead is set on the group, so all four routes need read access. The write scope is
        // checked only inside FileAsync and CloseAsync, which is why those handlers begin with
        // HasScope.
        var group = app.MapGroup("/api/v1")
            .DisableAntiforgery()
            .WithTags("OblaLin Pro API v1")
            .RequireRead();

        group.MapGet("/support-cases", SearchAsync)
            .WithSummary("Supportsager, nyeste først / Support cases, newest first")
            .WithDescription("Filters: status (Pending, Open, CloseRequested, Closed, Failed), from, to (created). More pages: the response header X-Continuation holds the value for ?continuation=. Contact details and user names are \"[udeladt]\" unless OblaLin:Web:ApiIncludesSensitiveEvidence is on.");
        group.MapGet("/support-cases/{id:long}", GetAsync)
            .WithSummary("Én supportsag / One support case");
        group.MapPost("/support-cases", FileAsync)
            .WithSummary("Opret en supportsag / File a support case")
            .WithDescription("201 Created; the same clientRequestId again gives 200 with the case already filed. 403 unless the plan and sharing with OblaLin Hub allow support cases. Needs scope support:write for tokens.");
        group.MapPost("/support-cases/{id:long}/close", CloseAsync)
            .WithSummary("Luk en supportsag / Close a support case")
            .WithDescription("202 Accepted: the agent sends the close to OblaLin Hub. 409 when the hub refused the case. Needs scope support:write for tokens.");
    }

    /// <summary>
    /// Problem replies shared by the handlers: 403 when the scope is missing or support cases are
    /// not allowed; 422 (Invalid below) when Support or the close request rejects the input.
    /// </summary>
    private static IResult Forbidden(string detail) => Results.Problem(
        detail, statusCode: StatusCodes.Status403Forbidden, title: "Ikke tilladt");

    private static IResult Invalid(string detail) => Results.Problem(
        detail, statusCode: StatusCodes.Status422UnprocessableEntity, title: "Ugyldig");

    private const string NoScopeText = "API-tokenet mangler scope \"support:write\".";

    /// <summary>
    /// Shapes one case for the wire. Only the contact fields and the user names (requestedBy,
    /// closeRequestedBy, closedBy) go through s.Value, so the sensitivity setting applies to them.
    /// Title, description, closeComment and lastError are passed as stored.
    /// </summary>
    private static object Json(SupportCaseRow c, Sensitive s) => new
    {
        caseId = c.CaseId,
        clientRequestId = c.ClientRequestId,
        reference = c.Reference,
        title = c.Title,
        description = c.Description,
        status = c.Status,
        statusText = Support.StatusText(c),
        source = c.Source,
        findingId = c.FindingId,
        instanceName = c.InstanceName,
        ruleId = c.RuleId,
        subject = c.Subject,
        contactName = s.Value(c.ContactName),
        contactEmail = s.Value(c.ContactEmail),
        contactPhone = s.Value(c.ContactPhone),
        requestedBy = s.Value(c.RequestedBy),
        lastError = c.LastError,
        createdAt = c.CreatedAt,
        sentAt = c.SentAt,
        closeRequestedAt = c.CloseRequestedAt,
        closeRequestedBy = s.Value(c.CloseRequestedBy),
        closeComment = c.CloseComment,
        closedAt = c.ClosedAt,
        closedBy = s.Value(c.ClosedBy),
    };

    private static async Task<IResult> SearchAsync(
        HttpContext http, InsightRepository repository, IOptions<WebOptions> options, CancellationToken ct,
        string? status = null, DateTimeOffset? from = null, DateTimeOffset? to = null, int? limit = null,
        string? continuation = null)
    {
        // Without a continuation the search starts at offset 0. NumberStyles.None accepts digits
        // only, so "+5", " 5", "-5" or a value above int.MaxValue fails TryParse and the request
        // gets 400.
        var offset = 0;
        // The continuation is the next offset as plain digits, as for the findings.
        if (continuation is { Length: > 0 } &&
            !int.TryParse(continuation, NumberStyles.None, CultureInfo.InvariantCulture, out offset))
        {
            return Results.BadRequest("Ugyldig continuation.");
        }

        // Page size defaults to 100 and is kept within 1 to 1000: limit=0 gives 1 and limit=5000
        // gives 1000.
        var size = Math.Clamp(limit ?? 100, 1, 1000);
        // An empty status is passed as null, the same as giving no status at all.
        var (cases, more) = await repository.SearchSupportCasesAsync(
            string.IsNullOrEmpty(status) ? null : status, from, to, offset, size, ct).ConfigureAwait(false);
        if (more)
        {
            // The next page starts where this one ends. For example, continuation=200 with
            // limit=50 and more cases left puts 250 in X-Continuation. With no more cases the
            // header is left out.
            http.Response.Headers["X-Continuation"] = (offset + size).ToString(CultureInfo.InvariantCulture);
        }

        var s = Sensitive.For(options);
        return Results.Ok(cases.Select(c => Json(c, s)));
    }

    /// <summary>
    /// 404 when the repository finds no case with this id.
    /// </summary>
    private static async Task<IResult> GetAsync(long id, InsightRepository repository, IOptions<WebOptions> options, CancellationToken ct)
        => await repository.GetSupportCaseAsync(id, ct).ConfigureAwait(false) is { } row
            ? Results.Ok(Json(row, Sensitive.For(options)))
            : Results.NotFound();

    private static async Task<IResult> FileAsync(
        SupportCaseBody body, HttpContext http, InsightRepository repository, IOptions<WebOptions> options, CancellationToken ct)
    {
        // The scope is checked before anything is filed, so a token without support:write changes
        // nothing.
        if (!ApiTokenHandler.HasScope(http.User, ApiToken.SupportWrite))
        {
            return Forbidden(NoScopeText);
        }

        // The caller's identity name is passed as the requester, or null when the user has no
        // identity.
        var result = await Support.FileAsync(repository, body.ClientRequestId, body.Title, body.Description,
            body.ContactName, body.ContactEmail, body.ContactPhone, body.FindingId, http.User.Identity?.Name, ct).ConfigureAwait(false);
        // The plan refusal is checked before input errors, so a refused plan gives 403 even when
        // the input is also invalid.
        if (result.NotAllowed)
        {
            return Forbidden(Support.NotAllowedText);
        }
        if (result.Error is { } error)
        {
            return Invalid(error);
        }

        // Reads the stored case back for the reply. This relies on FileAsync giving a CaseId
        // whenever it neither refuses nor reports an error.
        var row = (await repository.GetSupportCaseAsync(result.CaseId!.Value, ct).ConfigureAwait(false))!;
        var json = Json(row, Sensitive.For(options));
        // A repeated ClientRequestId marks the result Existing and gives 200 with the earlier
        // case. A new case gives 201 with its location, for example /api/v1/support-cases/42.
        return result.Existing
            ? Results.Ok(json)
            : Results.Created($"/api/v1/support-cases/{row.CaseId.ToString(CultureInfo.InvariantCulture)}", json);
    }

    private static async Task<IResult> CloseAsync(
        long id, SupportCaseCloseRequest? body, HttpContext http, InsightRepository repository,
        IOptions<WebOptions> options, CancellationToken ct)
    {
        if (!ApiTokenHandler.HasScope(http.User, ApiToken.SupportWrite))
        {
            return Forbidden(NoScopeText);
        }

        // The requester named in the body is the person behind the call; without one, the caller itself.
        var request = new SupportCaseCloseRequest(Support.Blank(body?.Comment),
            Support.Blank(body?.RequestedBy) ?? http.User.Identity?.Name);
        // Validation runs on the request after the fallback to the caller's name, so a body
        // without RequestedBy is checked with the caller filled in.
        if (request.Validate() is { } invalid)
        {
            return Invalid(invalid);
        }

        var outcome = await repository.RequestSupportCloseAsync(id, request.RequestedBy!, request.Comment,
            DateTimeOffset.UtcNow, ct).ConfigureAwait(false);
        if (outcome == SupportCloseOutcome.NotFound)
        {
            return Results.NotFound();
        }
        if (outcome == SupportCloseOutcome.Failed)
        {
            return Results.Problem("Sagen blev afvist af OblaLin Hub og kan ikke lukkes.",
                statusCode: StatusCodes.Status409Conflict, title: "Afvist");
        }

        // The case is read again after the close request so the reply carries its new close
        // fields.
        var json = Json((await repository.GetSupportCaseAsync(id, ct).ConfigureAwait(false))!, Sensitive.For(options));
        // NotFound and Failed have already returned. Requested gives 202 because the close still
        // has to reach the hub; any other outcome gives 200 with the case as it stands.
        return outcome == SupportCloseOutcome.Requested ? Results.Accepted(null as string, json) : Results.Ok(json);
    }
}
