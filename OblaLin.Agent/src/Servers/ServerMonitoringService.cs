/*
 * Runs as a hosted background service. When server monitoring is enabled, it waits for the
 * repository to be ready, then on each agent tick reloads the server list, starts a cycle for each
 * due server under a shared concurrency limit, and trims history hourly. The monitor and in-flight
 * dictionaries are keyed by server id and are used only from the ExecuteAsync loop: RefreshAsync
 * adds, replaces or drops monitors, and RunThrottledAsync wraps each cycle in the semaphore. With
 * monitoring off but synthetic checks on, only hourly maintenance runs. On shutdown it waits for
 * running cycles before returning.
 */
using System.Data.Common;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using OblaLin.Core.Servers;
using OblaLin.Notifications;
using OblaLin.Repository;
using OblaLin.Servers;

namespace OblaLin.Agent.Servers;

/// <summary>
/// The Windows Server agent. If Windows Server monitoring is enabled it
/// monitors every non-paused server. Otherwise it only trims history, and
/// only while synthetic checks are enabled.
/// </summary>
public sealed partial class ServerMonitoringService : BackgroundService
{
    /// <summary>
    /// How often the server registry and sync settings are reloaded.
    /// </summary>
    public static readonly TimeSpan RefreshInterval = TimeSpan.FromMinutes(1);

    /// <summary>
    /// How often history is trimmed.
    /// </summary>
    public static readonly TimeSpan MaintenanceInterval = TimeSpan.FromHours(1);

    private readonly IOptions<ServerOptions> options;
    private readonly IOptions<SyntheticCheckOptions> checkOptions;
    private readonly IWindowsServerSource source;
    private readonly InsightRepository repository;
    private readonly TimeProvider time;
    private readonly ILoggerFactory loggerFactory;
    private readonly NotificationDispatcher notifications;
    private readonly IOptions<NotificationOptions> notificationOptions;
    private readonly IOptions<AgentOptions> agentOptions;
    private readonly Configuration.RepositoryReadiness readiness;
    /// <summary>
    /// The agent's own log category; each ServerMonitor gets a separate per-server category created
    /// in RefreshAsync.
    /// </summary>
    private readonly ILogger _logger;

    /// <summary>
    /// Create the agent.
    /// </summary>
    /// <param name="options">Server options.</param>
    /// <param name="checkOptions">Shared synthetic-check options (result retention).</param>
    /// <param name="source">The Windows collection source.</param>
    /// <param name="repository">Repository access.</param>
    /// <param name="time">Time provider.</param>
    /// <param name="loggerFactory">Logger factory.</param>
    /// <param name="notifications">Notification dispatcher.</param>
    /// <param name="notificationOptions">Notification options.</param>
    /// <param name="agentOptions">Agent options (tick and retention).</param>
    /// <param name="readiness">Signal that database migrations have completed.</param>
    public ServerMonitoringService(
        IOptions<ServerOptions> options,
        IOptions<SyntheticCheckOptions> checkOptions,
        IWindowsServerSource source,
        InsightRepository repository,
        TimeProvider time,
        ILoggerFactory loggerFactory,
        NotificationDispatcher notifications,
        IOptions<NotificationOptions> notificationOptions,
        IOptions<AgentOptions> agentOptions,
        Configuration.RepositoryReadiness readiness)
    {
        this.options = options;
        this.checkOptions = checkOptions;
        this.source = source;
        this.repository = repository;
        this.time = time;
        this.loggerFactory = loggerFactory;
        this.notifications = notifications;
        this.notificationOptions = notificationOptions;
        this.agentOptions = agentOptions;
        this.readiness = readiness;
        _logger = loggerFactory.CreateLogger<ServerMonitoringService>();
    }

    /// <inheritdoc />
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Captured once and passed to every refresh and maintenance call, so Enabled,
        // MaxParallelServers and retention stay as read here for the life of the loop, while the
        // server list itself is reloaded from the repository.
        ServerOptions settings = options.Value;
        if (!settings.Enabled)
        {
            LogDisabled(_logger);

            // Only keep trimming history while synthetic checks are enabled.
            if (checkOptions.Value.Enabled)
            {
                await MaintainOnlyAsync(settings, stoppingToken).ConfigureAwait(false);
            }

            // Returning ends ExecuteAsync without starting the monitoring loop, so no server
            // cycles run in this process.
            return;
        }

        // Every repository call below needs migrations applied, so nothing starts until readiness
        // completes; this wait sits outside the try, so a stop during it ends ExecuteAsync with
        // the cancellation.
        await readiness.Ready.WaitAsync(stoppingToken).ConfigureAwait(false);

        var monitors = new Dictionary<int, ServerMonitor>();
        var inFlight = new Dictionary<int, Task>();
        // Bounds how many server cycles run at once; for example 0 becomes 1 and 50 becomes 32.
        using var throttle = new SemaphoreSlim(Math.Clamp(settings.MaxParallelServers, 1, 32));
        // MinValue makes the first round load the registry immediately.
        var lastRefresh = DateTimeOffset.MinValue;
        // Delays the first trim five minutes after start, then it repeats every
        // MaintenanceInterval.
        var lastMaintenance = time.GetUtcNow().AddMinutes(5);  // let the first cycles land first
        using var timer = new PeriodicTimer(agentOptions.Value.Tick, time);

        try
        {
            while (true)
            {
                DateTimeOffset now = time.GetUtcNow();

                try
                {
                    // Reload the registry once a minute so servers added, edited, paused
                    // or removed in the client apply to a running agent.
                    if (now >= lastRefresh)
                    {
                        // The next refresh time is set before the call, so a failing refresh is
                        // retried a minute later rather than on every tick.
                        lastRefresh = now + RefreshInterval;
                        await RefreshAsync(monitors, settings, now, stoppingToken).ConfigureAwait(false);
                    }

                    // A server has one cycle at a time.
                    foreach ((int id, ServerMonitor monitor) in monitors)
                    {
                        // The started task is stored, not awaited, so slow servers never hold up
                        // the loop; a new cycle starts only when the previous one for that id has
                        // completed and the monitor reports it is due.
                        if ((!inFlight.TryGetValue(id, out var task) || task.IsCompleted) && monitor.IsDue(now))
                        {
                            inFlight[id] = RunThrottledAsync(monitor, throttle, stoppingToken);
                        }
                    }

                    // Only completed entries for ids no longer monitored are dropped; a removed
                    // server's running cycle stays tracked so the final wait still covers it.
                    // ToList is needed because the dictionary is modified afterwards.
                    foreach (int id in inFlight.Where(r => r.Value.IsCompleted && !monitors.ContainsKey(r.Key)).Select(r => r.Key).ToList())
                    {
                        inFlight.Remove(id);   // gone from the registry
                    }

                    if (now >= lastMaintenance)
                    {
                        // Set before the call for the same reason as lastRefresh: a failing trim
                        // waits a full interval before retrying.
                        lastMaintenance = now + MaintenanceInterval;
                        await MaintainAsync(settings, now, stoppingToken).ConfigureAwait(false);
                    }
                }
                catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
                {
                    // Any failure in a round is logged and the loop carries on at the next tick;
                    // during a stop the exception is not caught here and reaches the outer
                    // handler.
                    LogRoundFailed(_logger, ex);
                }

                // Returns false only if the timer is disposed; cancellation instead throws and is
                // caught below.
                if (!await timer.WaitForNextTickAsync(stoppingToken).ConfigureAwait(false))
                {
                    break;
                }
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            // shutting down
        }

        // Reached both after a break and after cancellation, so cycles still writing are awaited
        // before the service reports stopped.
        await WaitQuietlyAsync(inFlight.Values).ConfigureAwait(false);   // let in-flight cycles finish inserting
    }

    /// <summary>
    /// With server monitoring off, keep trimming history every maintenance
    /// interval until the host stops.
    /// </summary>
    /// <param name="settings">Server options.</param>
    /// <param name="stoppingToken">Stop signal.</param>
    private async Task MaintainOnlyAsync(ServerOptions settings, CancellationToken stoppingToken)
    {
        try
        {
            await readiness.Ready.WaitAsync(stoppingToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            // Stopped before the database became ready, so there is nothing to trim.
            return;
        }

        using var timer = new PeriodicTimer(MaintenanceInterval, time);
        try
        {
            // The do-while trims once immediately, then once per MaintenanceInterval tick, logging
            // a failed run without ending the loop.
            do
            {
                try
                {
                    await MaintainAsync(settings, time.GetUtcNow(), stoppingToken).ConfigureAwait(false);
                }
                catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
                {
                    LogRoundFailed(_logger, ex);
                }
            }
            while (await timer.WaitForNextTickAsync(stoppingToken).ConfigureAwait(false));
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            // shutting down
        }
    }

    /// <summary>
    /// Trim server history, keeping at least a day of each kind and enough
    /// disk history for forecasting.
    /// </summary>
    private Task MaintainAsync(ServerOptions settings, DateTimeOffset now, CancellationToken cancellationToken)
    {
        // Each setting is raised to at least one day, and disk history must also exceed the
        // forecast window: with DiskHistoryDays 30 and ForecastHistoryDays 90, 91 days are kept.
        var retention = new ServerRetention
        {
            SampleDays = Math.Max(1, settings.SampleDays),
            DiskHistoryDays = Math.Max(Math.Max(1, settings.DiskHistoryDays), settings.Disks.ForecastHistoryDays + 1),
            EventDays = Math.Max(1, settings.EventDays),
            CheckResultDays = Math.Max(1, checkOptions.Value.ResultDays),
            ResolvedFindingDays = Math.Max(1, agentOptions.Value.Retention.ResolvedFindingDays)
        };
        return repository.RunServerMaintenanceAsync(retention, now, cancellationToken);
    }

    /// <summary>
    /// Wait for each task to finish, ignoring cancellations and database failures.
    /// </summary>
    internal static async Task WaitQuietlyAsync(IEnumerable<Task> tasks)
    {
        // Tasks are already running, so awaiting them in turn takes about as long as the slowest
        // one; any exception other than cancellation or a database error propagates and stops
        // waiting on the rest.
        foreach (Task task in tasks)
        {
            try
            {
                await task.ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is OperationCanceledException or DbException)
            {
                // shutting down, or this cycle's own catch already logged it
            }
        }
    }

    private async Task RefreshAsync(
        Dictionary<int, ServerMonitor> monitors,
        ServerOptions settings,
        DateTimeOffset now,
        CancellationToken cancellationToken)
    {
        // Each configured instance's data source is turned into a host with this machine's name
        // passed in; OfType drops null hosts and names differing only in case collapse to one
        // before the servers are synced.
        if (settings.IncludeSqlHosts)
        {
            IReadOnlyList<ConfiguredInstanceRow> instances = await repository
                .GetConfiguredInstancesAsync(cancellationToken).ConfigureAwait(false);
            var hosts = instances.Select(i => ServerHost.FromDataSource(i.DataSource, Environment.MachineName).Host)
                .OfType<string>().Distinct(StringComparer.OrdinalIgnoreCase)
                .Select(h => (Host: h, Name: ServerHost.ShortName(h))).ToList();
            await repository.SyncSqlHostServersAsync(hosts, now, cancellationToken).ConfigureAwait(false);
        }

        IReadOnlyList<WindowsServerRow> all = await repository
            .GetWindowsServersAsync(cancellationToken).ConfigureAwait(false);
        // Paused servers are filtered out here, so an existing monitor for one is dropped by the
        // removal loop below.
        var servers = all.Where(s => !s.Paused).ToList();
        foreach (WindowsServerRow server in servers)
        {
            // Same id and same host, ignoring case, keeps the existing monitor and its state; a
            // changed host builds a fresh monitor. For example SRV1 to srv1 keeps it, srv1 to srv2
            // replaces it.
            if (monitors.TryGetValue(server.ServerId, out ServerMonitor? existing)
                && string.Equals(existing.Server.Host, server.Host, StringComparison.OrdinalIgnoreCase))
            {
                existing.Update(server);
            }
            else
            {
                monitors[server.ServerId] = new ServerMonitor(
                    server, source, repository, settings,
                    loggerFactory.CreateLogger("OblaLin.Server." + server.Name),
                    notifications, notificationOptions.Value.WebUrl);
                LogStarted(_logger, server.Name, server.Host);
            }
        }

        // ToList copies the ids first because entries are removed while iterating.
        foreach (int id in monitors.Keys.Where(id => servers.All(s => s.ServerId != id)).ToList())
        {
            LogStopped(_logger, monitors[id].Server.Name);
            // Removal does not cancel a cycle already running; its task remains in inFlight until
            // it completes.
            monitors.Remove(id);   // deleted or paused
        }
    }

    private async Task RunThrottledAsync(ServerMonitor monitor, SemaphoreSlim throttle, CancellationToken cancellationToken)
    {
        // A cancelled wait throws before the try, so Release is not called for a slot that was
        // never taken.
        await throttle.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The time is read again here because the cycle may have waited for a slot after the
            // loop decided it was due.
            await monitor.RunCycleAsync(time.GetUtcNow(), cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            // Outside shutdown the failure is logged and the task completes normally, so the loop
            // just starts the next cycle when due; during a stop the exception propagates to
            // WaitQuietlyAsync.
            LogCycleFailed(_logger, ex, monitor.Server.Name);
        }
        finally
        {
            throttle.Release();
        }
    }

    [LoggerMessage(Level = LogLevel.Information, Message = "Windows servers are not monitored (OblaLin:Servers:Enabled is false).")]
    private static partial void LogDisabled(ILogger logger);

    [LoggerMessage(Level = LogLevel.Information, Message = "Windows server {Server} ({Host}): monitoring started")]
    private static partial void LogStarted(ILogger logger, string server, string host);

    [LoggerMessage(Level = LogLevel.Information, Message = "Windows server {Server}: monitoring stopped (paused or removed)")]
    private static partial void LogStopped(ILogger logger, string server);

    [LoggerMessage(Level = LogLevel.Error, Message = "Windows server {Server}: cycle failed")]
    private static partial void LogCycleFailed(ILogger logger, Exception exception, string server);

    [LoggerMessage(Level = LogLevel.Error, Message = "Monitoring Windows servers failed this round; retrying.")]
    private static partial void LogRoundFailed(ILogger logger, Exception exception);
}
