using System.Data.Common;
using OblaLin.Connectivity;
using OblaLin.Collectors;
using OblaLin.Collectors.Concurrency;
using OblaLin.Collectors.Databases;
using OblaLin.Collectors.DynamicsAx;
using OblaLin.Collectors.Instance;
using OblaLin.Core.Collection;
using OblaLin.Core.Configuration;
using OblaLin.Core.Data;
using OblaLin.Core.DynamicsAx;
using OblaLin.Core.Instances;
using OblaLin.Repository;
using OblaLin.Rules.Engine;

namespace OblaLin.Agent.Monitoring;

/// <summary>
/// Monitoring state for one SQL Server instance: each collector runs on its
/// own interval, and the collectors that are due share one connection per
/// cycle.
/// </summary>
public sealed partial class InstanceMonitor
{
    private readonly MonitoredInstance instance;
    private readonly IReadOnlyList<ICollector> collectors;
    private readonly IReadOnlyDictionary<string, TimeSpan> intervalOverrides;
    private readonly ISqlConnectionFactory connectionFactory;
    private readonly RuleEngine rules;
    private readonly InsightRepository repository;
    private readonly Microsoft.Extensions.Logging.ILogger logger;
    private readonly CollectedData _data = new();
    private readonly Dictionary<string, object?> _previous = new();
    private readonly Dictionary<string, DateTimeOffset> _nextDue = new();
    private readonly OblaLin.Notifications.NotificationDispatcher? notifications;
    private readonly Uri? webUrl;
    private readonly OblaLin.Agent.Hub.HubOutbox? hubOutbox;
    private bool? _wasReachable;
    private (InstanceInfo Info, int InstanceId)? _last;

    public InstanceMonitor(
        MonitoredInstance instance,
        IReadOnlyList<ICollector> collectors,
        IReadOnlyDictionary<string, TimeSpan> intervalOverrides,
        ISqlConnectionFactory connectionFactory,
        RuleEngine ruleEngine,
        InsightRepository repository,
        Microsoft.Extensions.Logging.ILogger logger,
        OblaLin.Notifications.NotificationDispatcher? notifications = null,
        Uri? webUrl = null,
        OblaLin.Agent.Hub.HubOutbox? hubOutbox = null)
    {
        this.instance = instance;
        this.collectors = collectors;
        this.intervalOverrides = intervalOverrides;
        this.connectionFactory = connectionFactory;
        rules = ruleEngine;
        this.repository = repository;
        this.logger = logger;
        this.notifications = notifications;
        this.webUrl = webUrl;
        this.hubOutbox = hubOutbox;
    }

    public string Name => instance.Name;

    /// <summary>Which databases the collectors look at.</summary>
    public DatabaseSelection Databases { get; set; } = DatabaseSelection.All;

    public TimeSpan IntervalOf(ICollector collector) =>
        intervalOverrides.TryGetValue(collector.Name, out var overridden)
            ? overridden : collector.DefaultInterval;

    /// <summary>True when at least one collector is due at this time.</summary>
    public bool IsDue(DateTimeOffset now) =>
        collectors.Any(c => !_nextDue.TryGetValue(c.Name, out var due) || due <= now);

    /// <summary>
    /// Runs the collectors that are due. A full cycle connects, detects the
    /// instance, collects, evaluates the rules, stores the results and
    /// notifies, and returns the rule results. Returns null when nothing is
    /// due, after a sampling cycle, or when the instance is unreachable.
    /// </summary>
    public async Task<IReadOnlyList<RuleResult>?> RunCycleAsync(
        DateTimeOffset now, CancellationToken cancellationToken)
    {
        // Lists the due collectors once, before any of them are rescheduled, so the sampling check
        // and the full cycle both see the same set. A collector with no _nextDue entry has never
        // run and counts as due.
        var due = collectors.Where(c => !_nextDue.TryGetValue(c.Name, out var t) || t <= now).ToList();
        if (due.Count == 0)
        {
            return null;
        }

        foreach (var collector in due)
        {
            // Each collector is rescheduled before it runs, from the cycle time and not from when
            // it finishes. A failed or unreachable cycle therefore waits a full interval, with no
            // retry on the next tick. For example, a collector with a 5-minute interval due at
            // 10:00 is next due at 10:05, even if the connect fails.
            _nextDue[collector.Name] = now + IntervalOf(collector);
        }

        // Sample only when the instance was reachable last cycle, its
        // identity is known from the last full cycle, and every due
        // collector is a sampling one. Everything else falls through to the
        // full cycle below.
        if (_last is { } last && _wasReachable == true
            && due.All(c => c.IsSampling))
        {
            await SampleAsync(due, last, now, cancellationToken).ConfigureAwait(false);
            return null;
        }

        OpenedConnection? opened = null;
        InstanceInfo info;
        int instanceId;
        try
        {
            // opened is assigned before detection and upsert so the catch can dispose it if either
            // of those throws.
            opened = await connectionFactory.OpenAsync(instance.ToTarget(), cancellationToken).ConfigureAwait(false);
            info = await InstanceProbe.DetectAsync(opened.Connection, cancellationToken).ConfigureAwait(false);
            instanceId = await repository.UpsertInstanceAsync(instance.Name, info, opened.Provider.ToString(),
                opened.UsedLegacyFallback, now, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            if (opened is not null)
            {
                await opened.DisposeAsync().ConfigureAwait(false);
            }

            LogConnectFailed(logger, exception, instance.Name);
            await repository.RecordInstanceErrorAsync(instance.Name, exception.Message, now, cancellationToken)
                .ConfigureAwait(false);
            // Notify only on the transition to unreachable; every later
            // failure repeats the same state.
            if (_wasReachable != false)
            {
                await NotifyAsync(
                [
                    OblaLin.Notifications.NotificationFactory.Unreachable(
                        instance.Name, exception.Message, webUrl, now)
                ], cancellationToken).ConfigureAwait(false);
            }

            _wasReachable = false;
            return null;
        }

        // From here the connection is owned by this block. The catch above disposes it itself
        // because the block is never reached on failure.
        await using (opened.ConfigureAwait(false))
        {
            if (opened.UsedLegacyFallback)
            {
                LogLegacyFallback(logger, instance.Name);
            }

            // Stored before collecting, so a later sampling cycle can reuse this identity even if
            // some collectors fail below.
            _last = (info, instanceId);
            var capabilities = InstanceCapabilities.From(info);

            foreach (var collector in due)
            {
                await CollectAsync(collector, opened, info, capabilities, instanceId, now, cancellationToken)
                    .ConfigureAwait(false);
            }

            // Runs after the collectors, so the rules in the same cycle see fresh snapshots and
            // the current baselines.
            await RefreshBaselineAsync(instanceId, now, cancellationToken).ConfigureAwait(false);

            // Counted while it runs, so the update check does not swap the rule pack underneath it.
            Interlocked.Increment(ref Updates.RuleEvaluationState.EvaluationCount);
            IReadOnlyList<RuleResult> results;
            try
            {
                results = rules.Evaluate(new RuleContext(info, capabilities, now, _data));
            }
            finally
            {
                Interlocked.Decrement(ref Updates.RuleEvaluationState.EvaluationCount);
            }
            var changes = await repository.ApplyInstanceScanAsync(instanceId, results, now, cancellationToken)
                .ConfigureAwait(false);

            // Recovered first, ahead of this cycle's opened and resolved
            // notifications on the same instance.
            var events = new List<OblaLin.Notifications.Notification>();
            // Read before it is set to true, so Recovered is sent only on the transition from a
            // recorded failure. The first cycle after start leaves _wasReachable null and sends
            // nothing.
            if (_wasReachable == false)
            {
                events.Add(OblaLin.Notifications.NotificationFactory.Recovered(
                    instance.Name, webUrl, now));
            }

            _wasReachable = true;

            events.AddRange(changes.Opened.Select(o =>
                OblaLin.Notifications.NotificationFactory.Opened(
                    instance.Name, o.FindingId, o.Finding, webUrl, now)));
            events.AddRange(changes.Resolved.Select(r =>
                OblaLin.Notifications.NotificationFactory.Resolved(
                    instance.Name, r.FindingId, r.RuleId, r.Title,
                    (OblaLin.Core.Findings.Severity)r.Severity, webUrl, now)));
            await NotifyAsync(events, cancellationToken).ConfigureAwait(false);

            if (hubOutbox is not null)
            {
                // The flag tells the outbox whether any finding opened or resolved in this cycle.
                await hubOutbox.QueueAsync(instance.Name, instanceId, info, results,
                    changes.Opened.Count + changes.Resolved.Count > 0, now, cancellationToken,
                    Databases).ConfigureAwait(false);
            }

            var findingCount = 0;
            var notMeasurable = 0;
            foreach (var result in results)
            {
                findingCount += result.Findings.Count;
                // Both outcomes count as not measurable in the cycle log line.
                if (result.Outcome is RuleOutcome.NotMeasurable or RuleOutcome.NotApplicable)
                {
                    notMeasurable++;
                }
            }

            LogCycle(logger, instance.Name, due.Count, findingCount, notMeasurable);
            return results;
        }
    }

    /// <summary>
    /// Metrics the baselines are computed from.
    /// </summary>
    public static readonly string[] BaselineMetrics = ["cpu.sqlserver", "workload.batch_requests", "memory.ple"];

    /// <summary>
    /// Recompute the baselines once per hourly bucket: the next refresh is
    /// due at the start of the next UTC hour.
    /// </summary>
    private DateTimeOffset _nextBaseline = DateTimeOffset.MinValue;

    private async Task RefreshBaselineAsync(int instanceId, DateTimeOffset now, CancellationToken cancellationToken)
    {
        // Only full cycles call this, so an hour with no full cycle skips its refresh until the
        // next one.
        if (now < _nextBaseline)
        {
            return;
        }

        // Reads 28 units of hourly history ending at now for the three baseline metrics.
        var history = await repository.GetHourlyHistoryAsync(
            instanceId, BaselineMetrics, now, 28, cancellationToken).ConfigureAwait(false);

        _data.Set(BaselineCalculator.Calculate(history, now));

        // Rounds down to the start of the UTC hour and adds one. For example, a refresh at 14:37
        // UTC sets the next one to 15:00 UTC, so each hour's bucket is computed once at most, at
        // its first full cycle.
        _nextBaseline = new DateTimeOffset(
            now.UtcDateTime.Year, now.UtcDateTime.Month, now.UtcDateTime.Day,
            now.UtcDateTime.Hour, 0, 0, TimeSpan.Zero).AddHours(1);
    }

    /// <summary>
    /// Interval (sampling) cycle: opens a connection and runs the due
    /// sampling collectors with the instance information from the last full
    /// cycle. No detect, no rule evaluation or findings write - those
    /// belong to a full cycle.
    /// </summary>
    private async Task SampleAsync(
        List<ICollector> due, (InstanceInfo Info, int InstanceId) last,
        DateTimeOffset now, CancellationToken cancellationToken)
    {
        OpenedConnection opened;
        try
        {
            opened = await connectionFactory.OpenAsync(instance.ToTarget(), cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // The instance may have been lost between full cycles; the next
            // full cycle records the error.
            LogSampleConnectFailed(logger, instance.Name, exception.Message);
            return;
        }

        await using (opened.ConfigureAwait(false))
        {
            // Capabilities are derived from the last full cycle's detection, not from this
            // connection.
            var capabilities = InstanceCapabilities.From(last.Info);
            foreach (var collector in due)
            {
                await CollectAsync(collector, opened, last.Info, capabilities, last.InstanceId,
                    now, cancellationToken).ConfigureAwait(false);
            }
        }
    }

    private async Task CollectAsync(
        ICollector collector,
        OpenedConnection opened,
        InstanceInfo info,
        InstanceCapabilities capabilities,
        int instanceId,
        DateTimeOffset now,
        CancellationToken cancellationToken)
    {
        var missing = capabilities.Missing(collector.RequiredCapabilities);
        if (missing.Count > 0)
        {
            // Inherent gaps, where the release lacks the feature, are not applicable. Any other
            // missing capability, such as a permission, makes the data unavailable, and rules
            // report the two outcomes differently.
            if (missing.All(InstanceCapabilities.IsInherent))
            {
                _data.MarkNotApplicable(collector.DataType,
                    $"Ikke relevant for {info.Release.DisplayName()}: kræver {InstanceCapabilities.Describe(missing)}.");
            }
            else
            {
                _data.MarkUnavailable(collector.DataType,
                    $"Ikke målbar på {info.Release.DisplayName()}: kræver {string.Join(", ", missing)}.");
            }

            // No snapshot is taken and _previous is left untouched, so a stale baseline survives
            // until the capability appears.
            return;
        }

        try
        {
            // Cumulative collectors compare against the last snapshot. After
            // a restart we try the snapshot saved in the repository before
            // paying the warmup cycle.
            if (!_previous.TryGetValue(collector.Name, out var previous))
            {
                previous = await SeedAsync(collector, instanceId, now, cancellationToken).ConfigureAwait(false);
            }

            var context = new CollectorContext(opened.Connection, info, capabilities, now, previous,
                cancellationToken, Databases);
            var snapshot = await collector.CollectAsync(context).ConfigureAwait(false);
            // Only a successful collect replaces the previous snapshot. A failure keeps the older
            // one as the comparison point for the next run.
            _previous[collector.Name] = snapshot;
            _data.Set(collector.DataType, snapshot);
            await repository.SaveCollectedAsync(instanceId, collector.Name, snapshot, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            LogCollectorFailed(logger, exception, instance.Name, collector.Name);
            // Failures stay per collector: the cycle continues, and the rules see this data type
            // as unavailable.
            _data.MarkUnavailable(collector.DataType, $"Collector '{collector.Name}' fejlede: {exception.Message}");
        }
    }

    private async Task NotifyAsync(
        List<OblaLin.Notifications.Notification> events, CancellationToken cancellationToken)
    {
        // A no-op when no dispatcher is configured or this cycle produced no events.
        if (notifications is not null && events.Count > 0)
        {
            await notifications.DispatchAsync(events, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// The snapshot saved before a restart, for the collectors that compare
    /// against their previous snapshot. Null for all other collectors, which
    /// warm up for a cycle instead.
    /// </summary>
    private async Task<object?> SeedAsync(
        ICollector collector, int instanceId, DateTimeOffset now, CancellationToken cancellationToken)
    {
        if (collector is InstanceConfigurationCollector)
        {
            return await repository.GetSnapshotAsync<InstanceConfigurationSnapshot>(
                instanceId, collector.Name, cancellationToken).ConfigureAwait(false);
        }

        if (collector is PrivilegeCollector)
        {
            return await repository.GetSnapshotAsync<PrivilegeSnapshot>(
                instanceId, collector.Name, cancellationToken).ConfigureAwait(false);
        }

        if (collector is LongOperationCollector)
        {
            return await repository.GetSnapshotAsync<LongOperationSnapshot>(
                instanceId, collector.Name, cancellationToken).ConfigureAwait(false);
        }

        if (collector is ErrorLogCollector)
        {
            return await repository.GetSnapshotAsync<ErrorLogSnapshot>(
                instanceId, collector.Name, cancellationToken).ConfigureAwait(false);
        }

        if (collector is TempdbCollector)
        {
            return await repository.GetSnapshotAsync<TempdbSnapshot>(
                instanceId, collector.Name, cancellationToken).ConfigureAwait(false);
        }

        if (collector is IndexCollector)
        {
            return await repository.GetSnapshotAsync<IndexSnapshot>(
                instanceId, collector.Name, cancellationToken).ConfigureAwait(false);
        }

        // The stored batch history supplies the run keys, and the stored
        // snapshot the first-seen times of executing jobs.
        if (collector is AxBatchCollector)
        {
            var snapshot = await repository.GetSnapshotAsync<AxBatchSnapshot>(
                instanceId, collector.Name, cancellationToken).ConfigureAwait(false);
            var history = await repository.AxBatchHistoryAsync(
                instanceId, now.AddDays(-90), cancellationToken).ConfigureAwait(false);
            // Each scope has its own queues, so first-seen is per database:
            // the same recId can exist in several scopes at once.
            var seenUtc = (snapshot?.Databases ?? [])
                .SelectMany(d => d.Jobs.Where(j => j.FirstSeenExecutingUtc is not null)
                    .Select(j => (Key: AxBatchHistory.Key(d.Database, "#" + j.RecId.ToString(System.Globalization.CultureInfo.InvariantCulture)),
                        At: j.FirstSeenExecutingUtc!.Value)))
                .GroupBy(x => x.Key, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First().At,
                    StringComparer.OrdinalIgnoreCase);
            // With no stored snapshot, an empty one is built so the history and run keys are still
            // attached.
            return (snapshot ?? new AxBatchSnapshot
            {
                CapturedAt = now,
                Thresholds = new AxThresholds(),
                Databases = [],
            }) with
            {
                History = history,
                RecentRunKeys = history.ScopedRunKeys().ToHashSet(StringComparer.Ordinal),
                FirstSeenExecuting = seenUtc,
            };
        }

        if (collector is AxSequenceCollector sequenceCollector)
        {
            var snapshot = await repository.GetSnapshotAsync<AxSequenceSnapshot>(
                instanceId, collector.Name, cancellationToken).ConfigureAwait(false);

            var history = await repository.GetAxSequenceHistoryAsync(
                instanceId, now.AddDays(-sequenceCollector.HistoryDays), cancellationToken).ConfigureAwait(false);
            // A copy, so the history is attached without changing the
            // snapshot as it was read.
            return (snapshot ?? new AxSequenceSnapshot
            {
                CapturedAt = now,
                Thresholds = new AxThresholds(),
                Databases = [],
            }) with
            {
                History = history,
            };
        }

        // Carry the time of the latest stored deadlock forward.
        if (collector is DeadlockCollector)
        {
            var lastEventTime = await repository.GetLatestDeadlockTimeAsync(
                instanceId, cancellationToken).ConfigureAwait(false);
            // Seeding happens only when a deadlock has been stored. Otherwise the collector starts
            // cold.
            return lastEventTime is null
                ? null
                : new DeadlockSnapshot
                {
                    CapturedAt = now,
                    NewDeadlocks = [],
                    LastEventTime = lastEventTime,
                };
        }

        return null;
    }

    [Microsoft.Extensions.Logging.LoggerMessage(Level = Microsoft.Extensions.Logging.LogLevel.Debug,
        Message = "{Instance}: sampling skipped, could not connect: {Error}")]
    private static partial void LogSampleConnectFailed(Microsoft.Extensions.Logging.ILogger logger,
        string instance, string error);

    [Microsoft.Extensions.Logging.LoggerMessage(Level = Microsoft.Extensions.Logging.LogLevel.Error,
        Message = "{Instance}: could not connect")]
    private static partial void LogConnectFailed(Microsoft.Extensions.Logging.ILogger logger,
        Exception exception, string instance);

    [Microsoft.Extensions.Logging.LoggerMessage(Level = Microsoft.Extensions.Logging.LogLevel.Warning,
        Message = "{Instance}: SqlClient could not connect, using the legacy ODBC connection. Encryption may be weaker.")]
    private static partial void LogLegacyFallback(Microsoft.Extensions.Logging.ILogger logger, string instance);

    [Microsoft.Extensions.Logging.LoggerMessage(Level = Microsoft.Extensions.Logging.LogLevel.Warning,
        Message = "{Instance}: collector {Collector} failed")]
    private static partial void LogCollectorFailed(Microsoft.Extensions.Logging.ILogger logger, Exception exception,
        string instance, string collector);

    [Microsoft.Extensions.Logging.LoggerMessage(Level = Microsoft.Extensions.Logging.LogLevel.Information,
        Message = "{Instance}: {Collectors} collectors, {Findings} findings, {NotMeasurable} rules not measurable")]
    private static partial void LogCycle(Microsoft.Extensions.Logging.ILogger logger, string instance, int collectors,
        int findings, int notMeasurable);
}
