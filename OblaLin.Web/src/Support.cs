using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc;
using OblaLin.Contracts;
using OblaLin.Core.Findings;
using OblaLin.Repository;
using System.Data;

namespace OblaLin.Web;

/// <summary>
/// Supportsager: blanket «Skriv til os» og lukning af en sag. Et åbent fund kan bruges som
/// udgangspunkt for sagen, men kræves ikke.
/// </summary>
public static class Support
{
    /// <summary>Højst så mange målinger i forslaget.</summary>
    private const int PrefillMaxEvidence = 10;

    /// <summary>
    /// Registers the two form posts; the {id:long} constraint makes a non-numeric case id miss this
    /// route instead of reaching CloseAsync.
    /// </summary>
    public static void Map(IEndpointRouteBuilder app)
    {
        ArgumentNullException.ThrowIfNull(app);

        app.MapPost("/support", CreateAsync);
        app.MapPost("/support/{id:long}/luk", CloseAsync);
    }

    /// <summary>
    /// Beskeden når planen eller delingen med hubben ikke tillader supportsager.
    /// </summary>
    public const string NotAllowedText = "Supportsager kræver Professional eller Enterprise og at deling med OblaLin Hub er slået til.";

    /// <summary>
    /// Forslaget til en supportsag om et fund. Titlen er fundets, beskrivelsen lister navn og
    /// værdi af målingerne pr. linje. Følsom evidens udelades *hele* — dens værdi hører ikke i en
    /// tekst kunden selv ser.
    /// </summary>
    public static (string Title, string Description) Prefill(StoredFinding finding)
    {
        ArgumentNullException.ThrowIfNull(finding);

        var description = new System.Text.StringBuilder()
            .Append("Instans: ").Append(finding.InstanceName).Append('\n')
            .Append("Regel: ").Append(finding.RuleId).Append('\n')
            .Append("Alvor: ").Append(Display.SeverityName(finding.Severity)).Append('\n');
        if (!string.IsNullOrEmpty(finding.Subject))
        {
            description.Append("Emne: ").Append(finding.Subject).Append('\n');
        }

        description.Append('\n').Append(finding.Explanation).Append('\n');

        // Sensitive evidence is filtered before Take, so the ten slots go to non-sensitive
        // measurements only; a finding with twelve sensitive and three plain items yields three
        // lines.
        var evidence = finding.Evidence.Where(e => !e.Sensitive).Take(PrefillMaxEvidence).ToList();
        if (evidence.Count > 0)
        {
            description.Append("\nMålinger:\n");
            foreach (var e in evidence)
            {
                // Each value is capped at 200 characters plus an ellipsis, so one long measurement
                // cannot crowd out the rest of the 8000-character description.
                description.Append("- ").Append(e.Name).Append(": ").Append(e.Value.Length > 200 ? e.Value[..200] + "…" : e.Value).Append('\n');
            }
        }

        description.Append("\nHvad har I prøvet, og hvad har ændret sig?\n");

        var title = finding.Title.Length > SupportCaseRequest.MaxTitle ? finding.Title[..SupportCaseRequest.MaxTitle] : finding.Title;
        var text = description.ToString();
        // The whole text is cut at 8000 characters, which may drop the closing question when the
        // explanation is long.
        return (title, text.Length > SupportCaseRequest.MaxDescription ? text[..SupportCaseRequest.MaxDescription] : text);
    }

    /// <summary>Kontaktnavnet ud fra Windows-brugeren — uden domænet foran.</summary>
    public static string ContactNameFrom(string? windowsUser)
        => string.IsNullOrEmpty(windowsUser) ? string.Empty : windowsUser[(windowsUser.LastIndexOf('\\') + 1)..];

    /// <summary>Sagens status, som den vises for kunden.</summary>
    public static string StatusText(SupportCaseRow row)
    {
        ArgumentNullException.ThrowIfNull(row);

        // Attempts of zero or less means the hub has not been tried yet; any unknown status falls
        // through to the rejected text.
        return row.Status switch
        {
            "Pending" when row.Attempts <= 0 => "Sendes",
            "Pending" => "Venter på hubben (prøver igen)",
            "Open" => "Åben",
            "CloseRequested" => "Lukning sendes",
            "Closed" => "Lukket",
            _ => "Afvist",
        };
    }

    public sealed record FileResult(long? CaseId, string? Error, bool NotAllowed = false, bool Existing = false);

    /// <summary>Den egentlige indsendelse — uden HTTP, så den kan testes.</summary>
    public static async Task<FileResult> FileAsync(InsightRepository repository, Guid clientRequestId, string? title, string? description, string? contactName, string? contactEmail, string? contactPhone, long? findingId, string? requestedBy, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(repository);

        // Planen tjekkes også her: en forældet side kan stadig vise knappen.
        var status = await repository.GetHubStatusAsync(cancellationToken).ConfigureAwait(false);
        if (status?.AllowsSupportCases != true)
        {
            return new FileResult(null, NotAllowedText, NotAllowed: true);
        }

        // Same clientRequestId returns the stored case instead of filing a second one, making
        // resubmission idempotent.
        var existing = await repository.GetSupportCaseByRequestIdAsync(clientRequestId, cancellationToken).ConfigureAwait(false);
        if (existing is not null)
        {
            return new FileResult(existing.CaseId, null, Existing: true);
        }

        var finding = findingId is null ? null : await repository.GetFindingAsync(findingId.Value, cancellationToken).ConfigureAwait(false);
        // A supplied but unknown finding id is an error rather than a silent case without context.
        if (findingId is not null && finding is null)
        {
            return new FileResult(null, $"Fundet {findingId} findes ikke.");
        }

        // Fundet giver det tekniske kort — kundens egne ord kommer først, det tekniske under.
        // Titlen overskrives ikke, når kunden allerede har skrevet en.
        if (finding is not null)
        {
            var (fundTitle, fundText) = Prefill(finding);
            title = string.IsNullOrWhiteSpace(title) ? fundTitle : title;
            description = string.IsNullOrWhiteSpace(description) ? fundText : $"{description.Trim()}\n\n---\n{fundText}";
            // Trimmed again because the customer's text plus the separator plus an 8000-character
            // prefill can exceed the limit.
            description = description.Length > SupportCaseRequest.MaxDescription ? description[..SupportCaseRequest.MaxDescription] : description;
        }

        // Title and contact fields become empty strings rather than null, so Validate sees a
        // value; description and phone go through Blank and may be null.
        var request = new SupportCaseRequest(clientRequestId, title?.Trim() ?? string.Empty, Blank(description), contactName?.Trim() ?? string.Empty, contactEmail?.Trim() ?? string.Empty, Blank(contactPhone), requestedBy, finding?.InstanceName, finding?.RuleId, finding?.Subject);
        var validation = request.Validate();
        if (validation is not null)
        {
            return new FileResult(null, validation);
        }

        try
        {
            var id = await repository.AddSupportRequestAsync(new NewSupportRequest(request.ClientRequestId, request.Title, request.Description, request.ContactName, request.ContactEmail, request.ContactPhone, request.RequestedBy, finding?.FindingId, finding?.InstanceName, finding?.RuleId, finding?.Subject), DateTimeOffset.UtcNow, cancellationToken).ConfigureAwait(false);
            return new FileResult(id, null);
        }
        catch (Microsoft.Data.SqlClient.SqlException ex) when (ex.Number is 2601 or 2627)
        {
            // To indsendelser med samme nøgle løb samtidig — den anden finder den første.
            var raced = await repository.GetSupportCaseByRequestIdAsync(clientRequestId, cancellationToken).ConfigureAwait(false);
            // If the rival row still cannot be found, the database message is returned as the
            // error.
            return new FileResult(raced?.CaseId, raced is null ? ex.Message : null, Existing: raced is not null);
        }
    }

    private static async Task<IResult> CreateAsync(HttpContext http, InsightRepository repository, [FromForm] string? title, [FromForm] string? description, [FromForm] string? contactName, [FromForm] string? contactEmail, [FromForm] string? contactPhone, [FromForm] long? findingId)
    {
        // A fresh Guid per post means this endpoint never hits the duplicate path itself; only
        // callers that reuse an id do.
        var result = await FileAsync(repository, Guid.NewGuid(), title, description, contactName, contactEmail, contactPhone, findingId, http.User.Identity?.Name, http.RequestAborted);
        if (result.Error is { } error)
        {
            var back = findingId is { } fund ? $"&fund={fund}" : string.Empty;
            // The finding id is kept on the redirect so the form can be refilled, except when
            // support is not allowed at all.
            return Results.Redirect("/support?fejl=" + Uri.EscapeDataString(error) + (result.NotAllowed ? string.Empty : back));
        }

        return Results.Redirect("/support?sendt=1");
    }

    /// <summary>Anmoder om at lukke sagen.</summary>
    private static async Task<IResult> CloseAsync(long id, HttpContext http, InsightRepository repository, [FromForm] string? comment)
    {
        // Closing is only requested here; the repository decides whether the case exists or is
        // sealed.
        var outcome = await repository.RequestSupportCloseAsync(id, http.User.Identity?.Name, comment, DateTimeOffset.UtcNow, http.RequestAborted);
        return outcome switch
        {
            SupportCloseOutcome.NotFound => Results.NotFound(),
            SupportCloseOutcome.Failed => Results.Redirect("/support?fejl=" + Uri.EscapeDataString("Sagen blev afvist af OblaLin Hub og kan ikke lukkes.")),
            _ => Results.Redirect("/support?lukket=1"),
        };
    }

    /// <summary>Tomme felter fra formularen er ikke oplysninger: blanke værdier bliver null, resten trimmes.</summary>
    public static string? Blank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
