// Stand-in for SQL Server: the system views the T-SQL engine computes from what it knows of itself: its databases and
// files, its sessions, connections and requests, its catalog of tables, columns and indexes, its clock and its settings.
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn.Engine;

internal static partial class SystemObjects
{
    private static void AddViews(SqlEngine engine, Schema sys)
    {
        var database = sys.Database;
        View(engine, sys, "schemas", _ => database.Schemas.Values.OrderBy(s => s.Id).Select(s => new object?[] { s.Name, s.Id }));
        // Only user tables appear, each with type U, while SQL Server's sys.objects also lists
        // constraints such as primary keys, views, procedures and other schema-scoped objects.
        View(engine, sys, "objects", _ => UserTables(database).Select(t => new object?[] { t.Name, t.ObjectId, t.Schema!.Id, "U", "USER_TABLE", false }));
        View(engine, sys, "tables", _ => UserTables(database).Select(t => new object?[] { t.Name, t.ObjectId, t.Schema!.Id }));
        View(engine, sys, "columns", _ => UserTables(database).SelectMany(t => t.Columns.Select((c, i) => new object?[]
        {
            t.ObjectId, c.Name, i + 1, TypeId(c.Type), MaxLength(c.Type), Precision(c.Type), c.Type.Scale, c.Nullable,
        })));
        View(engine, sys, "indexes", _ => UserTables(database).SelectMany(t => Indexes(t).Select(x => new object?[]
        {
            t.ObjectId, x.Index?.Name, x.Id, x.Id == 0 ? 0 : x.Index!.Clustered ? 1 : 2,
            x.Id == 0 ? "HEAP" : x.Index!.Clustered ? "CLUSTERED" : "NONCLUSTERED",
            x.Index?.Unique ?? false, x.Index?.PrimaryKey ?? false, x.Index is { IsConstraint: true, PrimaryKey: false },
            false, x.Index?.Filter is not null, x.Index?.Filter is { } filter ? "(" + Script(filter) + ")" : null,
        })));
        View(engine, sys, "index_columns", _ => UserTables(database).SelectMany(t => Indexes(t).Where(x => x.Index is not null).SelectMany(x =>
            x.Index!.Columns.Select((c, i) => new object?[]
            {
                t.ObjectId, x.Id, i + 1, c + 1, i + 1, i < x.Index.Descending.Length && x.Index.Descending[i], false,
            }).Concat(x.Index.Included.Select((c, i) => new object?[]
            {
                t.ObjectId, x.Id, x.Index.Columns.Length + i + 1, c + 1, 0, false, true,
            })))));
        View(engine, sys, "database_files", _ => database.Files.Select(f => new object?[]
        {
            f.Id, f.IsLog ? 1 : 0, f.IsLog ? "LOG" : "ROWS", f.Name, f.PhysicalName, f.Size, f.MaxSize, f.Growth, f.IsPercentGrowth,
        }));
        View(engine, sys, "database_query_store_options", _ =>
        [
            [
                database.Settings.QueryStore ? "READ_WRITE" : "OFF", database.Settings.QueryStore ? "READ_WRITE" : "OFF", 0, 0L,
                engine.Version.Major >= 14 ? 1000L : 100L,
            ],
        ]);
        // Every index, filtered ones included, reports the table's full row count and a page count
        // estimated from value sizes, while SQL Server counts only a filtered index's matching
        // rows and the pages actually allocated.
        View(engine, sys, "dm_db_partition_stats", _ => UserTables(database).SelectMany(t => Indexes(t).Select(x => new object?[]
        {
            t.ObjectId, x.Id, 1, (long)t.Rows.Count, UsedPages(t, x.Index),
        })));
        View(engine, sys, "sysindexes", _ => UserTables(database).SelectMany(t => Indexes(t).Select(x => new object?[]
        {
            t.ObjectId, x.Id, x.Index?.Name ?? t.Name, (long)t.Rows.Count, 0,
        })));
        View(engine, sys, "sysobjects", _ => UserTables(database).Select(t => new object?[] { t.Name, t.ObjectId, "U", t.Schema!.Id, "U" }));
        View(engine, sys, "sysusers", _ => database.Schemas.Values.OrderBy(s => s.Id).Select(s => new object?[] { s.Id, s.Name }));
        View(engine, sys, "syscolumns", _ => UserTables(database).SelectMany(t => t.Columns.Select((c, i) => new object?[]
        {
            c.Name, t.ObjectId, TypeId(c.Type), MaxLength(c.Type), Precision(c.Type), i + 1,
        })));
        // The server-wide views below are added only to master's sys schema, while SQL Server
        // offers sys.databases, sys.master_files and the dm_ views in every database.
        if (!database.Name.Equals("master", StringComparison.OrdinalIgnoreCase)) return;

        // Every database reports the same collation in this stub, while SQL Server reports each
        // database's own.
        View(engine, sys, "databases", _ => engine.Databases.Values.OrderBy(d => d.Id).Select(d => new object?[]
        {
            d.Name, d.Id, null, d.Settings.CreateDate, d.Settings.CompatibilityLevel, "SQL_Latin1_General_CP1_CI_AS", d.Settings.ReadOnly,
            d.Settings.AutoClose, d.Settings.AutoShrink, d.Settings.Offline ? 6 : 0, d.Settings.Offline ? "OFFLINE" : "ONLINE",
            d.Settings.SnapshotIsolation ? 1 : 0, d.Settings.ReadCommittedSnapshot, d.Settings.Recovery, d.Settings.PageVerify,
            d.Settings.AutoCreateStatistics, d.Settings.AutoUpdateStatistics, d.Settings.Trustworthy, d.Settings.IsDistributor, null,
            d.Settings.QueryStore,
        }));
        View(engine, sys, "master_files", _ => engine.Databases.Values.OrderBy(d => d.Id).SelectMany(d => d.Files.Select(f => new object?[]
        {
            d.Id, f.Id, f.IsLog ? 1 : 0, f.IsLog ? "LOG" : "ROWS", f.Name, f.PhysicalName, f.Size, f.MaxSize, f.Growth, f.IsPercentGrowth,
        })));
        View(engine, sys, "dm_os_sys_info", _ =>
        {
            var memory = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;
            return [[Environment.TickCount64, Environment.ProcessorCount, memory, memory / 1024, engine.StartTime, "NONE", "CONVENTIONAL"]];
        });
        // One VISIBLE ONLINE scheduler comes out per processor, while SQL Server also lists hidden
        // schedulers and the one kept for the dedicated admin connection.
        View(engine, sys, "dm_os_schedulers", _ => Enumerable.Range(0, Environment.ProcessorCount).Select(i => new object?[] { i, 0, "VISIBLE ONLINE" }));
        View(engine, sys, "dm_os_host_info", _ =>
        [
            [OperatingSystem.IsWindows() ? "Windows" : "Linux", System.Runtime.InteropServices.RuntimeInformation.OSDescription],
        ]);
        // Session 1 is the only background session in this stub, while SQL Server shows many
        // system sessions.
        View(engine, sys, "dm_exec_sessions", session => LiveSessions(engine, session).Select(s => s is null
            ? new object?[] { 1, engine.StartTime, null, null, "sa", "background", null, null, false, 1, 0 }
            : [s.SessionId, s.LoginTime, s.Login.HostName, s.Login.ProgramName, s.Login.LoginName, s.Running ? "running" : "sleeping", null,
                s.LastRequestEnd, true, engine.Databases[s.Database].Id, s.TranCount]), keepRows: true);
        View(engine, sys, "dm_exec_connections", session => LiveSessions(engine, session).OfType<Session>()
            .Select(s => new object?[] { s.SessionId, s.RequestText is { } text ? SqlHandle(text) : null }), keepRows: true);
        View(engine, sys, "dm_exec_requests", session => LiveSessions(engine, session).OfType<Session>().Where(s => s.Running).Select(s => new object?[]
        {
            s.SessionId, 0, s.RequestStart, "running", s.Command, SqlHandle(s.RequestText!), 0, -1, engine.Databases[s.Database].Id, 0, null, 0,
            "", 0f, 0L, (int)(DateTime.Now - s.RequestStart!.Value).TotalMilliseconds, null,
        }), keepRows: true);
        View(engine, sys, "sysprocesses", session => Processes(engine, session));
        // Only configuration rows of type C come out, while SQL Server's spt_values also holds
        // many other types, such as the P number rows.
        View(engine, sys, "spt_values", _ => Master(engine, "configurations").Rows.Select(r => new object?[] { r[1], r[0], "C" }));
        View(engine, sys, "sysconfigures", _ => Master(engine, "configurations").Rows.Select(r => new object?[] { r[2], r[0] }));
        View(engine, sys, "syscurconfigs", _ => Master(engine, "configurations").Rows.Select(r => new object?[] { r[3], r[0] }));
        View(engine, sys, "sysdatabases", _ => engine.Databases.Values.OrderBy(d => d.Id)
            .Select(d => new object?[] { d.Name, d.Id, d.Settings.CreateDate, d.Settings.CompatibilityLevel }));
        View(engine, sys, "sysaltfiles", _ => engine.Databases.Values.OrderBy(d => d.Id).SelectMany(d => d.Files.Select(f => new object?[]
        {
            f.Id, f.IsLog ? 0 : 1, f.Size, f.MaxSize, f.Growth, f.IsPercentGrowth ? 0x100000 : 0, d.Id, f.Name, f.PhysicalName,
        })));
        View(engine, sys, "sysperfinfo", _ => Master(engine, "dm_os_performance_counters").Rows.Select(r => new object?[] { r[0], r[1], r[2] }));
    }

    /// <summary>The tables a user made; the stand-in's own objects in the sys schema are not listed.</summary>
    private static IEnumerable<Table> UserTables(Database database) =>
        database.Schemas.Values.Where(s => !s.Name.Equals("sys", StringComparison.OrdinalIgnoreCase))
            .OrderBy(s => s.Id).SelectMany(s => s.Tables.Values.OrderBy(t => t.ObjectId));

    /// <summary>A table's indexes as sys.indexes numbers them: 0 for a heap or 1 for the clustered index, then 2 on.</summary>
    private static IEnumerable<(int Id, TableIndex? Index)> Indexes(Table table)
    {
        var clustered = table.Indexes.FirstOrDefault(i => i.Clustered);
        yield return (clustered is null ? 0 : 1, clustered);
        var id = 2;
        foreach (var index in table.Indexes.Where(i => i != clustered)) yield return (id++, index);
    }

    /// <summary>Pages the rows of a heap or index take: their bytes over 8 060 per page, at least one.</summary>
    private static long UsedPages(Table table, TableIndex? index)
    {
        var columns = index is null || index.Clustered ? Enumerable.Range(0, table.Columns.Count).ToArray() : [.. index.Columns, .. index.Included];
        long bytes = table.Rows.Sum(r => columns.Sum(c => (long)(r[c] switch
        {
            null => 0,
            string s => s.Length * 2,
            byte[] b => b.Length,
            _ => Math.Max(1, MaxLength(table.Columns[c].Type)),
        })) + 9);
        return Math.Max(1, (bytes + 8059) / 8060);
    }

    private static string Script(TSqlFragment fragment)
    {
        new Sql160ScriptGenerator().GenerateScript(fragment, out var text);
        return text;
    }

    /// <summary>The stand-in's own sessions (null for the system session 1), only the caller's own without VIEW SERVER STATE.</summary>
    private static IEnumerable<Session?> LiveSessions(SqlEngine engine, Session caller)
    {
        if (Denied(engine, caller.Login.LoginName, "VIEW SERVER STATE")) return [caller];
        return engine.Sessions.OrderBy(s => s.SessionId).Prepend(null);
    }

    /// <summary>sys.sysprocesses: the sessions (the stand-in's and those a script inserted) with their requests.</summary>
    private static IEnumerable<object?[]> Processes(SqlEngine engine, Session session)
    {
        var sys = engine.Databases["master"].Schemas["sys"];
        var requests = sys.Tables["dm_exec_requests"].Read(session).ToList();
        foreach (var s in sys.Tables["dm_exec_sessions"].Read(session))
        {
            var r = requests.FirstOrDefault(q => Equals(q[0], s[0]));
            yield return
            [
                s[0], r?[9] ?? (short)0, Number(r?[11]) ?? 0, r?[10] ?? "MISCELLANEOUS", r?[12] ?? "", r?[8] ?? s[9], 0, s[1],
                r?[2] ?? s[7] ?? s[1], s[10] ?? 0, r?[3] ?? s[5], s[2] ?? "", s[3] ?? "", s[4] ?? "", s[6],
            ];
        }
    }

    // ---- Types as sys.columns describes them

    public static int TypeId(SqlType type) => type.Kind switch
    {
        SqlKind.BigInt => 127, SqlKind.Int => 56, SqlKind.SmallInt => 52, SqlKind.TinyInt => 48, SqlKind.Bit => 104,
        SqlKind.Decimal => 106, SqlKind.Money => 60, SqlKind.SmallMoney => 122, SqlKind.Float => 62, SqlKind.Real => 59,
        SqlKind.Char => 175, SqlKind.VarChar => 167, SqlKind.NChar => 239, SqlKind.NVarChar => 231, SqlKind.Binary => 173,
        SqlKind.VarBinary => 165, SqlKind.Date => 40, SqlKind.Time => 41, SqlKind.DateTime => 61, SqlKind.SmallDateTime => 58,
        SqlKind.DateTime2 => 42, SqlKind.DateTimeOffset => 43, SqlKind.UniqueIdentifier => 36, SqlKind.Xml => 241, _ => 98,
    };

    /// <summary>TYPE_NAME: the name of a system type id.</summary>
    public static string? TypeName(int id) => id switch
    {
        127 => "bigint", 56 => "int", 52 => "smallint", 48 => "tinyint", 104 => "bit", 106 => "decimal", 108 => "numeric", 60 => "money",
        122 => "smallmoney", 62 => "float", 59 => "real", 175 => "char", 167 => "varchar", 239 => "nchar", 231 => "nvarchar", 173 => "binary",
        165 => "varbinary", 40 => "date", 41 => "time", 61 => "datetime", 58 => "smalldatetime", 42 => "datetime2", 43 => "datetimeoffset",
        36 => "uniqueidentifier", 241 => "xml", 98 => "sql_variant", 35 => "text", 99 => "ntext", 34 => "image", 189 => "timestamp",
        256 => "sysname", _ => null,
    };

    /// <summary>max_length in bytes; -1 for (max).</summary>
    public static int MaxLength(SqlType type) => type.Kind switch
    {
        SqlKind.BigInt or SqlKind.Float or SqlKind.Money or SqlKind.DateTime => 8,
        SqlKind.Int or SqlKind.Real or SqlKind.SmallMoney or SqlKind.SmallDateTime => 4,
        SqlKind.SmallInt => 2, SqlKind.TinyInt or SqlKind.Bit => 1,
        SqlKind.Decimal => type.Precision <= 9 ? 5 : type.Precision <= 19 ? 9 : type.Precision <= 28 ? 13 : 17,
        SqlKind.NChar or SqlKind.NVarChar => type.Length == SqlType.Max ? -1 : type.Length * 2,
        SqlKind.Char or SqlKind.VarChar or SqlKind.Binary or SqlKind.VarBinary => type.Length,
        SqlKind.Date => 3, SqlKind.Time => 5, SqlKind.DateTime2 => 8, SqlKind.DateTimeOffset => 10, SqlKind.UniqueIdentifier => 16,
        SqlKind.Xml => -1, _ => 8016,
    };

    /// <summary>
    /// Like MaxLength, this gives time, datetime2 and datetimeoffset their seven-digit values
    /// whatever the scale, while SQL Server lowers both with the scale, so time(0) reports
    /// precision 8 and max_length 3.
    /// </summary>
    public static int Precision(SqlType type) => type.Kind switch
    {
        SqlKind.BigInt => 19, SqlKind.Int => 10, SqlKind.SmallInt => 5, SqlKind.TinyInt => 3, SqlKind.Bit => 1,
        SqlKind.Decimal => type.Precision, SqlKind.Money => 19, SqlKind.SmallMoney => 10, SqlKind.Float => 53, SqlKind.Real => 24,
        SqlKind.Date => 10, SqlKind.Time => 16, SqlKind.DateTime => 23, SqlKind.SmallDateTime => 16, SqlKind.DateTime2 => 27,
        SqlKind.DateTimeOffset => 34, _ => 0,
    };
}
