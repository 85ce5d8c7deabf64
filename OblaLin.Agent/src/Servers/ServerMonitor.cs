using Microsoft.Extensions.Logging;
using OblaLin.Core.Collection;
using OblaLin.Core.Servers;
using OblaLin.Notifications;
using OblaLin.Repository;
using OblaLin.Rules.Servers;
using OblaLin.Servers;

namespace OblaLin.Agent.Servers;

/// <summary>
/// Overvågningen af én Windows-server: hvert område (<see cref="ServerArea"/>) læses med sit eget interval over
/// én forbindelse pr. runde, gemmes, og serverreglerne vurderer det samlede billede.
/// </summary>
public sealed partial class ServerMonitor(
    WindowsServerRow server,
    IWindowsServerSource source,
    InsightRepository repository,
    ServerOptions settings,
    ILogger logger,
    NotificationDispatcher notifications,
    Uri? webUrl)
{
    /// <summary>Events read per log and round, at most.</summary>
    public const int MaxEventsPerLog = 500;

    /// <summary>How long the run facts of the watched tasks may take to read.</summary>
    public static readonly TimeSpan TaskBudget = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Next due time per area. An area missing from the map counts as due, so the first round reads
    /// every area.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> _nextDue = new(StringComparer.Ordinal);
    private readonly Dictionary<string, ServerAreaStatus> _areas = new(StringComparer.Ordinal);
    private readonly CollectedData _data = new();
    private ServerPerformanceRaw? _previousRaw;
    private IReadOnlyList<ServerPerformanceSample> _samples = [];
    private DateTimeOffset? _boot;
    /// <summary>
    /// Once a restart is seen it is kept, so every later performance snapshot reports the same
    /// restart until a newer one replaces it.
    /// </summary>
    private (DateTimeOffset Previous, DateTimeOffset SeenAt)? _restart;
    private ServerEventSnapshot? _events;
    /// <summary>
    /// This is set after the first seeding attempt even when nothing was stored, so the repository
    /// is asked only once per monitor instance.
    /// </summary>
    private bool _seeded;

    public WindowsServerRow Server { get; private set; } = server;

    /// <summary>Takes the edited row (name, role, watched services) without losing the collected state.</summary>
    public void Update(WindowsServerRow row) => Server = row;

    /// <summary>
    /// This uses the same due rule as the selection at the start of RunCycleAsync. The two must
    /// stay in step, or a server reported as due would run an empty round.
    /// </summary>
    public bool IsDue(DateTimeOffset now) =>
        ServerArea.All.Any(a => !_nextDue.TryGetValue(a, out var due) || due <= now);

    public async Task RunCycleAsync(DateTimeOffset now, CancellationToken cancellationToken)
    {
        var due = ServerArea.All.Where(a => !_nextDue.TryGetValue(a, out var at) || at <= now).ToList();
        if (due.Count == 0)
        {
            return;
        }

        foreach (var area in due)
        {
            // The next due time is moved before connecting. An unreachable server or a failing
            // area therefore waits a full interval instead of being retried on every call.
            _nextDue[area] = now + ServerArea.DefaultInterval(area);
        }

        if (!_seeded)
        {
            // The event read position survives a restart of the agent, so no event is stored twice.
            _events = await repository.ServerSnapshotAsync<ServerEventSnapshot>(Server.ServerId, ServerArea.Events, cancellationToken).ConfigureAwait(false);
            _seeded = true;
        }

        string protocol;
        ServerOsInfo os;
        try
        {
            using var session = await source.ConnectAsync(Server.Host, cancellationToken).ConfigureAwait(false);
            protocol = session.Protocol;
            os = await session.GetOperatingSystemAsync(cancellationToken).ConfigureAwait(false);
            // Due areas keep the order of ServerArea.All and are read one after another over the
            // single session.
            foreach (var area in due)
            {
                try
                {
                    await CollectAsync(area, session, os, now, cancellationToken).ConfigureAwait(false);
                    _areas[area] = new ServerAreaStatus(area, true, ServerArea.Display(area), ServerArea.Right(area));
                }
                catch (ServerAccessException ex)
                {
                    // One area the agent may not read does not stop the others; its rules see it as unavailable.
                    _data.MarkUnavailable(DataTypeOf(area), ex.Message);
                    _areas[area] = new ServerAreaStatus(area, false, ex.Message, ServerArea.Right(area));
                    LogAreaFailed(logger, Server.Name, area, ex.Message);
                }
            }
        }
        catch (ServerAccessException ex)
        {
            // Only a failed connection or operating system read lands here, and contact, area
            // status and rules are left as they were. Other exception types propagate to the
            // caller.
            LogUnreachable(logger, Server.Name, ex.Message);
            await repository.RecordServerErrorAsync(Server.ServerId, ex.Message, now, cancellationToken).ConfigureAwait(false);
            return;
        }

        // This lists every area read at least once, in ServerArea.All order. Areas not due this
        // round repeat their last status.
        await repository.RecordServerContactAsync(Server.ServerId, os, protocol,
            [.. ServerArea.All.Where(_areas.ContainsKey).Select(a => _areas[a])], now, cancellationToken).ConfigureAwait(false);

        // The rules see the latest snapshot of every area, including areas not read this round and
        // areas marked unavailable.
        var results = ScopedRuleEngine.Evaluate(WindowsServerRules.Create(), new ServerRuleContext(Server.ToIdentity(), now, _data, settings));
        var changes = await repository.ApplyScopedScanAsync("Server", Server.ServerId, results, now, cancellationToken).ConfigureAwait(false);
        List<Notification> events = [.. ServerNotifications.For(Server.Name, changes, webUrl, now)];
        if (events.Count > 0)
        {
            await notifications.DispatchAsync(events, cancellationToken).ConfigureAwait(false);
        }

        // The finding count covers all findings, not only the changed ones.
        LogCycle(logger, Server.Name, due.Count, results.Sum(r => r.Findings.Count));
    }

    private async Task CollectAsync(string area, IWindowsServerSession session, ServerOsInfo os, DateTimeOffset now, CancellationToken cancellationToken)
    {
        var id = Server.ServerId;
        switch (area)
        {
            case ServerArea.Performance:
                var raw = await session.GetPerformanceAsync(now, cancellationToken).ConfigureAwait(false);
                // The configured area interval is passed here, not the time measured between the
                // two raw readings.
                var sample = ServerPerformanceMath.Sample(_previousRaw, raw, os, ServerArea.DefaultInterval(area));
                _previousRaw = raw;
                _samples = ServerPerformanceMath.Append(_samples, sample);
                // A changed boot time is a restart seen by the agent.
                if (_boot is { } known && os.LastBootUpTime is { } boot && boot != known)
                {
                    _restart = (known, now);
                }

                // A missing boot time keeps the last known one, so a gap in reporting is never
                // taken as a restart.
                _boot = os.LastBootUpTime ?? _boot;
                await repository.SaveServerPerformanceAsync(id, sample, cancellationToken).ConfigureAwait(false);
                // This is set directly rather than through SaveAsync. For this area only the
                // sample is persisted, not the snapshot.
                _data.Set(new ServerPerformanceSnapshot
                {
                    CapturedAt = now, Os = os, Raw = raw, Samples = _samples, Protocol = session.Protocol,
                    PreviousBootUpTime = _restart?.Previous, RestartSeenAt = _restart?.SeenAt,
                });
                break;

            case ServerArea.Disks:
                var disks = await session.GetDisksAsync(cancellationToken).ConfigureAwait(false);
                await repository.SaveServerDisksAsync(id, now, disks, cancellationToken).ConfigureAwait(false);
                var history = await repository.GetServerDiskHistoryAsync(id, now.AddDays(-settings.Disks.ForecastHistoryDays), cancellationToken).ConfigureAwait(false);
                var forecast = new DiskForecastSettings { HistoryDays = settings.Disks.ForecastHistoryDays };
                // A volume with no stored history is forecast from an empty list.
                await SaveAsync(area, new ServerDiskSnapshot
                {
                    CapturedAt = now,
                    Disks = disks,
                    Forecasts = [.. disks.Select(d => DiskForecaster.Forecast(d.Volume, history.GetValueOrDefault(d.Volume) ?? [], now, forecast))],
                }, now, cancellationToken).ConfigureAwait(false);
                break;

            case ServerArea.Services:
                var services = await session.GetServicesAsync(cancellationToken).ConfigureAwait(false);
                await SaveAsync(area, new ServerServiceSnapshot
                {
                    CapturedAt = now,
                    Services = [.. services.OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase)],
                }, now, cancellationToken).ConfigureAwait(false);
                break;

            case ServerArea.Events:
                // Each log is read on from where the last round stopped, the first time a day back.
                var since = ServerEventAnalysis.Logs.ToDictionary(
                    log => log,
                    log => _events?.LogReadUntil.GetValueOrDefault(log) is { } until && until > DateTimeOffset.MinValue ? until : now - ServerEventAnalysis.RecentWindow,
                    StringComparer.OrdinalIgnoreCase);
                var read = await session.GetEventsAsync(since, MaxEventsPerLog, cancellationToken).ConfigureAwait(false);
                var (groups, ignored) = ServerEventAnalysis.Group(read.Entries, [.. ServerEventAnalysis.DefaultIgnore, .. settings.EventLog.Ignore]);
                // _events is replaced only after a successful read. A failed round keeps the old
                // positions, and the next round reads on from them.
                _events = new ServerEventSnapshot
                {
                    CapturedAt = now,
                    ReadUntil = now,
                    LogReadUntil = ServerEventAnalysis.Logs.ToDictionary(log => log, _ => now, StringComparer.OrdinalIgnoreCase),
                    Method = read.Method,
                    Groups = groups,
                    Recent = ServerEventAnalysis.Recent(_events?.Recent ?? [], groups, now),
                    Ignored = ignored,
                };
                await repository.SaveServerEventsAsync(id, _events, cancellationToken).ConfigureAwait(false);
                await SaveAsync(area, _events, now, cancellationToken).ConfigureAwait(false);
                break;

            case ServerArea.Tasks:
                var tasks = await session.GetTasksAsync(settings.Tasks.Watches, settings.Tasks.MaxWatched, TaskBudget, cancellationToken).ConfigureAwait(false);
                await SaveAsync(area, new ServerTaskSnapshot { CapturedAt = now, Tasks = tasks.Tasks, Visible = tasks.Tasks.Count }, now, cancellationToken).ConfigureAwait(false);
                break;
        }
    }

    private Task SaveAsync<T>(string area, T snapshot, DateTimeOffset now, CancellationToken cancellationToken) where T : class
    {
        _data.Set(snapshot);
        return repository.SaveServerSnapshotAsync(Server.ServerId, area, snapshot, now, cancellationToken);
    }

    /// <summary>
    /// Any area other than the first four maps to the task snapshot.
    /// </summary>
    private static Type DataTypeOf(string area) => area switch
    {
        ServerArea.Performance => typeof(ServerPerformanceSnapshot),
        ServerArea.Disks => typeof(ServerDiskSnapshot),
        ServerArea.Services => typeof(ServerServiceSnapshot),
        ServerArea.Events => typeof(ServerEventSnapshot),
        _ => typeof(ServerTaskSnapshot),
    };

    /// <summary>
    /// The web's "Test": can the agent reach the server, and which areas may it read. Every area is tried once,
    /// so the answer names each right that is missing.
    /// </summary>
    public static async Task<WindowsServerTestResult> TestAsync(IWindowsServerSource source, string host, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(source);
        // The account is worked out before connecting, so both the reachable and the unreachable
        // result name it.
        var account = CimWindowsServerSource.AgentAccount(host);
        try
        {
            using var session = await source.ConnectAsync(host, cancellationToken).ConfigureAwait(false);
            var os = await session.GetOperatingSystemAsync(cancellationToken).ConfigureAwait(false);
            var now = DateTimeOffset.UtcNow;
            var areas = new List<ServerAreaStatus>();
            foreach (var area in ServerArea.All)
            {
                try
                {
                    // Each area is read with the smallest request that proves the right: one event
                    // from the last hour, and a task filter that matches nothing with a limit of
                    // 0. Nothing is stored.
                    Task read = area switch
                    {
                        ServerArea.Performance => session.GetPerformanceAsync(now, cancellationToken),
                        ServerArea.Disks => session.GetDisksAsync(cancellationToken),
                        ServerArea.Services => session.GetServicesAsync(cancellationToken),
                        ServerArea.Events => session.GetEventsAsync(ServerEventAnalysis.Logs.ToDictionary(l => l, _ => now.AddHours(-1)), 1, cancellationToken),
                        _ => session.GetTasksAsync(_ => false, 0, TaskBudget, cancellationToken),
                    };
                    await read.ConfigureAwait(false);
                    areas.Add(new ServerAreaStatus(area, true, ServerArea.Display(area), ServerArea.Right(area)));
                }
                catch (ServerAccessException ex)
                {
                    areas.Add(new ServerAreaStatus(area, false, ex.Message, ServerArea.Right(area)));
                }
            }

            // Reachable is true even when every area failed; the per-area answers are in Areas.
            return new WindowsServerTestResult
            {
                Reachable = true,
                Protocol = session.Protocol,
                Account = account,
                ComputerName = os.ComputerName,
                OperatingSystem = os.Caption,
                Version = os.Version,
                LastBootUpTime = os.LastBootUpTime,
                Areas = areas,
                Notes = session.ProtocolNote is { } note ? [note] : [],
            };
        }
        catch (ServerAccessException ex)
        {
            return new WindowsServerTestResult
            {
                Reachable = false,
                Account = account,
                Error = ex.Message,
                Hint = ex.Problem switch
                {
                    ServerAccessProblem.AccessDenied => $"Giv {account} rettighederne med PowerShell-scriptet under Servere.",
                    ServerAccessProblem.Unreachable or ServerAccessProblem.Timeout => "Tjek navnet, og at WinRM (5985) eller DCOM/RPC (135) er åbent i firewallen.",
                    _ => null,
                },
            };
        }
    }

    [LoggerMessage(Level = LogLevel.Information, Message = "Windows server {Server}: {Areas} areas read, {Findings} findings")]
    private static partial void LogCycle(ILogger logger, string server, int areas, int findings);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Windows server {Server} could not be reached: {Error}")]
    private static partial void LogUnreachable(ILogger logger, string server, string error);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Windows server {Server}: {Area} could not be read: {Error}")]
    private static partial void LogAreaFailed(ILogger logger, string server, string area, string error);
}
