using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using OblaLin.Agent.Configuration;
using OblaLin.Contracts;
using OblaLin.Licensing;
using OblaLin.Repository;

namespace OblaLin.Agent.Hub;

/// <summary>
/// Verificerer licensen og gemmer hub- og licensstatus til webben. Kun med delingen slået til og en
/// licens, der giver adgang (<see cref="LicenseStatus.AllowsFindingsSync"/>), sendes udboksen, supportsager
/// og lukninger til OblaLin Hub, og hubbens anonyme indsigt hentes.
/// </summary>
public sealed partial class HubSyncService(
    IOptions<HubOptions> options,
    InsightRepository repository,
    IHttpClientFactory httpClientFactory,
    TimeProvider time,
    RepositoryReadiness readiness,
    ILogger<HubSyncService> logger) : BackgroundService
{
    /// <summary>Efter så mange mislykkede forsøg opgives en forsendelse.</summary>
    public const int MaxAttempts = 10;

    /// <summary>
    /// Waits until the repository is ready. The first round runs at once and then one per tick. A
    /// failed round is logged and the loop goes on; cancellation ends it.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        await readiness.Ready.WaitAsync(stoppingToken).ConfigureAwait(false);
        // Uses the injected TimeProvider, so the interval runs on the same clock as the rounds.
        using var timer = new PeriodicTimer(options.Value.SyncInterval, time);
        do
        {
            try
            {
                await SyncOnceAsync(stoppingToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                LogSyncFailed(logger, ex);
            }
        }
        while (await timer.WaitForNextTickAsync(stoppingToken).ConfigureAwait(false));
    }

    /// <summary>Én runde. Returnerer, om der blev talt med hubben.</summary>
    public async Task<bool> SyncOnceAsync(CancellationToken cancellationToken)
    {
        var settings = options.Value;
        var now = time.GetUtcNow();
        // The licence is checked and the status row saved every round, even with sharing off, so
        // the web always shows the current licence state.
        var licence = new LicenseVerifier(TrustedKeys.Embedded(), time).Check(settings.License);
        await repository.SaveHubStatusAsync(new HubStatusRow
        {
            Enabled = settings.Enabled,
            HubUrl = settings.Url?.ToString() ?? string.Empty,
            LicenseState = licence.State.ToString(),
            LicenseMessage = licence.Message,
            Customer = licence.License?.Customer,
            LicensePlan = licence.License?.Plan.ToString(),
            LicenseExpires = licence.License?.ExpiresAt.UtcDateTime,
            SendSensitive = settings.SendSensitive,
            UpdatedAt = now.UtcDateTime,
        }, cancellationToken).ConfigureAwait(false);

        // Any of these ends the round before any HTTP call.
        if (!settings.Enabled || settings.Url is null || !licence.AllowsFindingsSync)
        {
            return false;
        }

        using var http = httpClientFactory.CreateClient("hub");
        // Relative paths below resolve against this. A hub URL with a path needs a trailing slash,
        // or its last segment is replaced.
        http.BaseAddress = settings.Url;

        foreach (var submission in await repository.GetDueSubmissionsAsync(now, cancellationToken: cancellationToken).ConfigureAwait(false))
        {
            // Each submission fails on its own: a network error, a non-success status, or a
            // timeout while the round's token is not cancelled marks only that one failed, and the
            // loop goes on. On shutdown the cancellation propagates.
            try
            {
                using var response = await http.PostAsync("api/v1/submissions",
                    new StringContent(submission.Payload, Encoding.UTF8, "application/json"), cancellationToken).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
                await repository.MarkSubmissionSentAsync(submission.OutboundId, now, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException && !cancellationToken.IsCancellationRequested)
            {
                // Retry gives a delay of 2^attempts minutes capped at 60: attempts 0 gives 1
                // minute, 3 gives 8, and 6 or more gives 60. At attempts 9 it returns null and the
                // submission is given up.
                await repository.MarkSubmissionFailedAsync(submission.OutboundId, ex.Message, now, Retry(submission.Attempts, now), cancellationToken).ConfigureAwait(false);
            }
        }

        // Every due request must carry a ClientRequestId. Value throws on null, and that exception
        // is not caught here, so it ends the round.
        foreach (var request in await repository.GetDueSupportRequestsAsync(now, cancellationToken: cancellationToken).ConfigureAwait(false))
        {
            try
            {
                var body = new SupportCaseRequest(request.ClientRequestId!.Value, request.Title, request.Description, request.ContactName ?? string.Empty,
                    request.ContactEmail ?? string.Empty, request.ContactPhone, request.RequestedBy ?? string.Empty, request.InstanceName, request.RuleId, request.Subject);
                // A reply without a body throws JsonException in SendAsync and counts as a failed
                // attempt, like a network error.
                var answer = await SendAsync(http, "api/v1/support-cases", body, cancellationToken).ConfigureAwait(false);
                await repository.MarkSupportRequestSentAsync(request.CaseId, answer.Reference, answer.IsOpen, answer.ClosedAt?.UtcDateTime, now, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException && !cancellationToken.IsCancellationRequested)
            {
                await repository.MarkSupportRequestFailedAsync(request.CaseId, ex.Message, now, Retry(request.Attempts, now), cancellationToken).ConfigureAwait(false);
            }
        }

        foreach (var close in await repository.GetDueSupportClosesAsync(now, cancellationToken: cancellationToken).ConfigureAwait(false))
        {
            try
            {
                // The reference is escaped as one path segment. A due close must have a Reference.
                var answer = await SendAsync(http, $"api/v1/support-cases/{Uri.EscapeDataString(close.Reference!)}/close",
                    new SupportCaseCloseRequest(close.CloseComment, close.CloseRequestedBy), cancellationToken).ConfigureAwait(false);
                await repository.MarkSupportClosedAsync(close.CaseId, answer.ClosedAt?.UtcDateTime, answer.ClosedBy, now, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException && !cancellationToken.IsCancellationRequested)
            {
                await repository.MarkSupportCloseFailedAsync(close.CaseId, ex.Message, now, Retry(close.CloseAttempts, now), cancellationToken).ConfigureAwait(false);
            }
        }

        // The case list and the insights are pulled after this round's sends. A failure sets the
        // hub error instead of failing the round.
        try
        {
            var cases = await http.GetFromJsonAsync<List<SupportCaseDto>>("api/v1/support-cases", JsonSerializerOptions.Web, cancellationToken).ConfigureAwait(false) ?? [];
            await repository.SyncSupportCasesAsync(cases.Select(c => new HubSupportCase(c.Reference, c.Title, c.IsOpen, c.CreatedAt.UtcDateTime,
                c.ClosedAt?.UtcDateTime, c.Source, c.ClientRequestId, c.ClosedBy)), now, cancellationToken).ConfigureAwait(false);
            // Insights are stored as the raw response text. They are fetched only when the case
            // list succeeded.
            await repository.SaveHubInsightsAsync(await http.GetStringAsync("api/v1/insights", cancellationToken).ConfigureAwait(false), now, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException && !cancellationToken.IsCancellationRequested)
        {
            await repository.SetHubErrorAsync(ex.Message, now, cancellationToken).ConfigureAwait(false);
        }

        // True once the hub was contacted, even if single sends failed.
        return true;
    }

    /// <summary>
    /// A non-success status throws HttpRequestException; a null body throws JsonException. Both
    /// reach the callers' catch filters.
    /// </summary>
    private static async Task<SupportCaseDto> SendAsync<T>(HttpClient http, string path, T body, CancellationToken cancellationToken)
    {
        using var response = await http.PostAsJsonAsync(path, body, JsonSerializerOptions.Web, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<SupportCaseDto>(JsonSerializerOptions.Web, cancellationToken).ConfigureAwait(false)
            ?? throw new JsonException("OblaLin Hub svarede uden indhold.");
    }

    /// <summary>Dobbelt så længe for hvert forsøg, højst en time; null (opgiv) efter <see cref="MaxAttempts"/>.</summary>
    private static DateTimeOffset? Retry(int attempts, DateTimeOffset now) =>
        attempts + 1 >= MaxAttempts ? null : now + TimeSpan.FromMinutes(Math.Min(60, Math.Pow(2, attempts)));

    [LoggerMessage(Level = LogLevel.Warning, Message = "OblaLin Hub: the sync round failed.")]
    private static partial void LogSyncFailed(ILogger logger, Exception exception);
}
