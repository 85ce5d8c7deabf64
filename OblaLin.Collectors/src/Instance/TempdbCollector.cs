/*
 * Measures tempdb pressure with up to four queries per run: the composition of the space, the five
 * heaviest user sessions, the oldest active snapshot transaction and, only when the version store
 * reaches half its threshold, the databases that generate the most versions. Page counts become
 * megabytes by multiplying by 0.0078125, which is 8/1024. The generator result is cached through
 * the previous snapshot: it is reused while younger than GeneratorsInterval and fetched again
 * otherwise. A failed fetch falls back to the previous values. The assembled snapshot is passed,
 * together with the previous one, to TempdbAnalysis.Advance, and its result is returned.
 */
using System.Data.Common;
using OblaLin.Core.Data;
using OblaLin.Core.Instances;

namespace OblaLin.Collectors.Instance;

/// <summary>
///     Tempdb-pres: pladsens sammensætning (version store, bruger- og interne objekter) summeret over
///     tempdb's datafiler — sidetal gange 8 KB giver MB. Dertil de fem brugersessioner med størst
///     tempdb-forbrug (<c>sys.dm_db_session_space_usage</c> + <c>sys.dm_db_task_space_usage</c> med
///     <c>sys.dm_exec_sessions</c> for kontekst) og den ældste aktive snapshot-transaktion
///     (<c>sys.dm_tran_active_snapshot_database_transactions</c>).
///     Når version store når halvdelen af tærsklen, læses de databaser der genererer flest versioner
///     (<c>sys.dm_tran_top_version_generators</c>). Den forespørgsel er dyr og køres højst én gang pr.
///     <see cref="GeneratorsInterval"/>; ellers genbruges forrige måling.
/// </summary>
public sealed class TempdbCollector : Collector<TempdbSnapshot>
{
    /// <summary>
    /// Version store size in MB. Generators are read once the version store reaches half of this
    /// value, so the default of 1024 starts them at 512 MB.
    /// </summary>
    private readonly int versionStoreThresholdMb;
    /// <summary>
    /// This value is only carried into each snapshot; none of the code here makes a decision on it.
    /// </summary>
    private readonly int sessionThresholdMb;

    /// <summary>Hvor ofte den dyre forespørgsel på version store-generatorerne højst udføres.</summary>
    public static readonly TimeSpan GeneratorsInterval = TimeSpan.FromHours(1);

    /// <summary>
    /// Page counts are summed over all rows of tempdb's file space usage. Size counts data files
    /// only (type 0). CanGrow is 1 when any data file has growth enabled and has not reached a set
    /// maximum. The performance counter gives the version store size in KB when it is present.
    /// </summary>
    internal const string SpaceSql =
        "SELECT SUM(CAST(u.unallocated_extent_page_count AS bigint)), SUM(CAST(u.version_store_reserved_page_count AS bigint)),\n" +
        "       SUM(CAST(u.user_object_reserved_page_count AS bigint)), SUM(CAST(u.internal_object_reserved_page_count AS bigint)),\n" +
        "       (SELECT SUM(CAST(f.size AS bigint)) FROM tempdb.sys.database_files f WHERE f.type = 0),\n" +
        "       (SELECT MAX(CASE WHEN f.growth > 0 AND (f.max_size = -1 OR f.size < f.max_size) THEN 1 ELSE 0 END) FROM tempdb.sys.database_files f WHERE f.type = 0),\n" +
        "       (SELECT MAX(CAST(p.cntr_value AS bigint)) FROM sys.dm_os_performance_counters p\n" +
        "        WHERE p.counter_name = N'Version Store Size (KB)' AND p.object_name LIKE N'%Transactions%')\n" +
        "FROM tempdb.sys.dm_db_file_space_usage u";

    /// <summary>
    /// Session-level and task-level allocation counts are combined with UNION ALL and summed per
    /// session as allocated minus deallocated pages, so pages still held by running tasks count
    /// too. Only user sessions with a positive net count qualify. Login time is shifted from
    /// server-local time to UTC by the minute offset.
    /// </summary>
    internal const string SessionsSql =
        "SELECT TOP 5 u.session_id, DATEADD(minute, DATEDIFF(minute, GETDATE(), GETUTCDATE()), s.login_time), u.pages, s.login_name, s.program_name, s.host_name, s.status\n" +
        "FROM (SELECT a.session_id, SUM(a.uo_alloc - a.uo_dealloc + a.io_alloc - a.io_dealloc) AS pages\n" +
        "      FROM (SELECT session_id, CAST(user_objects_alloc_page_count AS bigint) AS uo_alloc, CAST(user_objects_dealloc_page_count AS bigint) AS uo_dealloc,\n" +
        "                   CAST(internal_objects_alloc_page_count AS bigint) AS io_alloc, CAST(internal_objects_dealloc_page_count AS bigint) AS io_dealloc\n" +
        "            FROM sys.dm_db_session_space_usage\n" +
        "            UNION ALL\n" +
        "            SELECT session_id, CAST(user_objects_alloc_page_count AS bigint), CAST(user_objects_dealloc_page_count AS bigint),\n" +
        "                   CAST(internal_objects_alloc_page_count AS bigint), CAST(internal_objects_dealloc_page_count AS bigint)\n" +
        "            FROM sys.dm_db_task_space_usage) a\n" +
        "      GROUP BY a.session_id) u\n" +
        "JOIN sys.dm_exec_sessions s ON s.session_id = u.session_id\n" +
        "WHERE s.is_user_process = 1 AND u.pages > 0\n" +
        "ORDER BY u.pages DESC";

    internal const string OldestSnapshotSql =
        "SELECT TOP 1 t.session_id, t.elapsed_time_seconds, s.login_name, s.program_name\n" +
        "FROM sys.dm_tran_active_snapshot_database_transactions t\n" +
        "LEFT JOIN sys.dm_exec_sessions s ON s.session_id = t.session_id\n" +
        "ORDER BY t.elapsed_time_seconds DESC";

    internal const string GeneratorsSql =
        "SELECT TOP 10 DB_NAME(database_id), SUM(CAST(aggregated_record_length_in_bytes AS bigint))\n" +
        "FROM sys.dm_tran_top_version_generators\n" +
        "GROUP BY database_id\n" +
        "ORDER BY SUM(CAST(aggregated_record_length_in_bytes AS bigint)) DESC";

    public TempdbCollector(int versionStoreMegabytes = 1024, int sessionMegabytes = 1024)
    {
        versionStoreThresholdMb = versionStoreMegabytes;
        sessionThresholdMb = sessionMegabytes;
    }

    public override string Name => "tempdb";
    public override TimeSpan DefaultInterval => TimeSpan.FromMinutes(5);
    public override IReadOnlyCollection<Capability> RequiredCapabilities => [Capability.ViewServerStatePermission];

    protected override async Task<TempdbSnapshot> CollectAsync(CollectorContext context, TempdbSnapshot? previous)
    {
        var ct = context.CancellationToken;
        var connection = context.Connection;

        var space = (await Db.QueryAsync(connection, SpaceSql, r => (
            Unallocated: r.NullableLong(0) ?? 0,
            VersionStore: r.NullableLong(1) ?? 0,
            UserObjects: r.NullableLong(2) ?? 0,
            InternalObjects: r.NullableLong(3) ?? 0,
            SizePages: r.NullableLong(4) ?? 0,
            CanGrow: (r.NullableInt(5) ?? 1) == 1,
            VersionStoreCounterKb: r.NullableLong(6)), ct))[0];

        var sessions = await Db.QueryAsync(connection, SessionsSql, r => new TempdbSession(
            r.Int(0),
            new DateTimeOffset(DateTime.SpecifyKind(r.DateTime(1), DateTimeKind.Utc)),
            r.Long(2) * 0.0078125,
            r.NullableString(3),
            r.NullableString(4),
            r.NullableString(5),
            r.NullableString(6)), ct);

        var oldest = (await Db.QueryAsync(connection, OldestSnapshotSql,
            r => new SnapshotTransaction(r.Int(0), r.NullableLong(1) ?? 0, r.NullableString(2), r.NullableString(3)),
            ct)).FirstOrDefault();

        // The counter is preferred. Without it, reserved version store pages are converted
        // instead: 65536 pages give 512 MB, the same as a counter value of 524288 KB.
        double versionStoreMb = space.VersionStoreCounterKb is { } kb ? kb / 1024.0 : space.VersionStore * 0.0078125;
        IReadOnlyList<VersionGenerator> generators = Array.Empty<VersionGenerator>();
        DateTimeOffset? generatorsAt = null;
        // The threshold is halved in floating point, so a threshold of 1025 triggers at 512.5 MB.
        // Below that, generators stay empty and their time stays null, so a later crossing queries
        // at once.
        if (versionStoreMb >= versionStoreThresholdMb / 2.0)
        {
            // The previous result is reused only when its generator time is younger than
            // GeneratorsInterval, e.g. measured 40 minutes ago with a one-hour interval.
            if (previous?.VersionGeneratorsAt is { } at && context.Now - at < GeneratorsInterval)
            {
                generators = previous.VersionGenerators;
                generatorsAt = at;
            }
            else
            {
                try
                {
                    generators = await Db.QueryAsync(connection, GeneratorsSql,
                        r => new VersionGenerator(r.NullableString(0) ?? "?", (r.NullableLong(1) ?? 0) / 1024.0 / 1024.0), ct);
                    generatorsAt = context.Now;
                }
                catch (DbException)
                {
                    // Fejler den dyre forespørgsel, bruges forrige måling af generatorerne.
                    generators = previous?.VersionGenerators ?? Array.Empty<VersionGenerator>();
                    // At this point the previous time is either null or older than the interval,
                    // so the next collection tries the query again.
                    generatorsAt = previous?.VersionGeneratorsAt;
                }
            }
        }

        var snapshot = new TempdbSnapshot
        {
            CapturedAt = context.Now,
            SizeMegabytes = space.SizePages * 0.0078125,
            FreeMegabytes = space.Unallocated * 0.0078125,
            VersionStoreMegabytes = versionStoreMb,
            UserObjectsMegabytes = space.UserObjects * 0.0078125,
            InternalObjectsMegabytes = space.InternalObjects * 0.0078125,
            CanGrow = space.CanGrow,
            TopSessions = sessions,
            OldestSnapshotTransaction = oldest,
            VersionGenerators = generators,
            VersionGeneratorsAt = generatorsAt,
            VersionStoreThresholdMegabytes = versionStoreThresholdMb,
            SessionThresholdMegabytes = sessionThresholdMb
        };
        // The method returns the result of TempdbAnalysis.Advance applied to the previous and the
        // new snapshot, not the snapshot built above as it stands.
        return TempdbAnalysis.Advance(previous, snapshot);
    }
}
