using OblaLin.Core.Data;
using OblaLin.Core.Instances;

namespace OblaLin.Collectors.Performance;

// Per-minute CPU utilization from the scheduler-monitor ring buffer — the latest 60 samples per run.
public sealed class CpuCollector : Collector<CpuUtilization>
{
    /// <summary>
    /// TOP (60) together with DESC keeps the newest 60 minutes. The LIKE filter skips ring-buffer
    /// records that carry no SystemHealth element, because those have no utilization values to
    /// read.
    /// </summary>
    internal const string Sql = """
        DECLARE @now_ticks bigint;
        SELECT @now_ticks = ms_ticks FROM sys.dm_os_sys_info;
        SELECT TOP (60)
            DATEADD(second, CAST((rb.[timestamp] - @now_ticks) / 1000 AS int), GETUTCDATE()),
            rb.record.value('(./Record/SchedulerMonitorEvent/SystemHealth/ProcessUtilization)[1]', 'int'),
            rb.record.value('(./Record/SchedulerMonitorEvent/SystemHealth/SystemIdle)[1]', 'int')
        FROM (
            SELECT [timestamp], CONVERT(xml, record) AS record
            FROM sys.dm_os_ring_buffers
            WHERE ring_buffer_type = N'RING_BUFFER_SCHEDULER_MONITOR' AND record LIKE N'%<SystemHealth>%'
        ) rb
        ORDER BY rb.[timestamp] DESC
        """;

    /// <summary>
    /// Only run for major version 14 and above; older servers take the literal "Windows" instead.
    /// </summary>
    internal const string HostPlatformSql = "SELECT host_platform FROM sys.dm_os_host_info";

    public override string Name => "cpu";
    public override TimeSpan DefaultInterval => TimeSpan.FromMinutes(5);
    /// <summary>
    /// Declares that the instance must have the DynamicManagementViews capability before this collector
    /// runs.
    /// </summary>
    public override IReadOnlyCollection<Capability> RequiredCapabilities => [Capability.DynamicManagementViews];

    /// <summary>
    /// Reads the latest 60 samples: the SQL Server process's CPU percentage and the system idle percentage,
    /// each stamped with its minute.
    /// </summary>
    protected override async Task<CpuUtilization?> CollectAsync(CollectorContext context, CpuUtilization? previous)
    {
        // Column 0 is the UTC time of the sample. Columns 1 and 2 are process and idle
        // percentages; the remainder, 100 - process - idle, is CPU used by other processes.
        List<CpuSample> samples = await Db.QueryAsync(
            context.Connection,
            Sql,
            // ring buffer timestamps are ms since boot in the instance's clock; sys.dm_os_sys_info.ms_ticks
            // supplies "now" in that clock, mapping each sample onto the SQL Server machine's UTC clock
            r => new CpuSample(
                ToMinute(r.DateTime(0)),
                r.Int(1),
                r.Int(2)),
            context.CancellationToken).ConfigureAwait(false);
        // Reverses the list in place; an empty list stays empty.
        samples.Reverse(); // query filters to the latest 60 (DESC); domain wants oldest-first

        // sys.dm_os_host_info exists from SQL Server 2017 (major version 14); older versions run only on Windows.
        string? hostPlatform = context.Instance.Version.Major >= 14
            ? (await Db.QueryAsync(context.Connection, HostPlatformSql, r => r.NullableString(0), context.CancellationToken).ConfigureAwait(false)).FirstOrDefault()
            : "Windows";

        // CapturedAt is the caller's clock, while each sample's time comes from the server's
        // clock.
        return new CpuUtilization
        {
            CapturedAt = context.Now,
            Samples = samples,
            HostPlatform = hostPlatform,
        };
    }

    // Rounds a UTC timestamp to the nearest whole minute: 30 seconds or more rounds up, less rounds down.
    internal static DateTimeOffset ToMinute(DateTime utc)
    {
        // Sub-second parts are dropped here. The result is always Kind Utc whatever the input Kind
        // was, so the input must already be UTC.
        DateTime floor = new(utc.Year, utc.Month, utc.Day, utc.Hour, utc.Minute, 0, DateTimeKind.Utc);
        // For example, 10:14:29 becomes 10:14 and 10:14:30 becomes 10:15. Two samples can round to
        // the same minute.
        return new DateTimeOffset(utc.Second >= 30 ? floor.AddMinutes(1) : floor);
    }
}

// File I/O per database file from sys.dm_io_virtual_file_stats. Cumulative DMV, delta via FileIoDelta.Compute.
public sealed class FileIoCollector : Collector<CumulativeSample<FileIoSnapshot, FileIoDelta>>
{
    /// <summary>
    /// The eleventh column is a NULL placeholder so that MapFile reads the same ordinals from both
    /// queries.
    /// </summary>
    internal const string Sql = """
        SELECT DB_NAME(vfs.database_id), vfs.file_id, mf.type_desc, mf.physical_name,
               vfs.num_of_reads, vfs.num_of_bytes_read, vfs.io_stall_read_ms,
               vfs.num_of_writes, vfs.num_of_bytes_written, vfs.io_stall_write_ms,
               CAST(NULL AS nvarchar(260))
        FROM sys.dm_io_virtual_file_stats(NULL, NULL) vfs
        JOIN sys.master_files mf ON mf.database_id = vfs.database_id AND mf.file_id = vfs.file_id
        WHERE mf.type_desc IN (N'ROWS', N'LOG')
        """;

    // Per-file volume paths via sys.dm_os_volume_stats. OUTER APPLY: a file without volume stats
    // yields a NULL volume, falling back to the volume derived from the physical name.
    internal const string SqlWithVolumes = """
        SELECT DB_NAME(vfs.database_id), vfs.file_id, mf.type_desc, mf.physical_name,
               vfs.num_of_reads, vfs.num_of_bytes_read, vfs.io_stall_read_ms,
               vfs.num_of_writes, vfs.num_of_bytes_written, vfs.io_stall_write_ms,
               vs.volume_mount_point
        FROM sys.dm_io_virtual_file_stats(NULL, NULL) vfs
        JOIN sys.master_files mf ON mf.database_id = vfs.database_id AND mf.file_id = vfs.file_id
        OUTER APPLY sys.dm_os_volume_stats(vfs.database_id, vfs.file_id) vs
        WHERE mf.type_desc IN (N'ROWS', N'LOG')
        """;

    public override string Name => "file-io";
    public override TimeSpan DefaultInterval => TimeSpan.FromMinutes(5);
    public override IReadOnlyCollection<Capability> RequiredCapabilities => [Capability.DynamicManagementViews];

    protected override async Task<CumulativeSample<FileIoSnapshot, FileIoDelta>?> CollectAsync(CollectorContext context, CumulativeSample<FileIoSnapshot, FileIoDelta>? previous)
    {
        CancellationToken ct = context.CancellationToken;
        // The start time is stored with each snapshot so the delta step can tell when a restart
        // has reset the cumulative counters.
        DateTime startTime = await Db.StartTimeAsync(context.Connection, context.Instance.Version, ct).ConfigureAwait(false);
        // sys.dm_os_volume_stats is used only when the instance reports the VolumeStats
        // capability.
        string sql = context.Capabilities.Has(Capability.VolumeStats) ? SqlWithVolumes : Sql;
        List<FileIoStat> files = await Db.QueryAsync(context.Connection, sql, MapFile, ct).ConfigureAwait(false);
        FileIoSnapshot snapshot = new() { CapturedAt = context.Now, SqlServerStartTime = startTime, Files = files };
        // The delta is computed against the previous snapshot; on the first run the previous value
        // passed in is null.
        return new CumulativeSample<FileIoSnapshot, FileIoDelta>(snapshot, FileIoDelta.Compute(previous?.Snapshot, snapshot));
    }

    static FileIoStat MapFile(Row r)
    {
        // Read once and reused, both for the stored name and for the volume fallback.
        string physicalName = r.String(3);
        // Both NULL and an empty mount point fall back to deriving the volume from the physical
        // name.
        string? volume = r.NullableString(10);
        return new FileIoStat
        {
            DatabaseName = r.NullableString(0) ?? "?",
            FileId = r.Int(1),
            FileType = r.String(2),
            PhysicalName = physicalName,
            Reads = r.Long(4),
            BytesRead = r.Long(5),
            ReadStallMs = r.Long(6),
            Writes = r.Long(7),
            BytesWritten = r.Long(8),
            WriteStallMs = r.Long(9),
            Volume = volume is { Length: > 0 } ? volume : DiskVolumes.FromPhysicalName(physicalName),
        };
    }
}

// Memory grants, page life expectancy, connections, blocking and batch/compilation counters.
public sealed class PerformanceCounterCollector : Collector<CumulativeSample<PerformanceCounterSnapshot, PerformanceCounterRates>>
{
    // Reads the counters from sys.dm_os_performance_counters, or from master.dbo.sysperfinfo where the DMV is absent.
    internal static string BuildSql(bool dmv)
        => "SELECT RTRIM(object_name), RTRIM(counter_name), CAST(cntr_value AS bigint)\n"
         + "FROM " + (dmv ? "sys.dm_os_performance_counters" : "master.dbo.sysperfinfo") + "\n"
         + "WHERE (object_name LIKE N'%Memory Manager%' AND counter_name IN (N'Memory Grants Pending', N'Memory Grants Outstanding'))\n"
         + "   OR (object_name LIKE N'%Buffer Manager%' AND counter_name = N'Page life expectancy')\n"
         + "   OR (object_name LIKE N'%General Statistics%' AND counter_name IN (N'User Connections', N'Processes blocked'))\n"
         + "   OR (object_name LIKE N'%SQL Statistics%' AND counter_name IN (N'Batch Requests/sec', N'SQL Compilations/sec', N'SQL Re-Compilations/sec'))";

    /// <summary>
    /// No capabilities are required, because the SQL falls back to sysperfinfo on servers older
    /// than 2005.
    /// </summary>
    public override string Name => "performance-counters";
    public override TimeSpan DefaultInterval => TimeSpan.FromMinutes(5);

    protected override async Task<CumulativeSample<PerformanceCounterSnapshot, PerformanceCounterRates>?> CollectAsync(CollectorContext context, CumulativeSample<PerformanceCounterSnapshot, PerformanceCounterRates>? previous)
    {
        SqlServerVersion version = context.Instance.Version;
        CancellationToken ct = context.CancellationToken;
        // As with file I/O, the start time lets the rate step detect a restart, which resets the
        // "/sec" counters to zero.
        DateTime startTime = await Db.StartTimeAsync(context.Connection, version, ct).ConfigureAwait(false);
        // sys.dm_os_performance_counters on every version with the DMV (2005+). Below that
        // (2000) read master.dbo.sysperfinfo.
        List<(string Name, long Value)> counters = await Db.QueryAsync(context.Connection, BuildSql(version.Major >= 9), r => (r.String(1), r.Long(2)), ct).ConfigureAwait(false);

        // Names are matched ignoring case, and the first match wins when several object instances
        // report the same counter. A missing counter becomes null instead of zero.
        long? Get(string name) => counters.Where(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase)).Select(r => (long?)r.Value).FirstOrDefault();

        PerformanceCounterSnapshot snapshot = new()
        {
            CapturedAt = context.Now,
            SqlServerStartTime = startTime,
            MemoryGrantsPending = Get("Memory Grants Pending"),
            MemoryGrantsOutstanding = Get("Memory Grants Outstanding"),
            PageLifeExpectancySeconds = Get("Page life expectancy"),
            UserConnections = Get("User Connections"),
            ProcessesBlocked = Get("Processes blocked"),
            BatchRequests = Get("Batch Requests/sec"),
            SqlCompilations = Get("SQL Compilations/sec"),
            SqlRecompilations = Get("SQL Re-Compilations/sec"),
        };
        // The "/sec" counters hold cumulative totals here; rates come from comparing them with the
        // previous snapshot.
        return new CumulativeSample<PerformanceCounterSnapshot, PerformanceCounterRates>(snapshot, PerformanceCounterRates.Compute(previous?.Snapshot, snapshot));
    }
}
