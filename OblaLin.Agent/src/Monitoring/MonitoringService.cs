namespace OblaLin.Agent.Monitoring;

using OblaLin.Agent.Configuration;
using OblaLin.Agent.Hub;
using OblaLin.Collectors;
using OblaLin.Core.CustomRules;
using OblaLin.Core.Data;
using OblaLin.Connectivity;
using OblaLin.Licensing;
using OblaLin.Repository;
using OblaLin.Rules.Engine;
using OblaLin.Notifications;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

/// <summary>Runs instance cycles due as their per-collector cadences come up; the cycle captures only what is stale.</summary>
public sealed partial class MonitoringService(
    IOptions<AgentOptions> options,
    ISqlConnectionFactory connectionFactory,
    RuleEngine ruleEngine,
    InsightRepository repository,
    TimeProvider timeProvider,
    ILoggerFactory loggerFactory,
    NotificationDispatcher notifications,
    IOptions<NotificationOptions> notificationOptions,
    HubOutbox hubOutbox,
    CustomRuleCatalog customRules,
    IGroupMemberResolver groupResolver,
    InstanceConfigurationStore store,
    RepositoryReadiness readiness) : BackgroundService
{
    private readonly ILogger _logger = loggerFactory.CreateLogger<MonitoringService>();

    /// <summary>Instances whose stored password could not be decrypted this run (name → error text), so the failure is reported once instead of every cycle.</summary>
    private readonly Dictionary<string, string> _credentialErrors = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Whether the configuration has been read successfully at least once (so a later outage keeps the last set of monitors).</summary>
    private bool _configurationLoaded;

    /// <summary>Whether the "no instances configured" warning has been logged (so it is not repeated every refresh).</summary>
    private bool _warnedNoInstances;

    /// <inheritdoc />
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var settings = options.Value;

        // Migration re-applies until the repository is reachable. The local configuration snapshot is
        // synchronised before the first cycles run, so the agent can start with the server down.
        await MigrateWithRetryAsync(stoppingToken).ConfigureAwait(false);
        await SyncConfigFileAsync(stoppingToken).ConfigureAwait(false);
        // Readiness is signalled only after migration has succeeded, and migration retries until
        // it does, so nothing waiting on readiness sees a repository without its schema.
        readiness.MarkReady();

        // Copied once with a case-insensitive comparer, so collector names match regardless of
        // case and every monitor built later shares the same intervals.
        var intervals = new Dictionary<string, TimeSpan>(settings.CollectorIntervals, StringComparer.OrdinalIgnoreCase);
        var monitors = new Dictionary<string, (InstanceMonitor Monitor, string Fingerprint)>(StringComparer.OrdinalIgnoreCase);
        // Math.Max keeps the limit at least one, so a zero or negative MaxParallelInstances
        // setting cannot create a semaphore that no cycle ever enters.
        using var throttle = new SemaphoreSlim(Math.Max(1, settings.MaxParallelInstances));

        // One task per instance, and an instance only starts once the previous one has finished. A slow
        // instance then can never delay every other instance's snapshot — the configured concurrency is
        // only ever used across instances, never within one.
        var running = new Dictionary<string, Task>(StringComparer.OrdinalIgnoreCase);
        var nextMaintenance = timeProvider.GetUtcNow();
        using var timer = new PeriodicTimer(settings.Tick, timeProvider);
        while (true)
        {
            var now = timeProvider.GetUtcNow();
            await RefreshMonitorsAsync(monitors, intervals, settings, now, stoppingToken).ConfigureAwait(false);

            // Start every monitor that has something stale to do and no cycle still running, then forget
            // the ones that left the configuration.
            foreach (var (name, entry) in monitors)
            {
                // A new cycle starts only when the previous one for this name has finished, so one
                // instance never runs two overlapping cycles; running is keyed by name, so a
                // monitor replaced after a fingerprint change still waits for the old monitor's
                // cycle.
                if ((!running.TryGetValue(name, out var current) || current.IsCompleted) && entry.Monitor.IsDue(now))
                {
                    running[name] = RunThrottledAsync(entry.Monitor, now, throttle, stoppingToken);
                }
            }

            // Only completed tasks for names no longer configured are dropped; a removed
            // instance's unfinished cycle stays here so the final WhenAll still awaits it.
            foreach (var name in running.Where(r => r.Value.IsCompleted && !monitors.ContainsKey(r.Key)).Select(r => r.Key).ToList())
            {
                running.Remove(name);
            }

            // nextMaintenance starts at the service start time, so the first maintenance runs on
            // the first pass and then at most once an hour, measured from when it last ran rather
            // than on a fixed clock.
            if (now >= nextMaintenance)
            {
                nextMaintenance = now.AddHours(1);
                await RunMaintenanceAsync(settings, now, stoppingToken).ConfigureAwait(false);
            }

            // WaitForNextTickAsync throws on cancellation rather than returning false, so a stop
            // request leaves through the exception and the WhenAll below only runs if the timer is
            // disposed.
            if (!await timer.WaitForNextTickAsync(stoppingToken).ConfigureAwait(false))
            {
                break;
            }
        }

        // A cycle that finishes after its instance has been removed just finds nothing more to attach its
        // results to; waiting out the (bounded) current work keeps shutdowns clean.
        await Task.WhenAll(running.Values).ConfigureAwait(false);
    }

    /// <summary>Starts, updates and stops monitors to match the instance configuration, the repository version of which wins when the server is reachable.</summary>
    private async Task RefreshMonitorsAsync(
        Dictionary<string, (InstanceMonitor Monitor, string Fingerprint)> monitors,
        IReadOnlyDictionary<string, TimeSpan> intervals,
        AgentOptions settings,
        DateTimeOffset now,
        CancellationToken cancellationToken)
    {
        IReadOnlyList<EffectiveInstance> configuration;
        try
        {
            configuration = await store.LoadAsync(cancellationToken).ConfigureAwait(false);
            _configurationLoaded = true;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            LogConfigurationFailed(_logger, exception);

            // A transient outage must not stop the instances that are already being watched; an agent that
            // has never read the configuration falls back to the local configuration file instead.
            if (!_configurationLoaded)
            {
                // Used only while no load has ever succeeded; a later failure keeps the last good
                // set instead of falling back to the file again.
                configuration = store.FromConfigFileOnly();
            }
            else
            {
                // Returning before the loop keeps the existing monitors and their database
                // patterns exactly as they were; nothing is stopped during the outage.
                return;
            }
        }

        var active = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in configuration)
        {
            var name = item.Instance.Name;
            if (item.Paused)
            {
                continue;
            }

            if (item.CredentialError is { } credentialError)
            {
                // The instance cannot be monitored with the stored credentials (for example the master password
                // has been regenerated). Say so once — on the dashboard and in the log — rather than stopping silently.
                if (!_credentialErrors.TryGetValue(name, out var reported) || reported != credentialError)
                {
                    _credentialErrors[name] = credentialError;
                    await RecordQuietlyAsync(name, "Adgangskoden kan ikke bruges: " + credentialError, now, cancellationToken).ConfigureAwait(false);
                }

                continue;
            }

            // Clearing the entry once the credentials work means a later failure with the same
            // text is reported again.
            _credentialErrors.Remove(name);
            active.Add(name);
            // A changed fingerprint replaces the whole monitor, with collectors built fresh from
            // the current settings; the old monitor's running cycle is left to finish on its own.
            if (!monitors.TryGetValue(name, out var current) || current.Fingerprint != item.Fingerprint)
            {
                current = (CreateMonitor(item.Instance, settings, intervals), item.Fingerprint);
                monitors[name] = current;
                LogMonitorStarted(_logger, name);
            }

            // The database patterns are chosen on the central side and can change without the instance's own
            // entry changing, so they are applied from the same snapshot every refresh.
            current.Monitor.Databases = item.Databases;
        }

        // Paused, failing and missing instances all end up here, because none of them was added to
        // active.
        foreach (var name in monitors.Keys.Where(n => !active.Contains(n)).ToList())
        {
            monitors.Remove(name);
            LogMonitorStopped(_logger, name);
        }

        // A configuration that parses but names no instance would otherwise leave the service running, idle,
        // and silent — that useless state should be visible in the log, not hidden behind a healthy-looking process.
        if (monitors.Count == 0 && !_warnedNoInstances)
        {
            LogNoInstances(_logger);
        }

        // Set on every refresh, so the warning is logged again if the list empties after having
        // had instances.
        _warnedNoInstances = monitors.Count == 0;
    }

    /// <summary>Records an error on an instance row whose stored credentials are unusable, swallowing only best-effort failures.</summary>
    private async Task RecordQuietlyAsync(string name, string error, DateTimeOffset now, CancellationToken cancellationToken)
    {
        try
        {
            await repository.RecordInstanceErrorAsync(name, error, now, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // This uses the configuration-read message, so a failed error record shows up in the
            // log under that wording.
            LogConfigurationFailed(_logger, exception);
        }
    }

    /// <summary>Refreshes the local configuration snapshot — the agent works against it whether or not the server is reachable.</summary>
    private async Task SyncConfigFileAsync(CancellationToken cancellationToken)
    {
        try
        {
            await store.SyncConfigFileAsync(timeProvider.GetUtcNow(), cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            LogConfigurationFailed(_logger, exception);
        }
    }

    /// <summary>Runs one instance cycle under the global concurrency limit. Failures are logged here (the monitor already records them) so a cycle never crashes the host.</summary>
    private async Task RunThrottledAsync(InstanceMonitor monitor, DateTimeOffset now, SemaphoreSlim throttle, CancellationToken cancellationToken)
    {
        // Waiting happens inside the per-instance task, so the main loop never blocks on the
        // limit; queued cycles keep the now from when they were started, not from when they got a
        // slot.
        await throttle.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await monitor.RunCycleAsync(now, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            LogCycleFailed(_logger, exception, monitor.Name);
        }
        finally
        {
            // Released in finally, which runs only after WaitAsync has succeeded, so a cancelled
            // wait never releases a slot it did not take.
            throttle.Release();
        }
    }

    /// <summary>Builds the monitor with the built-in collector set.</summary>
    private InstanceMonitor CreateMonitor(MonitoredInstance instance, AgentOptions settings, IReadOnlyDictionary<string, TimeSpan> intervals)
    {
        var collectors = BuiltInCollectors.Create(
            customRules,
            new CollectorSettings(
                groupResolver,
                settings.Privileges.MaxSysadminAccounts,
                settings.TopSql.ActivityThresholdPercent,
                settings.ErrorLog.LoginFailureBurst,
                settings.Activity.TransactionMinutes,
                settings.Activity.TransactionLogMegabytes,
                settings.Activity.RequestMinutes,
                settings.Tempdb.VersionStoreMegabytes,
                settings.Tempdb.SessionMegabytes,
                settings.DynamicsAx.ToThresholds()));

        // Each instance gets its own logger category ending in the instance name, so its output
        // can be filtered per instance.
        return new InstanceMonitor(instance, collectors, intervals, connectionFactory, ruleEngine, repository, loggerFactory.CreateLogger("OblaLin.Instance." + instance.Name), notifications, notificationOptions.Value.WebUrl, hubOutbox);
    }

    /// <summary>Applies pending migrations, retrying until SQL Server is reachable in case it is not yet at service start.</summary>
    private async Task MigrateWithRetryAsync(CancellationToken cancellationToken)
    {
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                var applied = await repository.MigrateAsync(cancellationToken).ConfigureAwait(false);
                LogMigrated(_logger, applied);
                return;
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                LogMigrationFailed(_logger, exception, attempt);
                // The delay grows by five seconds per attempt and stops at 60: 5 s, 10 s, 15 s …
                // the twelfth attempt and every one after waits 60 s. There is no attempt limit;
                // only cancellation ends the loop.
                await Task.Delay(TimeSpan.FromSeconds(Math.Min(60, 5 * attempt)), timeProvider, cancellationToken).ConfigureAwait(false);
            }
        }
    }

    /// <summary>Retention cleanup and repository maintenance; a failure is logged rather than fatal.</summary>
    private async Task RunMaintenanceAsync(AgentOptions settings, DateTimeOffset now, CancellationToken cancellationToken)
    {
        try
        {
            await repository.RunMaintenanceAsync(settings.Retention, now, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            LogMaintenanceFailed(_logger, exception);
        }
    }

    [LoggerMessage(Level = LogLevel.Warning, Message = "No instances configured under 'OblaLin:Instances'.")]
    private static partial void LogNoInstances(ILogger logger);

    [LoggerMessage(Level = LogLevel.Information, Message = "Repository ready ({Applied} migrations applied).")]
    private static partial void LogMigrated(ILogger logger, int applied);

    [LoggerMessage(Level = LogLevel.Error, Message = "Repository migration failed (attempt {Attempt}); retrying.")]
    private static partial void LogMigrationFailed(ILogger logger, Exception exception, int attempt);

    [LoggerMessage(Level = LogLevel.Error, Message = "{Instance}: cycle failed")]
    private static partial void LogCycleFailed(ILogger logger, Exception exception, string instance);

    [LoggerMessage(Level = LogLevel.Information, Message = "{Instance}: monitoring started")]
    private static partial void LogMonitorStarted(ILogger logger, string instance);

    [LoggerMessage(Level = LogLevel.Information, Message = "{Instance}: monitoring stopped (paused, removed or no longer configured)")]
    private static partial void LogMonitorStopped(ILogger logger, string instance);

    [LoggerMessage(Level = LogLevel.Warning, Message = "The instance configuration could not be read from the repository.")]
    private static partial void LogConfigurationFailed(ILogger logger, Exception exception);

    [LoggerMessage(Level = LogLevel.Error, Message = "Repository maintenance failed.")]
    private static partial void LogMaintenanceFailed(ILogger logger, Exception exception);
}
