/*
 * Gathers per-database settings, backup and integrity-check dates, file layout, virtual log file
 * counts and Query Store status from a SQL Server instance into a DatabaseSnapshot. CollectAsync
 * picks its catalog queries by major version: 9 and above use the sys views, while older servers
 * use the master and msdb compatibility tables. Both database queries return the same column
 * order, so Map2000 can reuse Map2005, and both file queries feed MapFile. After the database list
 * is filtered through the context, dates are shifted from server local time to UTC with one offset
 * queried per run. Files are attached to databases by id, and tempdb's files are kept separately
 * because tempdb is left out of the database list.
 */
using System.Data.Common;
using OblaLin.Core.Data;
using OblaLin.Core.Instances;

namespace OblaLin.Collectors.Databases;

public sealed class DatabaseCollector : Collector<DatabaseSnapshot>
{
    /// <summary>
    /// Groups msdb backup history by database name and keeps the latest finish time for each backup
    /// type ('D' full, 'I' differential, 'L' log); the SELECTs that use it compare these times
    /// against the database's create date.
    /// </summary>
    private const string BackupJoin = """
        LEFT JOIN (
            SELECT database_name,
                   MAX(CASE WHEN type = 'D' THEN backup_finish_date END) AS last_full,
                   MAX(CASE WHEN type = 'I' THEN backup_finish_date END) AS last_diff,
                   MAX(CASE WHEN type = 'L' THEN backup_finish_date END) AS last_log,
                   MIN(backup_finish_date) AS first_backup
            FROM msdb.dbo.backupset
            GROUP BY database_name
        ) b ON b.database_name = d.name
        """;

    /// <summary>
    /// sys.master_files reports sizes in 8 KB pages, so dividing by 128 gives MB (1280 pages → 10
    /// MB). Values are cast to bigint first so MapFile can read them as long. Growth stays a raw
    /// percentage when is_percent_growth is set, and a max_size of -1 passes through unchanged.
    /// </summary>
    internal const string Files2005 = """
        SELECT database_id, name, type_desc, physical_name,
               CAST(size AS bigint) / 128,
               CASE WHEN is_percent_growth = 1 THEN growth ELSE CAST(growth AS bigint) / 128 END,
               is_percent_growth,
               CASE WHEN max_size = -1 THEN -1 ELSE CAST(max_size AS bigint) / 128 END
        FROM sys.master_files
        WHERE type_desc IN (N'ROWS', N'LOG')
        """;

    /// <summary>
    /// Returns the same eight columns, in the same order, as Files2005. groupid 0 is reported as
    /// LOG, and status bit 0x100000 selects percent growth, mirroring is_percent_growth. It has no
    /// type filter, so every row in sysaltfiles is returned.
    /// </summary>
    internal const string Files2000 = """
        SELECT dbid, name, CASE WHEN groupid = 0 THEN N'LOG' ELSE N'ROWS' END, filename,
               CAST(size AS bigint) / 128,
               CASE WHEN status & 0x100000 <> 0 THEN growth ELSE CAST(growth AS bigint) / 128 END,
               CASE WHEN status & 0x100000 <> 0 THEN 1 ELSE 0 END,
               CASE WHEN maxsize = -1 THEN -1 ELSE CAST(maxsize AS bigint) / 128 END
        FROM master.dbo.sysaltfiles
        """;

    /// <summary>
    /// sys.dm_db_log_info returns one row per virtual log file, so COUNT(*) gives the count per
    /// database; only databases with state 0 are queried.
    /// </summary>
    internal const string VlfSql = """
        SELECT d.database_id, COUNT(*)
        FROM sys.databases d
        CROSS APPLY sys.dm_db_log_info(d.database_id) li
        WHERE d.state = 0
        GROUP BY d.database_id
        """;

    public override string Name => "databases";
    public override TimeSpan DefaultInterval => TimeSpan.FromMinutes(15);

    protected override async Task<DatabaseSnapshot> CollectAsync(CollectorContext context, DatabaseSnapshot? previous)
    {
        DbConnection connection = context.Connection;
        CancellationToken ct = context.CancellationToken;

        SqlServerVersion version = context.Instance.Version;
        List<DatabaseInfo> databases;
        List<(int DatabaseId, DatabaseFileInfo File)> files;
        // Major version 9 is the dividing line between the sys catalog views and the older
        // sysdatabases and sysaltfiles tables.
        if (version.Major >= 9)
        {
            databases = await Db.QueryAsync(connection, BuildSql2005(context.Instance, context.Capabilities), Map2005, ct).ConfigureAwait(false);
            files = await Db.QueryAsync(connection, Files2005, MapFile, ct).ConfigureAwait(false);
        }
        else
        {
            databases = await Db.QueryAsync(connection, BuildSql2000(), Map2000, ct).ConfigureAwait(false);
            files = await Db.QueryAsync(connection, Files2000, MapFile, ct).ConfigureAwait(false);
        }

        // Only the database list is filtered, so files still holds every database's files,
        // including tempdb's, for the snapshot below.
        databases = databases.Where(d => context.IncludesDatabase(d.Name)).ToList();

        // Dates come back in the server's local time; convert them to UTC using the current offset.
        List<int> offset = await Db.QueryAsync(connection, "SELECT DATEDIFF(minute, GETUTCDATE(), GETDATE())", r => r.Int(0), ct).ConfigureAwait(false);
        // DATEDIFF(minute, UTC, local) is positive east of UTC, for example 120 at UTC+2; ToUtc
        // subtracts it, so 14:00 local becomes 12:00 UTC. The same offset is applied to every date
        // in this run.
        int offsetMinutes = offset[0];

        // Without the LogInfoDmv capability the dictionary stays empty, so every
        // VirtualLogFileCount becomes null rather than zero.
        Dictionary<int, int> vlfCounts = context.Capabilities.Has(Capability.LogInfoDmv)
            ? (await Db.QueryAsync(connection, VlfSql, r => (r.Int(0), r.Int(1)), ct).ConfigureAwait(false)).ToDictionary(v => v.Item1, v => v.Item2)
            : new Dictionary<int, int>();

        List<DatabaseInfo> result = new(databases.Count);
        foreach (DatabaseInfo database in databases)
        {
            // Query Store is read one database at a time with a separate query, and only when the
            // capability exists and ShouldReadQueryStore allows it.
            QueryStoreState? queryStore = context.Capabilities.Has(Capability.QueryStore) && ShouldReadQueryStore(database)
                ? await ReadQueryStoreAsync(connection, database.Name, ct).ConfigureAwait(false)
                : null;

            // The record is copied with its dates replaced by UTC values. Files are matched by
            // DatabaseId, scanning the whole file list once per database.
            result.Add(database with
            {
                CreateDate = ToUtc(database.CreateDate),
                LastFullBackup = ToUtc(database.LastFullBackup),
                LastDifferentialBackup = ToUtc(database.LastDifferentialBackup),
                LastLogBackup = ToUtc(database.LastLogBackup),
                LastGoodCheckDb = ToUtc(database.LastGoodCheckDb),
                Files = files.Where(f => f.DatabaseId == database.DatabaseId).Select(f => f.File).ToList(),
                VirtualLogFileCount = vlfCounts.TryGetValue(database.DatabaseId, out int vlf) ? vlf : null,
                QueryStore = queryStore,
            });
        }

        // tempdb has database_id 2, so its files are taken from the unfiltered list even though
        // tempdb itself is excluded from Databases.
        return new DatabaseSnapshot
        {
            CapturedAt = context.Now,
            Databases = result,
            TempdbFiles = files.Where(f => f.DatabaseId == 2).Select(f => f.File).ToList(),
        };

        // Null values pass through. Values with a year of 1900 or earlier are returned unshifted
        // and keep their original Kind, so only later dates are marked UTC.
        DateTime? ToUtc(DateTime? local) => local.HasValue && local.Value.Year > 1900
            ? DateTime.SpecifyKind(local.Value.AddMinutes(-offsetMinutes), DateTimeKind.Utc)
            : local;
    }

    /// <summary>
    /// The column order must match the ordinals 0–18 in Map2005. Backup times earlier than one
    /// second before create_date become NULL, which drops history from an older database that had
    /// the same name. For a database created at 10:00:00, a backup at 09:59:59.5 counts but one at
    /// 09:00 does not.
    /// </summary>
    internal static string BuildSql2005(InstanceInfo instance, InstanceCapabilities capabilities)
    {
        SqlServerVersion version = instance.Version;
        // From major version 11 on, a database also counts as a replica when a local
        // availability-group replica of it is in role 2 (secondary), in addition to being a mirror
        // (mirroring_role 2).
        string hadrSql = version.Major >= 11
            ? "OR EXISTS (SELECT 1 FROM sys.dm_hadr_database_replica_states rs\n           JOIN sys.dm_hadr_availability_replica_states ars ON ars.replica_id = rs.replica_id\n           WHERE rs.database_id = d.database_id AND rs.is_local = 1 AND ars.role = 2)"
            : string.Empty;
        // A typed NULL keeps the column count and type the same when the check-db time property is
        // unavailable.
        string checkDb = capabilities.Has(Capability.LastGoodCheckDbTime)
            ? "CAST(DATABASEPROPERTYEX(d.name, 'LastGoodCheckDbTime') AS datetime)"
            : "CAST(NULL AS datetime)";
        string isAg = version.Major >= 11 ? "CASE WHEN d.replica_id IS NOT NULL THEN 1 ELSE 0 END" : "0";

        return $"""
            SELECT d.name, d.database_id, d.state_desc, d.recovery_model_desc, d.compatibility_level, d.page_verify_option_desc,
                   d.is_auto_close_on, d.is_auto_shrink_on, d.is_read_only, d.is_trustworthy_on, d.create_date,
                   CASE WHEN EXISTS (SELECT 1 FROM sys.database_mirroring m WHERE m.database_id = d.database_id AND m.mirroring_role = 2)
                             {hadrSql}
                        THEN 1 ELSE 0 END,
                   {isAg},
                   CASE WHEN b.last_full >= DATEADD(second, -1, d.create_date) THEN b.last_full END,
                   CASE WHEN b.last_diff >= DATEADD(second, -1, d.create_date) THEN b.last_diff END,
                   CASE WHEN b.last_log >= DATEADD(second, -1, d.create_date) THEN b.last_log END,
                   {checkDb},
                   d.is_auto_create_stats_on, d.is_auto_update_stats_on
            FROM sys.databases d
            {BackupJoin}
            WHERE d.name <> N'tempdb'
            """;
    }

    /// <summary>
    /// Keeps the 19-column layout of BuildSql2005, using constant 0 for the trustworthy, replica
    /// and availability-group columns and NULL for the check-db time, so Map2005's ordinals still
    /// apply.
    /// </summary>
    internal static string BuildSql2000() => """
        SELECT d.name, d.dbid,
               CAST(DATABASEPROPERTYEX(d.name, 'Status') AS nvarchar(60)),
               CAST(DATABASEPROPERTYEX(d.name, 'Recovery') AS nvarchar(60)),
               d.cmptlevel,
               CASE WHEN DATABASEPROPERTYEX(d.name, 'IsTornPageDetectionEnabled') = 1 THEN N'TORN_PAGE_DETECTION' ELSE N'NONE' END,
               CAST(DATABASEPROPERTYEX(d.name, 'IsAutoClose') AS int),
               CAST(DATABASEPROPERTYEX(d.name, 'IsAutoShrink') AS int),
               CASE WHEN DATABASEPROPERTYEX(d.name, 'Updateability') = 'READ_ONLY' THEN 1 ELSE 0 END,
               0,
               d.crdate,
               0,
               0,
               CASE WHEN b.last_full >= DATEADD(second, -1, d.crdate) THEN b.last_full END,
               CASE WHEN b.last_diff >= DATEADD(second, -1, d.crdate) THEN b.last_diff END,
               CASE WHEN b.last_log >= DATEADD(second, -1, d.crdate) THEN b.last_log END,
               CAST(NULL AS datetime),
               CAST(DATABASEPROPERTYEX(d.name, 'IsAutoCreateStatistics') AS int),
               CAST(DATABASEPROPERTYEX(d.name, 'IsAutoUpdateStatistics') AS int)
        FROM master.dbo.sysdatabases d
        LEFT JOIN (
            SELECT database_name,
                   MAX(CASE WHEN type = 'D' THEN backup_finish_date END) AS last_full,
                   MAX(CASE WHEN type = 'I' THEN backup_finish_date END) AS last_diff,
                   MAX(CASE WHEN type = 'L' THEN backup_finish_date END) AS last_log,
                   MIN(backup_finish_date) AS first_backup
            FROM msdb.dbo.backupset
            GROUP BY database_name
        ) b ON b.database_name = d.name
        WHERE d.name <> N'tempdb'
        """;

    private static DatabaseInfo Map2005(Row r) => new()
    {
        Name = r.String(0),
        DatabaseId = r.Int(1),
        State = r.String(2),
        RecoveryModel = r.String(3),
        CompatibilityLevel = r.Int(4),
        PageVerify = r.NullableString(5),
        IsAutoClose = r.Bool(6),
        IsAutoShrink = r.Bool(7),
        IsReadOnly = r.Bool(8),
        IsTrustworthy = r.Bool(9),
        CreateDate = r.NullableDateTime(10),
        IsReplicaOrMirror = r.Bool(11),
        IsInAvailabilityGroup = r.Bool(12),
        LastFullBackup = r.NullableDateTime(13),
        LastDifferentialBackup = r.NullableDateTime(14),
        LastLogBackup = r.NullableDateTime(15),
        LastGoodCheckDb = r.NullableDateTime(16),
        IsAutoCreateStatistics = r.Bool(17),
        IsAutoUpdateStatistics = r.Bool(18),
    };

    /// <summary>
    /// State and recovery model come from DATABASEPROPERTYEX here, which can return NULL, so they
    /// are re-read as nullable strings and fall back to "UNKNOWN".
    /// </summary>
    private static DatabaseInfo Map2000(Row r) => Map2005(r) with
    {
        State = r.NullableString(2) ?? "UNKNOWN",
        RecoveryModel = r.NullableString(3) ?? "UNKNOWN",
    };

    /// <summary>
    /// The ordinals follow the shared column order of Files2005 and Files2000; the id is returned
    /// alongside the file so CollectAsync can group files by database.
    /// </summary>
    private static (int DatabaseId, DatabaseFileInfo File) MapFile(Row r) => (
        r.Int(0),
        new DatabaseFileInfo
        {
            LogicalName = r.String(1),
            Type = r.String(2),
            PhysicalName = r.String(3),
            SizeMb = r.Long(4),
            Growth = r.Long(5),
            IsPercentGrowth = r.Bool(6),
            MaxSizeMb = r.Long(7),
        });

    /// <summary>
    /// Query Store is read only for databases that are exactly "ONLINE", are not system databases
    /// and are not marked as a mirror or replica.
    /// </summary>
    private static bool ShouldReadQueryStore(DatabaseInfo database) =>
        database.State == "ONLINE" && !database.IsSystemDatabase && !database.IsReplicaOrMirror;

    /// <summary>
    /// The name is passed through Db.Identifier to form a three-part name, so the query reads that
    /// database's options without changing the connection's database.
    /// </summary>
    internal static string BuildQueryStoreSql(string database) =>
        "SELECT desired_state_desc, actual_state_desc, readonly_reason, current_storage_size_mb, max_storage_size_mb\n" +
        $"FROM {Db.Identifier(database)}.sys.database_query_store_options";

    /// <summary>
    /// A DbException, for example on an inaccessible database, yields null for that database so the
    /// rest of the collection continues; other exceptions, including cancellation, propagate.
    /// </summary>
    private static async Task<QueryStoreState?> ReadQueryStoreAsync(DbConnection connection, string database, CancellationToken ct)
    {
        try
        {
            return await Db.QuerySingleAsync(connection, BuildQueryStoreSql(database), r => new QueryStoreState(
                r.String(0), r.String(1), r.Int(2), r.Long(3), r.Long(4)), ct).ConfigureAwait(false);
        }
        catch (DbException)
        {
            return null;
        }
    }
}
