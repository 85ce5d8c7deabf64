/*
 * Gathers, for each user database the login can reach, its index definitions with size and usage
 * counters, its statistics freshness and the server's missing-index suggestions, all into one
 * snapshot. CollectAsync reads the server start time and the eligible database names, then runs
 * the missing-index query once for the whole server. Each database is then read on its own, and
 * the missing-index rows whose database name matches, ignoring case, are attached to it. A
 * database whose queries throw a DbException is kept, holding only its error message.
 */
using System.Data.Common;
using OblaLin.Core.Data;
using OblaLin.Core.Instances;

namespace OblaLin.Collectors.Databases;

/// <summary>Missing-index recommendations plus index/statistics maintenance posture.</summary>
public sealed class IndexCollector : Collector<IndexSnapshot>
{
    public override string Name => "indexes";
    public override TimeSpan DefaultInterval => TimeSpan.FromHours(6);
    public override IReadOnlyCollection<Capability> RequiredCapabilities => [Capability.DynamicManagementViews];

    /// <summary>
    /// Keeps online databases (state 0) with id above 4, which skips the four system databases. The
    /// login must have access, and databases acting as a mirroring mirror (role 2) are left out.
    /// </summary>
    internal const string DatabasesSql =
        """
        SELECT d.name FROM sys.databases d
        WHERE d.state = 0 AND d.database_id > 4 AND HAS_DBACCESS(d.name) = 1
          AND NOT EXISTS (SELECT 1 FROM sys.database_mirroring m WHERE m.database_id = d.database_id AND m.mirroring_role = 2)
        """;

    /// <summary>
    /// DB_NAME can come back NULL, so the first column is read as nullable; such rows match no
    /// database name and are dropped.
    /// </summary>
    internal const string MissingSql =
        """
        SELECT DB_NAME(d.database_id), d.statement, d.equality_columns, d.inequality_columns, d.included_columns,
               gs.user_seeks, gs.user_scans, gs.avg_total_user_cost, gs.avg_user_impact, gs.last_user_seek
        FROM sys.dm_db_missing_index_details d
        JOIN sys.dm_db_missing_index_groups g ON g.index_handle = d.index_handle
        JOIN sys.dm_db_missing_index_group_stats gs ON gs.group_handle = g.index_group_handle
        """;

    protected override async Task<IndexSnapshot> CollectAsync(CollectorContext context, IndexSnapshot? previous)
    {
        var connection = context.Connection;
        var ct = context.CancellationToken;
        var start = await Db.StartTimeAsync(connection, context.Instance.Version, ct).ConfigureAwait(false);
        // The context's database filter is applied here on the client, after the server has
        // returned every eligible name.
        var names = (await Db.QueryAsync(connection, DatabasesSql, static r => r.String(0), ct).ConfigureAwait(false))
            .Where(context.IncludesDatabase).ToList();

        // The missing-index DMVs are server-wide, so one query serves all databases; the tuples
        // are split per database in the loop below.
        var missing = await Db.QueryAsync(connection, MissingSql, static r => (
            r.NullableString(0),
            new MissingIndex
            {
                Table = r.String(1),
                EqualityColumns = r.NullableString(2), InequalityColumns = r.NullableString(3), IncludedColumns = r.NullableString(4),
                Seeks = r.Long(5), Scans = r.Long(6), AverageTotalUserCost = r.Double(7), AverageUserImpact = r.Double(8),
                LastUserSeek = r.NullableDateTime(9),
            }), ct).ConfigureAwait(false);

        var databases = new List<IndexDatabase>(names.Count);
        foreach (var name in names)
        {
            // filter_definition exists from SQL Server 2008 (major version 10); older servers get
            // a NULL column instead.
            var readable = await ReadAsync(connection, name, context.Instance.Version.Major >= 10, ct).ConfigureAwait(false);
            // The copy adds missing indexes even to an IndexDatabase that only carries an error,
            // so recommendations survive a failed read.
            databases.Add(readable with
            {
                MissingIndexes = missing.Where(m => string.Equals(m.Item1, name, StringComparison.OrdinalIgnoreCase)).Select(m => m.Item2).ToList(),
            });
        }

        return IndexUsageTracking.Advance(previous, new IndexSnapshot
        {
            CapturedAt = context.Now,
            SqlServerStartTime = start,
            Databases = databases,
        });
    }

    /// <summary>
    /// Runs the index and statistics queries one after another. If either throws a DbException, any
    /// index rows already read are discarded and only the error is kept. Other exceptions, such as
    /// cancellation, propagate.
    /// </summary>
    private static async Task<IndexDatabase> ReadAsync(DbConnection connection, string database, bool filtered, CancellationToken ct)
    {
        try
        {
            // NULL counters become 0: usage columns are NULL for indexes with no usage-stats row,
            // and forwarded is NULL for every non-heap index.
            var indexes = await Db.QueryAsync(connection, BuildIndexSql(database, filtered), static r => new IndexInfo
            {
                Schema = r.String(0), Table = r.String(1), IndexId = r.Int(2),
                Name = r.NullableString(3), Type = r.String(4),
                IsUnique = r.Bool(5), IsPrimaryKey = r.Bool(6), IsUniqueConstraint = r.Bool(7), IsDisabled = r.Bool(8),
                Filter = r.NullableString(9),
                KeyColumns = Split(r.NullableString(10)), IncludedColumns = Split(r.NullableString(11)),
                Rows = r.NullableLong(12) ?? 0, UsedPages = r.NullableLong(13) ?? 0,
                UserSeeks = r.NullableLong(14) ?? 0, UserScans = r.NullableLong(15) ?? 0,
                UserLookups = r.NullableLong(16) ?? 0, UserUpdates = r.NullableLong(17) ?? 0,
                ForwardedFetches = r.NullableLong(18) ?? 0,
            }, ct).ConfigureAwait(false);

            var statistics = await Db.QueryAsync(connection, BuildStatisticsSql(database), static r => new StatisticInfo
            {
                Schema = r.String(0), Table = r.String(1), Name = r.String(2),
                LastUpdated = r.NullableDateTime(3),
                Rows = r.NullableLong(4) ?? 0, Modifications = r.NullableLong(5) ?? 0,
            }, ct).ConfigureAwait(false);

            return new IndexDatabase { Name = database, Indexes = indexes, Statistics = statistics };
        }
        catch (DbException ex)
        {
            return new IndexDatabase { Name = database, Error = ex.Message };
        }
    }

    private static string[] Split(string? columns) =>
        string.IsNullOrEmpty(columns) ? [] : columns.Split('\uE000', StringSplitOptions.RemoveEmptyEntries);

    internal static string BuildIndexSql(string database, bool filteredIndexes = true)
    {
        var db = Db.Identifier(database);
        // Builds a correlated subquery that prefixes each column with U+E000 and concatenates them
        // via FOR XML PATH, and STUFF then strips the leading separator. Key columns keep key
        // order with DESC marked and need key_ordinal > 0; included columns are sorted by name.
        string Columns(string included) =>
            $"""
            STUFF((SELECT NCHAR(57344) + c.name + CASE WHEN ic.is_descending_key = 1 THEN N' DESC' ELSE N'' END
                   FROM {db}.sys.index_columns ic JOIN {db}.sys.columns c ON c.object_id = ic.object_id AND c.column_id = ic.column_id
                   WHERE ic.object_id = i.object_id AND ic.index_id = i.index_id AND ic.is_included_column = {included}
                     {(included == "0" ? "AND ic.key_ordinal > 0" : string.Empty)}
                   ORDER BY {(included == "0" ? "ic.key_ordinal" : "c.name")}
                   FOR XML PATH(''), TYPE).value('.', 'nvarchar(max)'), 1, 1, N'')
            """;

        // Usage and operational DMVs are server-scoped, so they are filtered by the database id
        // rather than prefixed with the database name.
        var dbLiteral = $"DB_ID({Db.Literal(database)})";
        // Partition stats are summed across partitions, and forwarded fetches are summed only for
        // heaps (index_id 0).
        return $"""
            SELECT s.name, o.name, i.index_id, i.name, i.type_desc, i.is_unique, i.is_primary_key, i.is_unique_constraint, i.is_disabled,
                   {(filteredIndexes ? "i.filter_definition" : "CAST(NULL AS nvarchar(max))")},
                   {Columns("0")},
                   {Columns("1")},
                   ps.row_count, ps.used_pages,
                   us.user_seeks, us.user_scans, us.user_lookups, us.user_updates,
                   fw.forwarded
            FROM {db}.sys.indexes i
            JOIN {db}.sys.objects o ON o.object_id = i.object_id AND o.type = 'U' AND o.is_ms_shipped = 0
            JOIN {db}.sys.schemas s ON s.schema_id = o.schema_id
            OUTER APPLY (SELECT SUM(p.row_count) AS row_count, SUM(p.used_page_count) AS used_pages
                         FROM {db}.sys.dm_db_partition_stats p WHERE p.object_id = i.object_id AND p.index_id = i.index_id) ps
            LEFT JOIN sys.dm_db_index_usage_stats us ON us.database_id = {dbLiteral} AND us.object_id = i.object_id AND us.index_id = i.index_id
            OUTER APPLY (SELECT SUM(os.forwarded_fetch_count) AS forwarded
                         FROM sys.dm_db_index_operational_stats({dbLiteral}, i.object_id, 0, NULL) os WHERE i.index_id = 0) fw;
            """;
    }

    /// <summary>
    /// Reads legacy sysindexes rows 1 to 254, which excludes the heap row and 255. Row count
    /// prefers the table's heap or clustered row, falling back to the statistic's own count.
    /// </summary>
    internal static string BuildStatisticsSql(string database)
    {
        var db = Db.Identifier(database);
        var sql = $"""
            SELECT s.name, o.name, si.name, STATS_DATE(si.id, si.indid),
                   COALESCE((SELECT TOP 1 t.rowcnt FROM {db}.sys.sysindexes t WHERE t.id = si.id AND t.indid IN (0, 1)), si.rowcnt), si.rowmodctr
            FROM {db}.sys.sysindexes si
            JOIN {db}.sys.objects o ON o.object_id = si.id AND o.type = 'U' AND o.is_ms_shipped = 0
            JOIN {db}.sys.schemas s ON s.schema_id = o.schema_id
            WHERE si.indid > 0 AND si.indid < 255;
            """;
        // Runs the query through the target database's sp_executesql so STATS_DATE resolves ids in
        // that database; single quotes are doubled to fit inside the N'' literal.
        return $"EXEC {db}.sys.sp_executesql N'{sql.Replace("'", "''")}';";
    }
}
