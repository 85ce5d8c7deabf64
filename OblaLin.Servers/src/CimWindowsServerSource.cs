namespace OblaLin.Servers;

using System.Diagnostics.Eventing.Reader;
using System.Runtime.Versioning;
using System.Security.Principal;
using Microsoft.Management.Infrastructure;
using Microsoft.Management.Infrastructure.Options;
using OblaLin.Core.Servers;
using EventEntry = OblaLin.Core.Servers.ServerEventEntry;

/// <summary>
/// <see cref="IWindowsServerSource"/> over CIM (WS-Man/WinRM or, for hosts where WinRM is
/// off, DCOM).
/// </summary>
/// <remarks>
/// <para>
/// This is a remote query to somebody else's computer. Every event-log read filters on
/// <c>Logfile</c> and <c>TimeGenerated</c> and keeps the <b>newest</b> events of the
/// window per log, so the failure that just happened is not displaced by older records
/// when a log produced more than fits.
/// </para>
/// <para>
/// When enabled, the host's own event-log <b>service</b> protocol is tried first: it
/// applies the window server-side through a structured XPath, and the whole read is
/// bounded by one deadline. If it fails, the failure is remembered for the host so the
/// attempt is not paid again, and the logs are read over CIM instead.
/// </para>
/// </remarks>
[SupportedOSPlatform("windows")]
public sealed partial class CimWindowsServerSource(
    ServerConnectionOptions options,
    TimeProvider? time = null) : IWindowsServerSource
{
    /// <summary>The protocol identifier for WinRM (WS-Management).</summary>
    public const string WsMan = "WS-Man";

    /// <summary>The protocol identifier for DCOM.</summary>
    public const string Dcom = "DCOM";

    // Memory facts: what worked (or failed) for a host outlives one connection.
    private const string ProtocolFact = "protocol";
    private const string EventLogRpcFact = "eventlog-rpc";
    private const string TasksOverDcomFact = "tasks-dcom";

    /// <summary>
    /// Only the three settings this class reads are copied, and the timeout is passed through
    /// ServerConnectionOptions.BoundTimeout, so every session, per-call deadline and the event-log
    /// deadline derive from one bounded value.
    /// </summary>
    private readonly ServerConnectionOptions _options = new()
    {
        Protocol = (options ?? throw new ArgumentNullException(nameof(options))).Protocol,
        OperationTimeout = ServerConnectionOptions.BoundTimeout(options.OperationTimeout),
        EventLogRpc = options.EventLogRpc
    };
    /// <summary>
    /// Any value other than a WS-Man or DCOM spelling, including null, means Auto: WS-Man first,
    /// then DCOM. The match ignores case because the value is upper-cased first.
    /// </summary>
    private readonly string[] _protocols = (options.Protocol ?? "Auto").ToUpperInvariant() switch
    {
        "WSMAN" or "WS-MAN" => [WsMan],
        "DCOM" => [Dcom],
        _ => [WsMan, Dcom]
    };
    private readonly TimeProvider _time = time ?? TimeProvider.System;

    /// <summary>Remembered per-host facts, such as the protocol that worked.</summary>
    public ServerHostMemory Memory { get; } = new(time ?? TimeProvider.System, ServerHostMemory.DefaultFor);

    /// <summary>
    /// Auto holds only when both protocols are allowed. With a single forced protocol nothing is
    /// recalled or remembered, because there is no alternative to prefer.
    /// </summary>
    private bool Auto => _protocols.Length > 1;

    /// <summary>
    /// All logs are read under one deadline that scales with the number of logs. For example, a
    /// 30-second operation timeout and 3 logs give 90 seconds for the whole event-log service read.
    /// </summary>
    private TimeSpan EventReadTimeout =>
        _options.OperationTimeout * ServerEventAnalysis.Logs.Count;

    /// <inheritdoc/>
    public async Task<IWindowsServerSession> ConnectAsync(string host, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(host);

        // The agent's own account — its <c>DOMAIN\name</c> form — so a denied answer names
        // the identity that must be granted, once, on the server.
        string account = AgentAccount(host);

        // The local machine is queried through a CIM session with no host name and is probed just
        // like a remote host. No protocol order or memory applies here, and the protocol is
        // recorded as "lokal", which the event-log reader checks later.
        if (ServerHost.IsLocal(host, Environment.MachineName))
        {
            Session local = new(this, CimSession.Create(null), host, "lokal", null, account);
            try
            {
                // The probe runs before the session is handed out, so a host that refuses access
                // fails here rather than at its first real read.
                await local.ProbeAsync(cancellationToken).ConfigureAwait(false);
                return local;
            }
            catch
            {
                // If the probe fails, the session is disposed before the exception propagates, so
                // the CIM session does not leak.
                local.Dispose();
                throw;
            }
        }

        // A protocol remembered as working for this host is tried first. Outside Auto mode, memory
        // is ignored.
        WorkingProtocol? remembered = Auto
            ? Memory.Recall<WorkingProtocol>(host, ProtocolFact)
            : null;
        // The remembered protocol is placed first and the rest keep their configured order without
        // a duplicate. For example, a remembered DCOM gives the order DCOM, then WS-Man.
        IEnumerable<string> order = remembered is null
            ? _protocols
            : new[] { remembered.Protocol }
                .Concat(_protocols.Where(p => p != remembered.Protocol));

        return await Attempt().ConfigureAwait(false);

        async Task<IWindowsServerSession> Attempt()
        {
            List<ServerAccessException> failures = [];
            foreach (string protocol in order)
            {
                // After an earlier protocol has failed, the note explains the fallback using the
                // first failure. A protocol that succeeds straight from memory reuses the note
                // stored with it, so the explanation survives later connections.
                string? note = failures.Count > 0
                    ? $"{failures[0].Message} Agenten bruger derfor {protocol}."
                    : protocol == remembered?.Protocol ? remembered?.Note : null;
                // Each attempt gets its own CIM session. A failed attempt disposes its session
                // before the next protocol is tried.
                Session session = new(this, CreateSession(host, protocol), host, protocol, note, account);
                try
                {
                    await session.ProbeAsync(cancellationToken).ConfigureAwait(false);
                    // The first protocol working again needs no memory.
                    if (Auto && protocol == _protocols[0])
                    {
                        // When the preferred protocol works again, any remembered fallback is
                        // dropped, so the host returns to the default order.
                        Memory.Forget(host, ProtocolFact);
                    }
                    else if (Auto && failures.Count > 0)
                    {
                        // A fallback is remembered only when a protocol worked after another one
                        // failed in this attempt. A success that came straight from memory is not
                        // written again.
                        Memory.Remember(host, ProtocolFact, new WorkingProtocol(protocol, note));
                    }
                    return session;
                }
                catch (ServerAccessException ex)
                {
                    // Only access-type failures allow the next protocol to be tried. Any other
                    // exception, including cancellation, stops the loop in the catch below.
                    session.Dispose();
                    failures.Add(ex);
                }
                catch
                {
                    session.Dispose();
                    throw;
                }
            }

            // When every protocol fails, access denied is reported first, then timeout, then
            // anything else. That puts the most actionable reason first, and the other messages
            // follow it in the order they occurred.
            ServerAccessException best = failures
                .OrderBy(f => f.Problem switch
                {
                    ServerAccessProblem.AccessDenied => 0,
                    ServerAccessProblem.Timeout => 1,
                    _ => 2
                })
                .First();
            IEnumerable<string> others = failures.Where(f => !ReferenceEquals(f, best))
                .Select(f => f.Message);
            // The combined exception keeps the chosen failure's problem and code, and sets that
            // failure as its inner exception.
            throw new ServerAccessException(
                best.Problem,
                string.Join(" ", others.Prepend(best.Message)),
                best) { Code = best.Code };
        }
    }

    private CimSession CreateSession(string host, string protocol)
    {
        // Both option types carry the same bounded timeout, so a host that does not answer fails
        // within the configured time whichever protocol is used.
        CimSessionOptions options = protocol == WsMan
            ? new WSManSessionOptions { Timeout = _options.OperationTimeout }
            : new DComSessionOptions
            {
                Timeout = _options.OperationTimeout,
                // Remote WMI and event-log queries fail at the DCOM layer unless
                // packet privacy and integrity are present on the activation call.
                PacketPrivacy = true,
                PacketIntegrity = true
            };
        // The options object is disposed once the session has been created. Nothing in this method
        // keeps a reference to it.
        using (options)
        {
            return CimSession.Create(host, options);
        }
    }

    /// <summary>
    /// The agent's account as the administrator writes it on the host; outside Windows, where
    /// there is no Windows identity, the process's user in the same DOMAIN\name form.
    /// </summary>
    public static string AgentAccount(string host) => ServerGrantScript.AccountFor(
        OperatingSystem.IsWindows() ? WindowsIdentity.GetCurrent().Name : Environment.UserDomainName + "\\" + Environment.UserName,
        host, Environment.MachineName, Environment.UserDomainName);

    // ---------------------------------------------------- mapping primitives

    /// <remarks>
    /// A datetime that is not UTC is taken as local. A date before 2000 is the
    /// "never happened" sentinel, not an instant to be shown.
    /// </remarks>
    internal static DateTimeOffset? ToOffset(object? value) => value switch
    {
        DateTime d when d.Year >= 2000 => d.Kind == DateTimeKind.Utc
            ? new DateTimeOffset(d)
            : new DateTimeOffset(DateTime.SpecifyKind(d, DateTimeKind.Local)),
        _ => null
    };

    /// <summary>
    /// Any convertible value is converted with the invariant culture. A missing property or a null
    /// value gives null rather than zero, so an absent counter stays distinguishable from a real
    /// zero.
    /// </summary>
    internal static ulong? UInt64(CimInstance instance, string name) =>
        instance.CimInstanceProperties[name]?.Value is IConvertible value
            ? Convert.ToUInt64(value, System.Globalization.CultureInfo.InvariantCulture)
            : null;

    internal static string? Text(CimInstance instance, string name) =>
        instance.CimInstanceProperties[name]?.Value?.ToString();

    private sealed record WorkingProtocol(string Protocol, string? Note);

    /// <summary>
    /// One <see cref="CimSession"/> and the reads over it.
    /// <list type="bullet">
    /// <item>Every blocking call runs on <see cref="Task.Run(System.Action)"/> and is
    /// awaited with <c>WaitAsync</c>, so a deadline or cancellation ends the wait.</item>
    /// <item>On timeout or cancellation <see cref="Abandon"/> observes the call later, and
    /// <see cref="Dispose"/> closes the session only once abandoned calls have ended.</item>
    /// <item>Per log everything is scoped: each log is read and bounded on its own.</item>
    /// <item>Results are <b>returned</b>, not cached on this session.</item>
    /// </list>
    /// </summary>
    private sealed partial class Session(
        CimWindowsServerSource source,
        CimSession session,
        string host,
        string protocol,
        string? note,
        string account) : IWindowsServerSession
    {
        /// <summary>
        /// This lock guards _disposed and _abandoned, which timed-out worker tasks and Dispose can
        /// touch from different threads.
        /// </summary>
        private readonly Lock _lock = new();
        private readonly List<Task> _abandoned = [];
        private CimSession? _taskSession;
        private bool _disposed;

        public string Protocol => protocol;

        public string? ProtocolNote => note;

        private TimeSpan Timeout => source._options.OperationTimeout;

        /// <summary>
        /// Closes the session once abandoned remote calls have ended — they share it.
        /// </summary>
        public void Dispose()
        {
            // The pending tasks are captured under the lock, but Close runs outside it. A
            // continuation running Close never holds the lock.
            Task[] pending;
            using (_lock.EnterScope())
            {
                // Repeated Dispose calls are no-ops, so the CIM session is never closed twice by
                // this method.
                if (_disposed)
                {
                    return;
                }

                _disposed = true;
                pending = [.. _abandoned.Where(t => !t.IsCompleted)];
            }
            if (pending.Length == 0)
            {
                Close();
            }
            else
            {
                // Abandoned calls still use the shared CIM session. Closing it under them would
                // break those calls, so closing waits until all of them have ended, whatever their
                // outcome.
                _ = Task.WhenAll(pending).ContinueWith(
                    _ => Close(), CancellationToken.None,
                    TaskContinuationOptions.None, TaskScheduler.Default);
            }
        }

        private void Close()
        {
            session.Dispose();
            _taskSession?.Dispose();
        }

        /// <summary>
        /// CIM reads block: the query runs on a worker and the await ends on cancellation.
        /// The still running task is then handed to <see cref="Abandon"/> so a late
        /// exception is observed rather than unobserved.
        /// </summary>
        private async Task<T> RunAsync<T>(Func<T> work, CancellationToken cancellationToken)
        {
            // Passing the token to Task.Run only prevents the work from starting. Once the work is
            // running, only WaitAsync stops the caller from waiting on it.
            Task<T> task = Task.Run(work, cancellationToken);
            try
            {
                // WaitAsync ends the wait on cancellation, but the worker may go on blocking
                // inside a CIM call.
                return await task.WaitAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!task.IsCompleted)
            {
                // Only a task that is still running is abandoned. A task that completed together
                // with the cancellation has nothing left to observe.
                Abandon(task);
                throw;
            }
        }

        private void Abandon(Task task)
        {
            // The continuation reads t.Exception so that a late fault counts as observed and is
            // not raised as an unobserved task exception.
            _ = task.ContinueWith(
                t => t.Exception,
                CancellationToken.None,
                TaskContinuationOptions.NotOnRanToCompletion
                    | TaskContinuationOptions.NotOnCanceled
                    | TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
            using (_lock.EnterScope())
            {
                // The task is recorded so that Dispose can delay closing the session until this
                // task ends.
                _abandoned.Add(task);
            }
        }

        // ---------------------------------------------------------------- facts

        public async Task ProbeAsync(CancellationToken cancellationToken) =>
            await QueryAsync(
                "root\\cimv2", "SELECT CSName FROM Win32_OperatingSystem", null,
                _ => true, cancellationToken, 1).ConfigureAwait(false);

        /// <summary>
        /// Each operation carries the session timeout together with the caller's token, so the
        /// remote call itself is also bounded.
        /// </summary>
        private CimOperationOptions Options(CancellationToken cancellationToken) => new()
        {
            Timeout = Timeout,
            CancellationToken = cancellationToken
        };

        /// <summary>
        /// A limit stops reading after that many instances. Null reads every instance the query
        /// returns.
        /// </summary>
        private Task<List<T>> QueryAsync<T>(
            string ns,
            string query,
            string? area,
            Func<CimInstance, T> map,
            CancellationToken cancellationToken,
            int? limit = null)
            => RunAsync(() =>
            {
                List<T> list = [];
                Read(ns, query, area, instance =>
                {
                    list.Add(map(instance));
                    // Returning false ends the enumeration early. For example, with a limit of 1
                    // the reader stops after the first instance.
                    return limit is null || list.Count < limit;
                }, cancellationToken);
                return list;
            }, cancellationToken);

        private void Read(
            string ns,
            string query,
            string? area,
            Func<CimInstance, bool> each,
            CancellationToken cancellationToken)
        {
            try
            {
                using CimOperationOptions options = Options(cancellationToken);
                // Each instance is disposed as soon as its callback returns, so the mapped values
                // must not keep references to the instance.
                foreach (CimInstance instance in session.QueryInstances(ns, "WQL", query, options))
                {
                    using (instance)
                    {
                        if (!each(instance))
                        {
                            return;
                        }
                    }
                }
            }
            catch (CimException ex)
            {
                // CIM failures leave this method as ServerAccessException. That is the type the
                // protocol fallback in ConnectAsync catches to try the next protocol.
                throw Describe(ex, area, protocol);
            }
            catch (UnauthorizedAccessException ex)
            {
                // 0x80070005 is the access-denied HRESULT. A managed access refusal is reported
                // exactly like a CIM access-denied error, naming the account that needs rights.
                throw ServerErrors.Describe(
                    0x80070005u, "AccessDenied", ex.Message,
                    area, host, account, protocol);
            }
        }

        /// <summary>
        /// A CIM failure becomes a <see cref="ServerAccessException"/> by its numeric error
        /// code — never by elevation state (a non-elevated agent is only one way to be
        /// refused) and never by message text (it is localised).
        /// </summary>
        private ServerAccessException Describe(
            CimException ex,
            string? area,
            string over)
        {
            // The WMI error code is preferred when the error data carries one. Otherwise only the
            // native CIM error code, passed as text, identifies the failure.
            ServerAccessException described = ServerErrors.Describe(
                ex.ErrorData?.CimInstanceProperties["error_Code"]?.Value is IConvertible raw
                    ? Convert.ToUInt32(raw, System.Globalization.CultureInfo.InvariantCulture)
                    : null,
                ex.NativeErrorCode.ToString(),
                ex.Message,
                area,
                host,
                account,
                over);
            // The exception is rebuilt with the original CimException as its inner exception,
            // keeping the described problem, message and code.
            return new ServerAccessException(described.Problem, described.Message, ex)
            {
                Code = described.Code
            };
        }

        public async Task<ServerOsInfo> GetOperatingSystemAsync(CancellationToken cancellationToken)
        {
            List<ServerOsInfo> all = await QueryAsync(
                "root\\cimv2",
                "SELECT Caption, Version, BuildNumber, LastBootUpTime, TotalVisibleMemorySize, CSName FROM Win32_OperatingSystem",
                "performance",
                i => new ServerOsInfo
                {
                    Caption = Text(i, "Caption")?.Trim(),
                    Version = Text(i, "Version"),
                    BuildNumber = Text(i, "BuildNumber"),
                    LastBootUpTime = ToOffset(i.CimInstanceProperties["LastBootUpTime"]?.Value),
                    TotalMemoryMb = UInt64(i, "TotalVisibleMemorySize") is { } kb ? kb / 1024.0 : null,
                    ComputerName = Text(i, "CSName")
                },
                cancellationToken, 1).ConfigureAwait(false);
            // A successful query that returns no operating system instance is treated as a
            // failure, not as an empty fact.
            ServerOsInfo os = all.FirstOrDefault()
                ?? throw new ServerAccessException(
                    ServerAccessProblem.Other, $"{host} returnerede intet styresystem (Win32_OperatingSystem).");

            // A best-effort second read for the logical processor count: if the query
            // fails the OS fact is still returned.
            int? processors = null;

            try
            {
                // This second query uses the same timeout as the first, but any failure here only
                // leaves the processor count null.
                List<int?> count = await QueryAsync(
                    "root\\cimv2", "SELECT NumberOfLogicalProcessors FROM Win32_ComputerSystem", "performance",
                    i => UInt64(i, "NumberOfLogicalProcessors") is { } n ? (int)n : (int?)null,
                    cancellationToken, 1).ConfigureAwait(false);
                processors = count.FirstOrDefault();
            }
            catch (ServerAccessException)
            {
                // Logical processor count is a best-effort extra fact, not a gate.
            }

            // The operating system fact is returned even when the processor count could not be
            // read.
            return os with { LogicalProcessors = processors };
        }

        /// <summary>
        /// Reads the raw processor and memory counters of one moment.
        /// </summary>
        public async Task<ServerPerformanceRaw> GetPerformanceAsync(
            DateTimeOffset now,
            CancellationToken cancellationToken)
        {
            // These are raw counter values from one moment. Turning them into rates is left to the
            // caller, which compares them with another snapshot.
            List<ProcessorCounters> processorSnapshot = await QueryAsync(
                "root\\cimv2",
                "SELECT PercentProcessorTime, Timestamp_Sys100NS FROM Win32_PerfRawData_PerfOS_Processor WHERE Name = '_Total'",
                "performance",
                i => new ProcessorCounters(
                    UInt64(i, "PercentProcessorTime"),
                    UInt64(i, "Timestamp_Sys100NS")),
                cancellationToken, 1).ConfigureAwait(false);
            ProcessorCounters? processors = processorSnapshot.FirstOrDefault();

            List<MemoryCounters> memorySnapshot = await QueryAsync(
                "root\\cimv2",
                "SELECT AvailableMBytes, PagesPersec, CommittedBytes, CommitLimit, Timestamp_PerfTime, Frequency_PerfTime FROM Win32_PerfRawData_PerfOS_Memory",
                "performance",
                i => new MemoryCounters(
                    UInt64(i, "PagesPersec"),
                    UInt64(i, "Timestamp_PerfTime"),
                    UInt64(i, "Frequency_PerfTime"),
                    UInt64(i, "AvailableMBytes"),
                    UInt64(i, "CommittedBytes"),
                    UInt64(i, "CommitLimit")),
                cancellationToken, 1).ConfigureAwait(false);
            MemoryCounters? memory = memorySnapshot.FirstOrDefault();

            // Missing both counter sets, rather than just one, is treated as a permission problem.
            // The message names the account that must join the group.
            if (processors is null && memory is null)
            {
                throw new ServerAccessException(
                    ServerAccessProblem.AccessDenied,
                    $"{host} returnerede ingen ydelsestællere: agentens konto ({account}) er sandsynligvis " +
                        "ikke medlem af Performance Monitor Users. Kør tildelingsscriptet på serveren.");
            }

            return new ServerPerformanceRaw
            {
                CapturedAt = now,
                ProcessorIdle100Ns = processors?.Idle,
                ProcessorTimestamp100Ns = processors?.Timestamp,
                Pages = memory?.Pages,
                MemoryPerfTime = memory?.PerfTime,
                MemoryPerfFrequency = memory?.PerfFrequency,
                AvailableMb = memory?.AvailableMb,
                CommittedBytes = memory?.Committed,
                CommitLimit = memory?.CommitLimit
            };
        }

        private sealed record ProcessorCounters(
            ulong? Idle,
            ulong? Timestamp);

        private sealed record MemoryCounters(
            ulong? Pages,
            ulong? PerfTime,
            ulong? PerfFrequency,
            ulong? AvailableMb,
            ulong? Committed,
            ulong? CommitLimit);

        public async Task<IReadOnlyList<ServerDisk>> GetDisksAsync(CancellationToken cancellationToken)
        {
            // Volumes carry the friendly name. When the volume view is not available the
            // read falls back to logical disks, which only carry a drive letter — and that
            // fallback is taken only for the "not available here" cases, never after a timeout.
            try
            {
                // Volumes with no name and volumes whose name starts with \\?\ (those without a
                // drive letter or mount path) are dropped before it is decided whether any volumes
                // were found.
                List<ServerDisk> volumes = (await QueryAsync(
                    "root\\cimv2",
                    "SELECT Name, Label, FileSystem, Capacity, FreeSpace FROM Win32_Volume WHERE DriveType = 3",
                    "disks",
                    v => new ServerDisk(
                        Text(v, "Name") ?? string.Empty,
                        Text(v, "Label"),
                        Text(v, "FileSystem"),
                        Bytes(UInt64(v, "Capacity")),
                        Bytes(UInt64(v, "FreeSpace"))),
                    cancellationToken).ConfigureAwait(false))
                    .Where(d => d.Volume.Length > 0
                        && !d.Volume.StartsWith(@"\\?\", StringComparison.Ordinal))
                    .ToList();
                // If no usable volume remains, the code falls through to the logical-disk query
                // instead of returning an empty list.
                if (volumes.Count > 0)
                {
                    return volumes;
                }
            }
            catch (ServerAccessException ex)
                when (ex.Problem is ServerAccessProblem.NotAvailable or ServerAccessProblem.Other)
            {
                // No volume view (or no friendly names) ⇒ logical disks below.
            }

            return await QueryAsync(
                "root\\cimv2",
                "SELECT DeviceID, VolumeName, FileSystem, Size, FreeSpace FROM Win32_LogicalDisk WHERE DriveType = 3",
                "disks",
                d => new ServerDisk(
                    (Text(d, "DeviceID") ?? "?") + @"\",
                    Text(d, "VolumeName"),
                    Text(d, "FileSystem"),
                    Bytes(UInt64(d, "Size")),
                    Bytes(UInt64(d, "FreeSpace"))),
                cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Bytes are converted to GiB by dividing by 2^30. For example, 536,870,912,000 bytes gives
        /// 500.0. A missing value gives 0.
        /// </summary>
        internal static double Bytes(ulong? bytes) => bytes is { } b ? b / 1_073_741_824.0 : 0;

        public async Task<IReadOnlyList<ServerService>> GetServicesAsync(CancellationToken cancellationToken)
        {
            List<ServerService> services;
            try
            {
                services = await QueryAsync(
                    "root\\cimv2",
                    "SELECT Name, DisplayName, State, StartMode, DelayedAutoStart, ExitCode FROM Win32_Service",
                    "services",
                    Service, cancellationToken).ConfigureAwait(false);
            }
            catch (ServerAccessException ex)
                when (ex.Problem == ServerAccessProblem.Other)
            {
                // An older Windows without the DelayedAutoStart column.
                services = await QueryAsync(
                    "root\\cimv2",
                    "SELECT Name, DisplayName, State, StartMode, ExitCode FROM Win32_Service",
                    "services",
                    Service, cancellationToken).ConfigureAwait(false);
            }

            // Every Windows host has services, so an empty list means the listing was filtered by
            // rights, not that there are no services.
            if (services.Count == 0)
            {
                throw new ServerAccessException(
                    ServerAccessProblem.AccessDenied,
                    $"{host} viste ingen tjenester: over netværket må kun administratorer liste tjenester, medmindre agentens " +
                    $"konto ({account}) har fået læseret på Service Control Manager. Kør tildelingsscriptet på serveren.");
            }

            return services;
        }

        public async Task<ServerService?> GetServiceAsync(string name, CancellationToken cancellationToken)
        {
            // The name is checked here, before it is built into the WQL query.
            ArgumentException.ThrowIfNullOrWhiteSpace(name);
            List<ServerService> services = await QueryAsync(
                "root\\cimv2", CimQueries.SingleServiceQuery(name), "services",
                Service, cancellationToken, 1).ConfigureAwait(false);
            return services.FirstOrDefault();
        }

        private static ServerService Service(CimInstance s)
        {
            string? state = Text(s, "State");
            string? startMode = Text(s, "StartMode");
            return new ServerService(
                Text(s, "Name") ?? string.Empty,
                Text(s, "DisplayName") ?? Text(s, "Name") ?? string.Empty,
                state ?? "Unknown",
                startMode ?? "Unknown",
                s.CimInstanceProperties["DelayedAutoStart"]?.Value is true,
                UInt64(s, "ExitCode") is { } code ? (int)Math.Min(code, int.MaxValue) : null);
        }

        // ----------------------------------------------------- event logs

        /// <inheritdoc/>
        /// <remarks>
        /// When enabled, and not remembered as failing for this host, the event-log service
        /// protocol is tried first. If it fails, the reason is remembered and returned as a
        /// note, and every log is read over CIM instead, keeping the newest
        /// <paramref name="max"/> records of each log so that the failure that just happened
        /// cannot age out of the window.
        /// </remarks>
        public async Task<ServerEventRead> GetEventsAsync(
            IReadOnlyDictionary<string, DateTimeOffset> since,
            int max,
            CancellationToken cancellationToken)
        {
            // max must be at least 1, because it is the number of records kept for each log.
            ArgumentNullException.ThrowIfNull(since);
            ArgumentOutOfRangeException.ThrowIfLessThan(max, 1);
            string? note = null;
            if (source._options.EventLogRpc)
            {
                // A remembered service failure skips the service attempt and becomes the note on
                // this CIM read.
                note = source.Memory.Recall<string>(host, EventLogRpcFact);
                if (note is null)
                {
                    try
                    {
                        return await ReadWithEventLogServiceAsync(since, max, cancellationToken)
                            .ConfigureAwait(false);
                    }
                    catch (UnauthorizedAccessException denied)
                    {
                        // Access denied is reported straight away rather than falling back to CIM,
                        // since CIM would need the same rights.
                        throw ServerErrors.Describe(
                            0x80070005u, "AccessDenied", denied.Message,
                            "events", host, account, protocol);
                    }
                    catch (Exception protocolFailure)
                        when (protocolFailure is EventLogException or PlatformNotSupportedException)
                    {
                        // Only a protocol failure is remembered for the host, so later reads go
                        // straight to CIM and do not pay for the failing attempt again.
                        note = $"Hændelsesloggens egen protokol (RPC) virkede ikke " +
                            $"({protocolFailure.Message.Trim()}); loggen læses over CIM i stedet, " +
                            "hvilket er langsommere.";
                        source.Memory.Remember(host, EventLogRpcFact, note);
                    }
                }
            }

            List<EventEntry> entries = [];
            List<string> truncated = [];
            foreach (string log in ServerEventAnalysis.Logs)
            {
                // Each log reads from its own start point. A log with no entry of its own falls
                // back to a shared default.
                DateTimeOffset from = Since(since, log);
                var (kept, tooMany) = await RunAsync(() =>
                {
                    // The `max` NEWEST records of the window, in bounded memory: a log
                    // that outgrew the cap is exactly the one whose newest events must not
                    // be displaced by whatever the query happened to return first.
                    PriorityQueue<EventEntry, (DateTimeOffset At, long Id)> kept = new();
                    int seen = 0;
                    Read("root\\cimv2", CimQueries.EventQuery(log, from), "events", e =>
                    {
                        string logfile = Text(e, "Logfile") ?? log;
                        string sourceName = Text(e, "SourceName") ?? string.Empty;

                        EventEntry entry = new(
                            logfile,
                            sourceName,
                            (long)(UInt64(e, "EventCode") ?? 0),
                            Level: 2,
                            ToOffset(e.CimInstanceProperties["TimeGenerated"]?.Value) ?? from,
                            Text(e, "Message"),
                            UInt64(e, "RecordNumber") is { } rnum ? (long)rnum : null);
                        // Records are ordered by time, and a record without a number gets 0, so
                        // records sharing a timestamp still have a stable order.
                        var key = (entry.At, entry.RecordId ?? 0);
                        // seen counts every record the query returned, not just the kept ones.
                        // That count is what marks a log as truncated.
                        seen++;
                        if (kept.Count < max)
                        {
                            kept.Enqueue(entry, key);
                        }
                        else if (kept.TryPeek(out _, out var oldest) && key.CompareTo(oldest) > 0)
                        {
                            // Newer than that log's oldest kept record: displace it.
                            kept.EnqueueDequeue(entry, key);
                        }
                        return true;
                    }, cancellationToken);
                    // The kept records leave the queue unordered. Ordered puts the combined result
                    // into time order later.
                    return (kept.UnorderedItems.Select(i => i.Element).ToList(), seen > max);
                }, cancellationToken).ConfigureAwait(false);
                entries.AddRange(kept);
                if (tooMany)
                {
                    truncated.Add(log);
                }
            }

            // The note carries the remembered or new reason why the event-log service was not
            // used.
            return new ServerEventRead(Ordered(entries), "CIM (Win32_NTLogEvent)", truncated.Count > 0,
                note, truncated);
        }

        /// <summary>
        /// A log missing from the dictionary starts at the earliest start given for any other log.
        /// With an empty dictionary it starts at the recent window measured back from now in UTC,
        /// which uses the system clock rather than the injected TimeProvider.
        /// </summary>
        private static DateTimeOffset Since(
            IReadOnlyDictionary<string, DateTimeOffset> since,
            string log) =>
            since.TryGetValue(log, out DateTimeOffset value)
                ? value
                : (since.Count > 0 ? since.Values.Min() : DateTimeOffset.UtcNow - ServerEventAnalysis.RecentWindow);

        /// <summary>
        /// The result is sorted by time, then by log name ordinally, then by record number, so the
        /// order is the same from either reader.
        /// </summary>
        private static List<EventEntry> Ordered(IEnumerable<EventEntry> entries) =>
            [.. entries.OrderBy(e => e.At).ThenBy(e => e.Log, StringComparer.Ordinal)
                .ThenBy(e => e.RecordId)];

        private async Task<ServerEventRead> ReadWithEventLogServiceAsync(
            IReadOnlyDictionary<string, DateTimeOffset> since,
            int max,
            CancellationToken cancellationToken)
        {
            // One deadline bounds the read of all logs; cancellation cancels the event-log
            // session's current operations.
            CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The linked source stops the read either at the deadline or on the caller's
            // cancellation.
            deadline.CancelAfter(source.EventReadTimeout);
            CancellationToken token = deadline.Token;
            Task<ServerEventRead> read = Task.Run(
                () => ReadWithEventLogService(since, max, token), token);

            try
            {
                // A cancelled event-log session may surface as EventLogException rather than
                // OperationCanceledException, which is why both types are matched below.
                return await read.WaitAsync(token).ConfigureAwait(false);
            }
            catch (Exception ex) when ((ex is OperationCanceledException or EventLogException)
                                      && token.IsCancellationRequested
                                      && !cancellationToken.IsCancellationRequested)
            {
                // One deadline for the connection set (as for CIM), turned into the same
                // «stopped answering» reason the analysis states.
                throw ServerErrors.Describe(
                    262_148, "Timeout", string.Empty, "events", host, account,
                    "hændelsesloggens protokol (RPC) inden for " +
                    $"{source.EventReadTimeout.TotalSeconds.ToString("0", System.Globalization.CultureInfo.InvariantCulture)} sekunder");
            }
            finally
            {
                // A read still running keeps its token source until it ends, and is
                // observed through Abandon.
                if (read.IsCompleted)
                {
                    // The token source is disposed only after the read has finished, because the
                    // running read still holds its token.
                    deadline.Dispose();
                }
                else
                {
                    // A read that is still running disposes the token source when it finishes and
                    // is handed to Abandon. Its exceptions are therefore observed, and closing the
                    // CIM session waits for it.
                    _ = read.ContinueWith(
                        _ => deadline.Dispose(),
                        CancellationToken.None,
                        TaskContinuationOptions.ExecuteSynchronously,
                        TaskScheduler.Default);
                    Abandon(read);
                }
            }
        }

        /// <summary>
        /// Reads each log through the event-log service, from the window's XPath query,
        /// up to <paramref name="max"/> records per log.
        /// </summary>
        private ServerEventRead ReadWithEventLogService(
            IReadOnlyDictionary<string, DateTimeOffset> since,
            int max,
            CancellationToken cancellationToken)
        {
            using EventLogSession logSession = protocol == "lokal"
                ? new EventLogSession()
                : new EventLogSession(host);
            using CancellationTokenRegistration registration =
                cancellationToken.Register(logSession.CancelCurrentOperations);
            List<EventEntry> entries = [];
            List<string> truncated = [];
            foreach (string log in ServerEventAnalysis.Logs)
            {
                // Cancellation is checked between logs, so an expired deadline does not start
                // opening the next log.
                cancellationToken.ThrowIfCancellationRequested();
                DateTimeOffset from = Since(since, log);
                using EventLogReader reader = new(new EventLogQuery(
                    log, PathType.LogName, CimQueries.EventXPath(from))
                {
                    Session = logSession,
                    ReverseDirection = true
                });

                // Records stay open until the log is done; of the records sharing a source
                // and event id, only the first one read (the newest) gets its description
                // formatted.
                Dictionary<(string Source, int Id), EventRecord> recordsByMetadata = [];
                List<(EventRecord Record, EventEntry Entry)> records = [];
                try
                {
                    int seen = 0;
                    // Reading stops at max + 1 records. The extra record is only used to detect
                    // truncation and is disposed at once.
                    for (EventRecord record = reader.ReadEvent();
                        record is not null;)
                    {
                        // The query runs newest first, so the first max records it returns are the
                        // newest of the window.
                        if (++seen > max)
                        {
                            record.Dispose();
                            truncated.Add(log);
                            break;
                        }
                        EventEntry entry = new(
                            log,
                            record.ProviderName ?? string.Empty,
                            record.Id,
                            record.Level ?? 2,
                            record.TimeCreated is { } created
                                ? new DateTimeOffset(created.ToUniversalTime(), TimeSpan.Zero)
                                : from,
                            null,
                            record.RecordId);
                        records.Add((record, entry));

                        // A later (older) record with the same source and id does not replace the
                        // earlier one, so only the newest of each group is formatted.
                        recordsByMetadata.TryAdd((entry.Source, record.Id), record);
                        cancellationToken.ThrowIfCancellationRequested();
                        record = reader.ReadEvent();
                    }
                    foreach (var (record, entry) in records)
                    {
                        string? message = null;
                        if (recordsByMetadata.TryGetValue((entry.Source, record.Id), out EventRecord? current)
                            && ReferenceEquals(current, record))
                        {
                            cancellationToken.ThrowIfCancellationRequested();
                            try
                            {
                                // Formatting a description is a separate remote lookup for each
                                // record, which is why it is limited to one record per source and
                                // id.
                                message = record.FormatDescription();
                            }
                            catch (EventLogException)
                            {
                                // A description that cannot be formatted leaves the message null
                                // instead of failing the read of the whole log.
                                message = null;
                            }
                        }
                        entries.Add(entry with { Message = message });
                    }
                }
                finally
                {
                    // Every record kept for this log is disposed here, even when formatting or
                    // cancellation ended the loop early.
                    foreach (var (record, _) in records)
                    {
                        record.Dispose();
                    }
                }
            }

            return new ServerEventRead(
                Ordered(entries),
                "Event Log (RPC)",
                truncated.Count > 0,
                null,
                truncated);
        }

        // -------------------------------------------------------------- tasks

        public async Task<ServerTaskRead> GetTasksAsync(
            Func<string, bool> watch,
            int maxWatched,
            TimeSpan budget,
            CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(watch);

            // Task states come from one MSFT_ScheduledTask query; the run facts of each
            // watched task are then read one task at a time while the budget lasts.
            List<ServerTask> all = await QueryAsync(
                "root\\Microsoft\\Windows\\TaskScheduler", "SELECT TaskName, TaskPath, State FROM MSFT_ScheduledTask", "tasks",
                t => new ServerTask
                {
                    Path = Text(t, "TaskPath") ?? "\\",
                    Name = Text(t, "TaskName") ?? string.Empty,
                    State = UInt64(t, "State") is { } s
                        ? s switch { 1 => "Disabled", 2 => "Queued", 3 => "Ready", 4 => "Running", _ => "Unknown" }
                        : "Unknown"
                }, cancellationToken).ConfigureAwait(false);
            // The watch filter receives each task's full name. The whole list is still counted in
            // the result as the total number of tasks.
            List<ServerTask> watched = [.. all.Where(t => watch(t.FullName))];
            List<string> notes = [];
            // Only the first maxWatched tasks, in query order, are read in detail. The note
            // reports how many matched.
            if (watched.Count > maxWatched)
            {
                notes.Add($"Kun de første {maxWatched} af {watched.Count} opgaver overvåges.");
            }

            // A task whose turn comes after the budget is spent keeps what the
            // folder-level read saw (its state) and is read at the next collection.
            long started = source._time.GetTimestamp();
            List<ServerTask> results = [];
            int unread = 0;
            foreach (ServerTask task in watched.Take(maxWatched))
            {
                // The budget is measured with the injected TimeProvider from the start of the
                // detail reads. Once it is used up, the remaining tasks keep only their state.
                if (source._time.GetElapsedTime(started) >= budget)
                {
                    results.Add(task);
                    unread++;
                }
                else
                {
                    results.Add(await GetInfoAsync(session, protocol, task, cancellationToken).ConfigureAwait(false));
                }
            }

            if (unread > 0)
            {
                notes.Add(
                    $"Seneste kørsel blev ikke læst for {unread} af {results.Count} opgaver: tiden til opgaverne " +
                    $"({budget.TotalSeconds.ToString("0", System.Globalization.CultureInfo.InvariantCulture)} sekunder) var brugt. De læses ved næste indsamling.");
            }

            // When there are several notes, they are joined into one string. With none, the note
            // is null.
            return new ServerTaskRead(results, all.Count, notes.Count == 0 ? null : string.Join(" ", notes));
        }

        private Task<ServerTask> GetInfoAsync(
            CimSession over,
            string overProtocol,
            ServerTask task,
            CancellationToken cancellationToken)
            => RunAsync(() =>
            {
                // Access and timeout problems explain the gap; the task keeps its
                // firsthand fact when the cmdlet returns nothing.
                try
                {
                    using CimMethodParametersCollection parameters = new()
                    {
                        CimMethodParameter.Create(
                            "TaskName", task.Name, CimType.String, CimFlags.In),
                        CimMethodParameter.Create(
                            "TaskPath", task.Path, CimType.String, CimFlags.In)
                    };
                    using CimOperationOptions options = Options(cancellationToken);
                    using CimMethodResult result = over.InvokeMethod(
                        "root\\Microsoft\\Windows\\TaskScheduler", "PS_ScheduledTask", "GetInfoByName",
                        parameters, options);
                    using CimInstance? info = result.OutParameters["cmdletOutput"]?.Value
                        as CimInstance;
                    // When the method returns no output, the task keeps the state from the folder
                    // listing.
                    if (info is null)
                    {
                        return task;
                    }

                    return (task with
                    {
                        LastRunTime = ToOffset(info.CimInstanceProperties["LastRunTime"]?.Value)
                    }) with
                    {
                        LastTaskResult = UInt64(info, "LastTaskResult") is { } r ? (uint)r : null,
                        NextRunTime = ToOffset(info.CimInstanceProperties["NextRunTime"]?.Value),
                        MissedRuns = (int)(UInt64(info, "NumberOfMissedRuns") ?? 0)
                    };
                }
                catch (CimException ex)
                {
                    throw Describe(ex, "tasks", overProtocol);
                }
                catch (UnauthorizedAccessException ex)
                {
                    throw ServerErrors.Describe(
                        0x80070005u, "AccessDenied", ex.Message,
                        "tasks", host, account, overProtocol);
                }
            }, cancellationToken);
    }
}
