/*
 * Runs stored synthetic checks on a timer and on demand, saves each result, evaluates rules over
 * recent results and sends notifications for findings that changed. ExecuteAsync waits for the
 * repository to be ready. On each tick it loads every check, prunes per-check state for checks
 * that are gone and starts each due check through Start. RunNowAsync goes through the same Start,
 * so a check already in flight is shared rather than run twice. A started check passes through
 * RunThrottledAsync for the concurrency limit, then RunCheckAsync, which may decrypt a SQL login
 * secret and add Windows service state on failure, and finally StoreAsync. Three dictionaries
 * guarded by one lock hold in-flight tasks, last attempt times and the last logged state per
 * check.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using OblaLin.Agent.Configuration;
using OblaLin.Core.Configuration;
using OblaLin.Core.Servers;
using OblaLin.Core.SyntheticChecks;
using OblaLin.Notifications;
using OblaLin.Repository;
using OblaLin.Rules.Engine;
using OblaLin.Rules.Servers;
using OblaLin.Servers;
using OblaLin.Servers.Synthetic;

namespace OblaLin.Agent.Servers;

/// <summary>Kører de syntetiske tjek løbende efter deres interval.</summary>
public sealed partial class SyntheticCheckService : BackgroundService
{
    /// <summary>
    /// Hvor længe agenten højst venter på serverens svar, når en tjenestetilstand aflæses efter et
    /// mislykket tjek.
    /// </summary>
    public static readonly TimeSpan ServiceLookupTimeout = TimeSpan.FromSeconds(30);

    private readonly IOptions<SyntheticCheckOptions> _options;
    private readonly SyntheticCheckRunner _runner;
    private readonly IWindowsServerSource _servers;
    private readonly InsightRepository _repository;
    private readonly AgentCredentialKey _key;
    private readonly TimeProvider _time;
    private readonly ILogger<SyntheticCheckService> _logger;
    private readonly NotificationDispatcher _notifications;
    private readonly IOptions<NotificationOptions> _notificationOptions;
    private readonly IOptions<AgentOptions> _agentOptions;
    private readonly RepositoryReadiness _readiness;

    /// <summary>
    /// Latest task per check id. Start replaces a finished task, and Prune drops finished tasks
    /// only for checks no longer listed.
    /// </summary>
    private readonly Dictionary<int, Task<SyntheticCheckResult?>> _running = [];
    /// <summary>
    /// Time each check was last started by the scheduler. IsDue uses it so a check whose LastRunAt
    /// has not been written yet (still running, or failed before storing) is not resubmitted every
    /// tick until a full interval has passed.
    /// </summary>
    private readonly Dictionary<int, DateTimeOffset> _attempts = [];
    /// <summary>
    /// Last state string remembered per check. IsNews compares against it so a repeated outcome is
    /// not logged again.
    /// </summary>
    private readonly Dictionary<int, string> _reported = [];
    private readonly Lock _lock = new();
    private readonly SemaphoreSlim _throttle;

    public SyntheticCheckService(
        IOptions<SyntheticCheckOptions> options,
        SyntheticCheckRunner runner,
        IWindowsServerSource servers,
        InsightRepository repository,
        AgentCredentialKey key,
        TimeProvider time,
        ILogger<SyntheticCheckService> logger,
        NotificationDispatcher notifications,
        IOptions<NotificationOptions> notificationOptions,
        IOptions<AgentOptions> agentOptions,
        RepositoryReadiness readiness)
    {
        _options = options;
        _runner = runner;
        _servers = servers;
        _repository = repository;
        _key = key;
        _time = time;
        _logger = logger;
        _notifications = notifications;
        _notificationOptions = notificationOptions;
        _agentOptions = agentOptions;
        _readiness = readiness;
        // The concurrency limit is read once and clamped to 1..32, so MaxParallelChecks 0 gives 1
        // and 100 gives 32. Later option changes do not resize the semaphore.
        _throttle = new(Math.Clamp(_options.Value.MaxParallelChecks, 1, 32));
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // When disabled, ExecuteAsync returns at once and nothing runs on schedule. RunNowAsync
        // does not consult Enabled.
        if (_options.Value.Enabled)
        {
            await _readiness.Ready.WaitAsync(stoppingToken).ConfigureAwait(false);
            using PeriodicTimer timer = new(_agentOptions.Value.Tick, _time);

            try
            {
                // A do-while loop, so the first round runs right after readiness instead of after
                // the first tick.
                do
                {
                    try
                    {
                        // One timestamp per round, so every IsDue comparison and every recorded
                        // attempt in the round use the same instant.
                        DateTimeOffset now = _time.GetUtcNow();
                        IReadOnlyList<SyntheticCheckRow> checks =
                            await _repository.GetSyntheticChecksAsync(stoppingToken).ConfigureAwait(false);
                        Prune(checks);

                        foreach (SyntheticCheckRow check in checks.Where(c => IsDue(c, now)))
                        {
                            using (_lock.EnterScope())
                            {
                                // The attempt is recorded before the task starts, so the next
                                // round sees it even if the check has not finished.
                                _attempts[check.CheckId] = now;
                            }

                            // The task is not awaited here. It is tracked in _running, and its
                            // exceptions are caught in RunThrottledAsync, so one slow check does
                            // not hold up the round.
                            _ = Start(check, stoppingToken);
                        }
                    }
                    catch (Exception exception) when (!stoppingToken.IsCancellationRequested)
                    {
                        // Any failure of the round itself, such as the repository query, is logged
                        // and the loop retries on the next tick. Cancellation during shutdown
                        // falls through to the outer handler instead.
                        LogRoundFailed(_logger, exception);
                    }
                }
                while (await timer.WaitForNextTickAsync(stoppingToken).ConfigureAwait(false));
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
            }

            // After the loop ends, the in-flight tasks are copied under the lock. Shutdown then
            // waits for checks that were already started.
            Task[] running;
            using (_lock.EnterScope())
            {
                running = [.. _running.Values];
            }

            await ServerMonitoringService.WaitQuietlyAsync(running).ConfigureAwait(false);
        }
    }

    public override void Dispose()
    {
        base.Dispose();
        // The semaphore is disposed here, together with the base class.
        _throttle.Dispose();
    }

    /// <summary>
    /// A check is due when it is not paused, its stored last run plus the interval has passed, this
    /// service's last attempt plus the interval has passed, and no earlier task is still running.
    /// With a 60 s interval and LastRunAt 12:00:00, it is not due at 12:00:59 but is due at
    /// 12:01:00, because last + interval &gt; now is then false.
    /// </summary>
    private bool IsDue(SyntheticCheckRow check, DateTimeOffset now)
    {
        if (check.Paused)
        {
            return false;
        }

        TimeSpan interval = SyntheticCheckOptions.IntervalOf(check.IntervalSeconds);
        // LastRunAt is treated as UTC whatever its DateTimeKind.
        if (check.LastRunAt is { } last && new DateTimeOffset(DateTime.SpecifyKind(last, DateTimeKind.Utc)) + interval > now)
        {
            return false;
        }

        using (_lock.EnterScope())
        {
            return (!_attempts.TryGetValue(check.CheckId, out DateTimeOffset attempted) || attempted + interval <= now)
                && (!_running.TryGetValue(check.CheckId, out Task<SyntheticCheckResult?>? running) || running.IsCompleted);
        }
    }

    private void Prune(IReadOnlyList<SyntheticCheckRow> checks)
    {
        HashSet<int> ids = checks.Select(c => c.CheckId).ToHashSet();
        using (_lock.EnterScope())
        {
            // Only completed tasks are removed for deleted checks. A check deleted while running
            // stays in _running until a later prune, so shutdown can still wait for it.
            foreach (int id in _running.Where(r => !ids.Contains(r.Key) && r.Value.IsCompleted).Select(r => r.Key).ToList())
            {
                _running.Remove(id);
            }

            foreach (int id in _attempts.Keys.Where(id => !ids.Contains(id)).ToList())
            {
                _attempts.Remove(id);
            }

            foreach (int id in _reported.Keys.Where(id => !ids.Contains(id)).ToList())
            {
                _reported.Remove(id);
            }
        }
    }

    private Task<SyntheticCheckResult?> Start(SyntheticCheckRow check, CancellationToken cancellationToken)
    {
        using (_lock.EnterScope())
        {
            // A check still in flight is not started again; the caller receives the same task.
            if (_running.TryGetValue(check.CheckId, out Task<SyntheticCheckResult?>? running) && !running.IsCompleted)
            {
                return running;
            }

            // The task is created and stored under the same lock, so a scheduled round and
            // RunNowAsync cannot both start the same check.
            Task<SyntheticCheckResult?> task = RunThrottledAsync(check, cancellationToken);
            _running[check.CheckId] = task;
            return task;
        }
    }

    /// <summary>Besked til den, der har trykket "Kør nu", når tjekket ligger på pause.</summary>
    public const string PausedMessage = "Tjekket er sat på pause.";

    /// <summary>
    /// Kører ét tjek med det samme — "Kør nu". Tjekket deles gennem den samme _running-ordbog som det
    /// planlagte, så et allerede igangværende tjek besvares med resultatet fra det forsøg i stedet for at blive
    /// kørt to gange.
    /// </summary>
    /// <exception cref="InvalidOperationException">
    /// Når tjekket ikke kunne køres, eller resultatet ikke kunne gemmes.
    /// </exception>
    public async Task<SyntheticCheckResult> RunNowAsync(SyntheticCheckRow check, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(check);

        // Et tjek på pause køres ikke, og resultatet gemmes ikke.
        if (check.Paused)
        {
            // A paused check returns a failed result without going through Start, so nothing runs
            // and nothing is stored.
            return new SyntheticCheckResult { At = _time.GetUtcNow(), Success = false, Message = PausedMessage };
        }

        // WaitAsync lets the caller's token end the wait even when the shared task was started by
        // the scheduler with another token. A null result means the run failed inside
        // RunThrottledAsync and becomes an InvalidOperationException.
        return await Start(check, cancellationToken).WaitAsync(cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException("Tjekket kunne ikke køres eller resultatet ikke gemmes. Se agentens log.");
    }

    /// <summary>
    /// Begrænser antallet af samtidige tjek og fanger fejl om kaldet til RunCheckAsync: et kast i ét tjek må
    /// ikke standse andre.
    /// </summary>
    private async Task<SyntheticCheckResult?> RunThrottledAsync(SyntheticCheckRow check, CancellationToken cancellationToken)
    {
        // If waiting for a slot is cancelled, the exception leaves before the try block. No
        // Release happens, which matches the slot never having been taken.
        await _throttle.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await RunCheckAsync(check, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
        {
            // The state is remembered, so the same exception message is logged once until the
            // outcome changes. The null returned makes RunNowAsync throw.
            if (IsNews(check.CheckId, "fejl: " + exception.Message, remember: true))
            {
                LogCheckFailed(_logger, exception, check.Name);
            }

            return null;
        }
        finally
        {
            _throttle.Release();
        }
    }

    /// <summary>Kører ét tjek og gemmer resultatet.</summary>
    public async Task<SyntheticCheckResult?> RunCheckAsync(SyntheticCheckRow check, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(check);

        SyntheticCheckSettings settings = check.Settings;
        DateTimeOffset now = _time.GetUtcNow();
        string? secret = null;

        // Only SQL checks using SqlLogin authentication need a decrypted secret; every other kind
        // runs with a null secret.
        if (check.Kind == "Sql" && settings.Authentication == "SqlLogin")
        {
            (secret, string? error) = await OpenSecretAsync(check, settings, cancellationToken).ConfigureAwait(false);
            if (error is not null)
            {
                // A missing or unusable password is saved as a failed result without contacting
                // the target.
                return await StoreAsync(
                    check,
                    new SyntheticCheckResult { At = now, Success = false, Message = error },
                    cancellationToken).ConfigureAwait(false);
            }
        }

        // The timeout is clamped, so 0 s becomes 1 s and anything above
        // SyntheticCheckLimits.MaxTimeoutSeconds is cut to that limit.
        TimeSpan timeout = TimeSpan.FromSeconds(Math.Clamp(check.TimeoutSeconds, 1, SyntheticCheckLimits.MaxTimeoutSeconds));
        SyntheticCheckResult result;
        try
        {
            result = await _runner.RunAsync(new(check.Kind, settings, timeout, secret), cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
        {
            string message = "Tjekket kunne ikke køres: " + exception.Message;
            // The state is not remembered here because StoreAsync later calls IsNews with the same
            // message and remember set to true. On the first such failure both the exception and
            // the result are logged; if the next run fails identically, neither is.
            if (IsNews(check.CheckId, message, remember: false))
            {
                LogCheckFailed(_logger, exception, check.Name);
            }

            result = new SyntheticCheckResult
            {
                At = now,
                Success = false,
                DurationMs = (int)Math.Min(int.MaxValue, (_time.GetUtcNow() - now).TotalMilliseconds),
                Message = message
            };
        }

        // Når et tjek fejler på en Windows-server, aflæses det, om tjenesten overhovedet kører. Kun ved fejl: et
        // passerende tjek kan ikke hjælpe med diagnosen, og en ekstra forbindelse til serveren per kørsel er
        // unødig. Aflæsningen har sin egen grænse, så et hængende svar fra serveren ikke forsinker tjekket.
        if (!result.Success && check.ServerId is { } windowsServerId
            && settings.ServiceName is { Length: > 0 } serviceName)
        {
            result = await WithServiceStateAsync(result, windowsServerId, serviceName, cancellationToken).ConfigureAwait(false);
        }

        return await StoreAsync(check, result, cancellationToken).ConfigureAwait(false);
    }

    private async Task<(string? Secret, string? Error)> OpenSecretAsync(
        SyntheticCheckRow check, SyntheticCheckSettings settings, CancellationToken cancellationToken)
    {
        string? error = null;
        string? secret = null;
        byte[]? cipher = check.SecretCipher;
        // A null or empty cipher counts as no stored password.
        if (cipher is not { Length: > 0 })
        {
            error = "Der er ikke gemt en adgangskode til SQL-login'et.";
        }
        else
        {
            try
            {
                // The secret is opened with a context derived from the check's settings. A
                // CredentialException becomes the error text instead of propagating.
                secret = _key.OpenContext(cipher, settings.SecretContext());
            }
            catch (CredentialException exception)
            {
                error = "Adgangskoden kan ikke bruges: " + exception.Message;
            }
        }

        // Den samme tilstand skrives ikke om og om igen — kun en ændring gemmes.
        if (!string.Equals(error, check.SecretError, StringComparison.Ordinal))
        {
            // When a previously stored error has cleared, error is null here and the stored value
            // is overwritten with null.
            await _repository.SetSyntheticCheckSecretErrorAsync(check.CheckId, error, cancellationToken).ConfigureAwait(false);
        }

        return (secret, error);
    }

    private async Task<SyntheticCheckResult> WithServiceStateAsync(
        SyntheticCheckResult result, int serverId, string service, CancellationToken cancellationToken)
    {
        WindowsServerRow? server = await _repository.GetWindowsServerAsync(serverId, cancellationToken).ConfigureAwait(false);
        // If the server row no longer exists, the result is returned unchanged.
        if (server is null)
        {
            return result;
        }

        using CancellationTokenSource lookup = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The linked source still honours the caller's cancellation but also gives up after
        // ServiceLookupTimeout.
        lookup.CancelAfter(ServiceLookupTimeout);

        try
        {
            using IWindowsServerSession session = await _servers.ConnectAsync(server.Host, lookup.Token).ConfigureAwait(false);
            ServerService? found = await session.GetServiceAsync(service, lookup.Token).ConfigureAwait(false);

            // En uset service fortæller også noget værd at vide: den findes ikke på den server, tjekket kører mod.
            return result with
            {
                ServiceState = found?.State ?? "NotFound",
                Details = [.. result.Details, new("Tjeneste", $"{service} på {server.Name}: {found?.State ?? "findes ikke"}", false)]
            };
        }
        catch (ServerAccessException exception)
        {
            // If the server cannot be accessed, the result stays failed and only gains a detail
            // with the exception text.
            return result with { Details = [.. result.Details, new("Tjeneste", $"{service} på {server.Name} kunne ikke aflæses: {exception.Message}", true)] };
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // This branch handles only the lookup timeout. Cancellation by the caller is excluded
            // by the filter and propagates.
            return result with
            {
                Details =
                [
                    .. result.Details,
                    new("Tjeneste", $"{service} på {server.Name} kunne ikke aflæses: serveren svarede ikke inden for {ServiceLookupTimeout.TotalSeconds:0} sekunder.", false)
                ]
            };
        }
    }

    private async Task<SyntheticCheckResult?> StoreAsync(
        SyntheticCheckRow check, SyntheticCheckResult result, CancellationToken cancellationToken)
    {
        // The result is saved first so that the history read below includes it.
        await _repository.RecordSyntheticCheckResultAsync(check.CheckId, result, cancellationToken).ConfigureAwait(false);

        // De seneste resultater, inklusive det netop gemte, til reglerne.
        SyntheticCheckOptions settings = _options.Value;
        // Only the newest RecentResults results are read, converted back to SyntheticCheckResult
        // for the rule context.
        List<SyntheticCheckResult> history = [.. (await _repository.GetSyntheticCheckResultsAsync(check.CheckId, settings.RecentResults, cancellationToken: cancellationToken).ConfigureAwait(false)).Select(r => r.ToResult())];
        SyntheticCheckSettings checkSettings = check.Settings;

        SyntheticCheckIdentity identity = new(check.CheckId, check.Name, check.Kind, checkSettings.Target(check.Kind))
        {
            ServerName = check.ServerName,
            ServiceName = checkSettings.ServiceName,
            WarnMilliseconds = checkSettings.WarnMilliseconds,
            Https = checkSettings.Url?.Scheme == Uri.UriSchemeHttps
        };
        // The rules see the check identity, the result time, the history and the global options,
        // and they produce the findings for this check.
        IReadOnlyList<RuleResult> rules = ScopedRuleEngine.Evaluate(SyntheticCheckRules.Create(), new SyntheticCheckRuleContext(identity, result.At, history, settings));

        // Findings are applied under the "Check" scope for this check id. The returned changes
        // decide which notifications are built.
        FindingChanges changes = await _repository.ApplyScopedScanAsync("Check", check.CheckId, rules, result.At, cancellationToken).ConfigureAwait(false);

        // Ændrede fund sendes som beskeder.
        List<Notification> notifications = [.. ServerNotifications.For(check.Name, changes, _notificationOptions.Value.WebUrl, result.At)];
        // The dispatcher is called only when at least one finding changed.
        if (notifications.Count > 0)
        {
            await _notifications.DispatchAsync(notifications, cancellationToken).ConfigureAwait(false);
        }

        // Success is reduced to "ok" and failure to its message, so a failure with a different
        // message is logged again.
        if (IsNews(check.CheckId, result.Success ? "ok" : result.Message, remember: true))
        {
            LogResult(_logger, check.Name, result.Success, result.Message);
        }

        return result;
    }

    /// <summary>
    /// Returns true when state differs from the last remembered one, or when nothing is remembered.
    /// With remember set to false it only compares. For example, "ok" followed by "ok" gives true
    /// and then false, and a later failure message gives true again.
    /// </summary>
    private bool IsNews(int checkId, string state, bool remember)
    {
        using (_lock.EnterScope())
        {
            if (_reported.TryGetValue(checkId, out string? previous) && previous == state)
            {
                return false;
            }

            if (remember)
            {
                _reported[checkId] = state;
            }

            return true;
        }
    }

    [LoggerMessage(Level = LogLevel.Information, Message = "Synthetic check {Check}: success {Success}: {Message}")]
    private static partial void LogResult(ILogger logger, string check, bool success, string message);

    [LoggerMessage(Level = LogLevel.Error, Message = "Synthetic check {Check} could not be run")]
    private static partial void LogCheckFailed(ILogger logger, Exception exception, string check);

    [LoggerMessage(Level = LogLevel.Error, Message = "Running synthetic checks failed this round; retrying.")]
    private static partial void LogRoundFailed(ILogger logger, Exception exception);
}
