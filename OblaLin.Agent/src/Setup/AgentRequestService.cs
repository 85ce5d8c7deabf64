/*
 * Runs a background loop that, once the repository is ready, polls every two seconds for requests
 * the web has queued, claims them one at a time and stores each answer or error on its row. Every
 * ten minutes it also republishes the agent's public key with machine, account and domain, and has
 * the repository clean up old requests. HandleAsync dispatches on the request kind to a connection
 * test, database or instance discovery, a Windows server test or an immediate synthetic check run.
 * A failure of one request is stored on that request; a failure of a whole round is logged and
 * retried on the next tick.
 */
using System.Security.Principal;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using OblaLin.Agent.Configuration;
using OblaLin.Agent.Servers;
using OblaLin.Collectors;
using OblaLin.Collectors.Discovery;
using OblaLin.Connectivity;
using OblaLin.Core.Configuration;
using OblaLin.Core.Servers;
using OblaLin.Repository;
using OblaLin.Servers;

namespace OblaLin.Agent.Setup;

/// <summary>
/// Udfører de anmodninger, webben lægger i <c>insight.AgentRequests</c> (forbindelsestest, databasesøgning,
/// instanssøgning, servertest og "Kør nu" af et syntetisk tjek), og melder agentens offentlige nøgle og konto,
/// så webben kan forsegle adgangskoder til den.
/// </summary>
public sealed partial class AgentRequestService(
    InsightRepository repository,
    InstanceConfigurationStore store,
    ISqlConnectionFactory connections,
    AgentCredentialKey key,
    IWindowsServerSource servers,
    SyntheticCheckService checks,
    TimeProvider time,
    RepositoryReadiness readiness,
    ILogger<AgentRequestService> logger) : BackgroundService
{
    /// <summary>How often the queue is looked at.</summary>
    public static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(2);

    /// <summary>How often the key is published again (its LastSeenAt) and stale requests are failed.</summary>
    public static readonly TimeSpan HousekeepingInterval = TimeSpan.FromMinutes(10);

    /// <summary>How long a connection test may take to connect.</summary>
    public static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(15);

    /// <summary>
    /// The do/while runs the first round at once and waits for a timer tick only between rounds.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // No request or key is touched before the repository reports ready; cancellation while
        // waiting ends the service.
        await readiness.Ready.WaitAsync(stoppingToken).ConfigureAwait(false);
        // MinValue makes housekeeping run in the very first round.
        var housekeeping = DateTimeOffset.MinValue;
        using var timer = new PeriodicTimer(PollInterval, time);
        do
        {
            try
            {
                var now = time.GetUtcNow();
                // The next housekeeping time is set before the work, so a failing publish or
                // cleanup is retried ten minutes later, not on every two-second tick.
                if (now >= housekeeping)
                {
                    housekeeping = now + HousekeepingInterval;
                    await PublishKeyAsync(now, stoppingToken).ConfigureAwait(false);
                    // The limits passed are 15 minutes for running and for pending requests and 30
                    // days to keep rows.
                    await repository.CleanUpAgentRequestsAsync(now, runningFor: TimeSpan.FromMinutes(15), pendingFor: TimeSpan.FromMinutes(15),
                        keep: TimeSpan.FromDays(30), stoppingToken).ConfigureAwait(false);
                }

                // Every queued request is taken before the next tick.
                while (await repository.ClaimAgentRequestAsync(time.GetUtcNow(), stoppingToken).ConfigureAwait(false) is { } request)
                {
                    // Requests run sequentially, so a slow one, such as a 15-second connect
                    // timeout, delays the rest of the queue.
                    await HandleAsync(request, stoppingToken).ConfigureAwait(false);
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Cancellation is not caught here, so stopping the host ends the loop instead of
                // logging an error.
                LogRoundFailed(logger, ex);
            }
        }
        while (await timer.WaitForNextTickAsync(stoppingToken).ConfigureAwait(false));
    }

    /// <summary>Runs one request and stores its answer; a request that cannot be run is marked failed with the reason.</summary>
    public async Task HandleAsync(AgentRequestRow request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        string? result = null;
        string? error = null;
        try
        {
            // Each branch serializes its result to JSON. Instance discovery with no parameters
            // searches an empty host with a 3-second limit. An unknown kind throws, and the
            // message becomes the stored error.
            result = request.Kind switch
            {
                AgentRequestKind.ConnectionTest => AgentRequestJson.Serialize(await TestConnectionAsync(RequireInstance(request), cancellationToken).ConfigureAwait(false)),
                AgentRequestKind.DatabaseDiscovery => AgentRequestJson.Serialize(await DiscoverDatabasesAsync(RequireInstance(request), cancellationToken).ConfigureAwait(false)),
                AgentRequestKind.InstanceDiscovery => AgentRequestJson.Serialize(await InstanceFinder.FindAsync(
                    AgentRequestJson.Deserialize<InstanceDiscoveryParameters>(request.Parameters ?? string.Empty)?.Host ?? string.Empty,
                    TimeSpan.FromSeconds(3), cancellationToken).ConfigureAwait(false)),
                ServerRequestKind.ServerTest => AgentRequestJson.Serialize(await TestServerAsync(RequireTarget(request), cancellationToken).ConfigureAwait(false)),
                ServerRequestKind.SyntheticCheckRun => AgentRequestJson.Serialize(await RunCheckAsync(RequireTarget(request), cancellationToken).ConfigureAwait(false)),
                _ => throw new InvalidOperationException($"Agenten kender ikke anmodningen '{request.Kind}'."),
            };
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            // The filter catches everything except a cancellation of this token. A timeout or
            // other OperationCanceledException raised inside a handler is stored as a failure,
            // while a real stop skips the completion call below.
            error = ex.Message;
            LogRequestFailed(logger, ex, request.Kind, request.RequestId);
        }

        // Success is just "no error". On failure, result stays null and the exception message is
        // stored.
        await repository.CompleteAgentRequestAsync(request.RequestId, error is null, result, error, time.GetUtcNow(), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// A missing id throws here; HandleAsync catches it and stores the message as the request's
    /// error.
    /// </summary>
    private static int RequireInstance(AgentRequestRow request) =>
        request.ConfiguredInstanceId ?? throw new InvalidOperationException("Anmodningen nævner ingen instans.");

    private static int RequireTarget(AgentRequestRow request) =>
        request.TargetId ?? throw new InvalidOperationException("Anmodningen nævner ingen server eller intet tjek.");

    /// <summary>
    /// CreatedAt and LastSeenAt are both set to now on every publish. On Windows the account is the
    /// WindowsIdentity name; elsewhere it is Environment.UserName.
    /// </summary>
    private Task PublishKeyAsync(DateTimeOffset now, CancellationToken cancellationToken) =>
        repository.PublishAgentKeyAsync(new AgentKeyRow
        {
            KeyId = key.KeyId,
            PublicKey = key.PublicKey,
            MachineName = Environment.MachineName,
            ServiceAccount = OperatingSystem.IsWindows() ? WindowsIdentity.GetCurrent().Name : Environment.UserName,
            Domain = Environment.UserDomainName,
            CreatedAt = now.UtcDateTime,
            LastSeenAt = now.UtcDateTime,
        }, cancellationToken);

    /// <summary>Connects as the agent will monitor, and reports who it arrives as and which permissions it lacks.</summary>
    private async Task<ConnectionTestResult> TestConnectionAsync(int id, CancellationToken cancellationToken)
    {
        MonitoredInstance instance;
        try
        {
            (_, instance) = await store.GetAsync(id, cancellationToken).ConfigureAwait(false);
        }
        catch (CredentialException ex)
        {
            // An unreadable stored password is reported as a failed test with a hint, not as a
            // failed request.
            return new ConnectionTestResult { Connected = false, Error = ex.Message, Hint = "Indtast adgangskoden igen under Servere og databaser." };
        }

        OpenedConnection opened;
        try
        {
            // The instance's own target is kept, with only the connect timeout replaced by 15
            // seconds.
            opened = await connections.OpenAsync(instance.ToTarget() with { ConnectTimeout = ConnectTimeout }, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is System.Data.Common.DbException or InvalidOperationException or ArgumentException)
        {
            // Only these three exception kinds become a "not connected" result; any other failure
            // propagates and fails the whole request.
            return new ConnectionTestResult { Connected = false, Error = ex.Message, Hint = Hint(ex) };
        }

        // The connection is disposed only after the probe and the permission check, which both use
        // it.
        await using (opened.ConfigureAwait(false))
        {
            var info = await InstanceProbe.DetectAsync(opened.Connection, cancellationToken).ConfigureAwait(false);
            var connected = new ConnectionTestResult
            {
                Connected = true,
                Provider = opened.Provider,
                UsedLegacyFallback = opened.UsedLegacyFallback,
                ProductVersion = info.Version.ToString(),
                Release = info.ProductLevel,
                Edition = info.Edition,
                ServerName = info.ServerName,
            };
            // The permission check receives the connected result and returns the result that is
            // reported.
            return await PermissionCheck.CheckAsync(opened.Connection, info, connected, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// A hint is given only for a SqlException whose Number is known. For example, 53 or 10060 gets
    /// the "server did not answer" text, 18456 the rejected-login text, and any other number or
    /// exception type gets null.
    /// </summary>
    private static string? Hint(Exception exception) => exception is Microsoft.Data.SqlClient.SqlException sql
        ? sql.Number switch
        {
            18456 => "Login'et blev afvist. Tjek login og adgangskode, og at SQL Server tillader SQL-logins.",
            4060 => "Login'et har ikke adgang til standarddatabasen.",
            _ => sql.Number is -2 or 2 or 53 or 10060 or 10061 ? "Serveren svarede ikke. Tjek navn, port, firewall og at SQL Server Browser kører for en navngiven instans." : null,
        }
        : null;

    /// <summary>Finds the databases on the instance and stores them for the web to choose from.</summary>
    private async Task<DatabaseDiscoveryResult> DiscoverDatabasesAsync(int id, CancellationToken cancellationToken)
    {
        // Database and credential errors are saved on the instance and returned as a result; other
        // exceptions fail the request.
        try
        {
            var (_, instance) = await store.GetAsync(id, cancellationToken).ConfigureAwait(false);
            await using var opened = await connections.OpenAsync(instance.ToTarget() with { ConnectTimeout = ConnectTimeout }, cancellationToken).ConfigureAwait(false);
            var info = await InstanceProbe.DetectAsync(opened.Connection, cancellationToken).ConfigureAwait(false);
            var databases = await DatabaseDiscovery.DiscoverAsync(opened.Connection, info, cancellationToken).ConfigureAwait(false);
            return await repository.SaveDiscoveredDatabasesAsync(id, databases, time.GetUtcNow(), cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is System.Data.Common.DbException or CredentialException)
        {
            // The error is stored with the instance, so it can be shown on the web beside the
            // earlier discovery.
            await repository.RecordDiscoveryErrorAsync(id, ex.Message, time.GetUtcNow(), cancellationToken).ConfigureAwait(false);
            // A CredentialException is not a SqlException, so its Hint is null.
            return new DatabaseDiscoveryResult { Error = ex.Message, Hint = Hint(ex) };
        }
    }

    private async Task<WindowsServerTestResult> TestServerAsync(int id, CancellationToken cancellationToken)
    {
        // A missing server throws KeyNotFoundException, which HandleAsync stores as the request's
        // error.
        var server = await repository.GetWindowsServerAsync(id, cancellationToken).ConfigureAwait(false)
            ?? throw new KeyNotFoundException($"Server {id} findes ikke.");
        var result = await ServerMonitor.TestAsync(servers, server.Host, cancellationToken).ConfigureAwait(false);
        // Areas are stored only when the server was reachable, so a failed test leaves the earlier
        // areas unchanged.
        if (result.Reachable)
        {
            await repository.RecordServerAreasAsync(id, result.Areas, cancellationToken).ConfigureAwait(false);
        }

        return result;
    }

    private async Task<OblaLin.Core.SyntheticChecks.SyntheticCheckResult> RunCheckAsync(int id, CancellationToken cancellationToken)
    {
        var check = await repository.GetSyntheticCheckAsync(id, cancellationToken).ConfigureAwait(false)
            ?? throw new KeyNotFoundException($"Tjek {id} findes ikke.");
        // The run goes through the SyntheticCheckService singleton, the same instance that runs
        // the schedule.
        return await checks.RunNowAsync(check, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The log methods are source-generated from these attributes.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Warning, Message = "Agent request {Kind} #{RequestId} failed.")]
    private static partial void LogRequestFailed(ILogger logger, Exception exception, string kind, long requestId);

    [LoggerMessage(Level = LogLevel.Error, Message = "Agent requests could not be read this round; retrying.")]
    private static partial void LogRoundFailed(ILogger logger, Exception exception);
}
