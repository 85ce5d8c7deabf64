// Stand-in for SQL Server: what a monitored instance answers beyond plain T-SQL: SERVERPROPERTY, DATABASEPROPERTYEX, the
// security functions and the permission checks behind them, the string and metadata functions the monitoring reads, the
// CONVERT styles, xp_msver and xp_readerrorlog, DBCC, ALTER DATABASE, DENY and sp_adddistributiondb.
using System.Globalization;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn.Engine;

internal sealed partial class Executor
{
    private string LoginName => Session.Login.LoginName;

    // ---- Scalar functions

    private object? SystemFunction(FunctionCall call, Ctx ctx)
    {
        var args = call.Parameters;
        object? Arg(int i) => i < args.Count ? Eval(args[i], ctx) : null;
        string? Str(int i) => Arg(i) is { } v ? Text(v) : null;
        long? Int(int i) => Arg(i) is { } v ? (long?)SqlTypes.Convert(v, SqlTypes.BigInt) : null;
        switch (call.FunctionName.Value.ToUpperInvariant())
        {
            case "DB_NAME":
                return args.Count == 0 ? Session.Database : DatabaseById(Int(0))?.Name;
            case "DB_ID":
                return args.Count == 0 ? CurrentDatabase.Id : Str(0) is { } dbName && Engine.Databases.TryGetValue(dbName, out var byName) ? byName.Id : null;
            case "OBJECT_NAME":
                return ObjectById(Int(0), args.Count > 1 ? Int(1) : null)?.Name;
            case "OBJECT_SCHEMA_NAME":
                return ObjectById(Int(0), args.Count > 1 ? Int(1) : null)?.Schema?.Name;
            case "TYPE_NAME":
                return Int(0) is { } typeId ? SystemObjects.TypeName((int)typeId) : null;
            case "COL_LENGTH":
                {
                    var table = Str(0) is { } tableName ? FindTableByText(tableName) : null;
                    var column = table is null || Str(1) is not { } columnName ? -1 : table.FindColumn(columnName);
                    return column < 0 ? null : (short)SystemObjects.MaxLength(table!.Columns[column].Type);
                }
            case "QUOTENAME":
                {
                    if (Str(0) is not { } name || name.Length > 128) return null;
                    var quote = args.Count > 1 ? Str(1) : "[";
                    // Any delimiter other than brackets, a double quote or a single quote gives
                    // null in this stub, while SQL Server's QUOTENAME also accepts parentheses,
                    // angle brackets, braces and the backtick.
                    return quote switch
                    {
                        "[" or "]" => "[" + name.Replace("]", "]]") + "]",
                        "\"" => "\"" + name.Replace("\"", "\"\"") + "\"",
                        "'" => "'" + name.Replace("'", "''") + "'",
                        _ => null,
                    };
                }
            case "UPPER":
                return Str(0)?.ToUpperInvariant();
            case "RTRIM":
                return Str(0)?.TrimEnd(' ');
            case "SUBSTRING":
                {
                    var text = Str(0);
                    var start = Int(1);
                    var length = Int(2);
                    if (text is null || start is null || length is null) return null;
                    if (length < 0) throw new SqlError(537, 16, "Invalid length parameter passed to the LEFT or SUBSTRING function.");
                    var from = Math.Clamp(start.Value - 1, 0, text.Length);
                    var to = Math.Clamp(start.Value - 1 + length.Value, 0, text.Length);
                    return to <= from ? "" : text[(int)from..(int)to];
                }
            case "DATALENGTH":
                {
                    var value = Arg(0);
                    var type = TypeOf(args[0], ctx);
                    long? bytes = value switch
                    {
                        null => null,
                        string s => SqlTypes.IsUnicode(type.Kind) ? s.Length * 2L : s.Length,
                        byte[] b => b.Length,
                        _ => SystemObjects.MaxLength(SqlTypes.OfValue(value)),
                    };
                    return bytes is null ? null : SqlTypes.LengthOf(type) == SqlType.Max ? bytes : (object)(int)bytes.Value;
                }
            case "STUFF":
                {
                    var text = Str(0);
                    var start = Int(1);
                    var length = Int(2);
                    if (text is null || start is null || length is null || start < 1 || start > text.Length || length < 0) return null;
                    var rest = (int)Math.Min(text.Length, start.Value - 1 + length.Value);
                    return text[..(int)(start.Value - 1)] + (Str(3) ?? "") + text[rest..];
                }
            case "NCHAR":
                return Int(0) is { } code and >= 0 and <= 0xFFFF ? ((char)code).ToString() : null;
            case "SWITCHOFFSET":
                {
                    var value = Arg(0);
                    if (value is null || Str(1) is not { } zone) return null;
                    var offset = TimeSpan.Parse(zone.TrimStart('+'), CultureInfo.InvariantCulture);
                    var moment = value as DateTimeOffset? ?? new DateTimeOffset((DateTime)SqlTypes.Convert(value, SqlTypes.DateTime2)!, TimeSpan.Zero);
                    return moment.ToOffset(offset);
                }
            case "STATS_DATE":
                // The stand-in keeps no statistics.
                return null;
            case "SERVERPROPERTY":
                return ServerProperty(Str(0) ?? "");
            case "DATABASEPROPERTYEX":
                return Str(0) is { } database && Engine.Databases.TryGetValue(database, out var db) ? DatabaseProperty(db, Str(1) ?? "") : null;
            case "HAS_DBACCESS":
                {
                    if (Str(0) is not { } accessed || !Engine.Databases.TryGetValue(accessed, out var target) || target.Settings.Offline) return null;
                    return SystemObjects.Denied(Engine, LoginName, "CONNECT", target.Name) ? 0 : 1;
                }
            case "HAS_PERMS_BY_NAME":
                return HasPermission(Str(0), Str(1), Str(2) ?? "");
            case "IS_SRVROLEMEMBER":
                return Str(0) is { } role && SystemObjects.IsRoleMember(Engine, args.Count > 1 ? Str(1) ?? LoginName : LoginName, role) is { } member
                    ? (member ? 1 : 0) : null;
            // The argument is ignored and the stub always returns the session's login, whereas SQL
            // Server's SUSER_SNAME(sid) returns the login that owns the given SID.
            case "SUSER_SNAME":
                return LoginName;
            // A login name passed as the argument is ignored here, unlike SQL Server, where
            // SUSER_SID('name') returns the SID of the named login rather than the caller's.
            case "SUSER_SID":
                return SystemObjects.Sid(Engine, LoginName);
            default:
                throw SqlError.UnknownFunction(call.FunctionName.Value);
        }
    }

    private SqlType SystemFunctionType(FunctionCall call, Ctx ctx)
    {
        var args = call.Parameters;
        return call.FunctionName.Value.ToUpperInvariant() switch
        {
            "DB_NAME" => SqlTypes.NVarChar(128),
            "DB_ID" or "HAS_DBACCESS" or "HAS_PERMS_BY_NAME" or "IS_SRVROLEMEMBER" => SqlTypes.Int,
            "OBJECT_NAME" or "OBJECT_SCHEMA_NAME" or "TYPE_NAME" or "SUSER_SNAME" => SqlTypes.SysName,
            "COL_LENGTH" => new SqlType(SqlKind.SmallInt),
            "QUOTENAME" => SqlTypes.NVarChar(258),
            "UPPER" or "RTRIM" or "SUBSTRING" or "STUFF" => StringResultType(TypeOf(args[0], ctx)) is var t && t.Kind is SqlKind.Char or SqlKind.NChar
                ? SqlTypes.StringOf(t.Kind == SqlKind.NChar, t.Length) : StringResultType(TypeOf(args[0], ctx)),
            "DATALENGTH" => SqlTypes.LengthOf(TypeOf(args[0], ctx)) == SqlType.Max ? SqlTypes.BigInt : SqlTypes.Int,
            "NCHAR" => new SqlType(SqlKind.NChar, 1),
            "SWITCHOFFSET" => SqlTypes.DateTimeOffset,
            "STATS_DATE" => SqlTypes.DateTime,
            "SERVERPROPERTY" or "DATABASEPROPERTYEX" => new SqlType(SqlKind.SqlVariant),
            "SUSER_SID" => new SqlType(SqlKind.VarBinary, 85),
            _ => throw SqlError.UnknownFunction(call.FunctionName.Value),
        };
    }

    private Database? DatabaseById(long? id) => id is null ? null : Engine.Databases.Values.FirstOrDefault(d => d.Id == id);

    /// <summary>OBJECT_NAME and OBJECT_SCHEMA_NAME: a table by its id in the current or the given database.</summary>
    private Table? ObjectById(long? id, long? databaseId)
    {
        var db = databaseId is null ? CurrentDatabase : DatabaseById(databaseId);
        return id is null || db is null ? null : db.Schemas.Values.SelectMany(s => s.Tables.Values).FirstOrDefault(t => t.ObjectId == id);
    }

    private object? ServerProperty(string property)
    {
        var options = Engine.Options;
        var since2012 = Engine.Version.Major >= 11;
        // ISCLUSTERED is fixed at 0, COLLATION at a single name, and SERVERNAME equals MACHINENAME
        // in this stub. SQL Server instead reports 1 on a failover cluster instance, the
        // instance's own collation, and machine\instance as SERVERNAME for a named instance.
        return property.ToUpperInvariant() switch
        {
            "PRODUCTVERSION" => options.Version,
            "PRODUCTLEVEL" => options.ProductLevel,
            "PRODUCTUPDATELEVEL" => options.ProductUpdateLevel,
            "PRODUCTMAJORVERSION" => Engine.Version.Major.ToString(CultureInfo.InvariantCulture),
            "EDITION" => options.Edition,
            "ENGINEEDITION" => options.EngineEdition,
            "SERVERNAME" or "MACHINENAME" => options.ServerName,
            "ISCLUSTERED" => 0,
            "ISHADRENABLED" => since2012 ? (options.HadrEnabled ? 1 : 0) : null,
            "COLLATION" => "SQL_Latin1_General_CP1_CI_AS",
            "INSTANCEDEFAULTDATAPATH" or "INSTANCEDEFAULTLOGPATH" => since2012 ? options.DataPath : null,
            _ => null,
        };
    }

    private object? DatabaseProperty(Database db, string property)
    {
        var settings = db.Settings;
        return property.ToUpperInvariant() switch
        {
            "STATUS" => settings.Offline ? "OFFLINE" : "ONLINE",
            "RECOVERY" => settings.Recovery,
            "UPDATEABILITY" => settings.ReadOnly ? "READ_ONLY" : "READ_WRITE",
            "ISAUTOCLOSE" => settings.AutoClose ? 1 : 0,
            "ISAUTOSHRINK" => settings.AutoShrink ? 1 : 0,
            "ISAUTOCREATESTATISTICS" => settings.AutoCreateStatistics ? 1 : 0,
            "ISAUTOUPDATESTATISTICS" => settings.AutoUpdateStatistics ? 1 : 0,
            "ISTORNPAGEDETECTIONENABLED" => settings.PageVerify == "TORN_PAGE_DETECTION" ? 1 : 0,
            // 2016 SP2 on; a database never checked reports 1900-01-01.
            "LASTGOODCHECKDBTIME" => Engine.Version >= new Version(13, 0, 5026) ? settings.LastGoodCheckDb ?? new DateTime(1900, 1, 1) : null,
            _ => null,
        };
    }

    /// <summary>HAS_PERMS_BY_NAME for the server (no securable), a database or an object; NULL for a securable that does not
    /// exist. Everything is granted but what a DENY took away.</summary>
    private object? HasPermission(string? securable, string? securableClass, string permission)
    {
        switch (securableClass?.ToUpperInvariant())
        {
            case null or "SERVER":
                return SystemObjects.Denied(Engine, LoginName, permission) ? 0 : 1;
            case "DATABASE":
                {
                    if (securable is null || !Engine.Databases.TryGetValue(securable, out var db)) return null;
                    return SystemObjects.Denied(Engine, LoginName, permission, db.Name) || SystemObjects.Denied(Engine, LoginName, "CONNECT", db.Name) ? 0 : 1;
                }
            case "OBJECT":
                {
                    if (securable is null || FindTableByText(securable) is not { Schema: { } schema } table) return null;
                    var db = schema.Database.Name;
                    return SystemObjects.Denied(Engine, LoginName, "CONNECT", db) || SystemObjects.Denied(Engine, LoginName, permission, $"{db}.{schema.Name}.{table.Name}") ? 0 : 1;
                }
            default:
                return null;
        }
    }

    /// <summary>Opening a database: 942 when it is offline, 916 when the login may not.</summary>
    private void CheckAccess(Database db)
    {
        if (db.Settings.Offline)
            throw new SqlError(942, 14, $"Database '{db.Name}' cannot be opened because it is offline.", ErrorScope.Batch, 4);
        if (SystemObjects.Denied(Engine, LoginName, "CONNECT", db.Name))
            throw new SqlError(916, 14, $"The server principal \"{LoginName}\" is not able to access the database \"{db.Name}\" under the current security context.", ErrorScope.Batch);
    }

    /// <summary>Reading a table or DMV: 229 for a table whose SELECT was denied, 300 for a server DMV without VIEW SERVER STATE
    /// (the session DMVs show the caller's own session instead).</summary>
    private void CheckRead(Table table)
    {
        if (Engine.Denials.Count == 0 || table.Schema is not { } schema) return;
        if (schema.Name.Equals("sys", StringComparison.OrdinalIgnoreCase) && table.Name.StartsWith("dm_", StringComparison.OrdinalIgnoreCase)
            && table.Name is not ("dm_exec_sessions" or "dm_exec_requests" or "dm_exec_connections"))
        {
            CheckServerState();
            return;
        }
        if (SystemObjects.Denied(Engine, LoginName, "SELECT", $"{schema.Database.Name}.{schema.Name}.{table.Name}"))
            throw new SqlError(229, 14, $"The SELECT permission was denied on the object '{table.Name}', database '{schema.Database.Name}', schema '{schema.Name}'.", ErrorScope.Statement, 5);
    }

    private void CheckServerState()
    {
        if (SystemObjects.Denied(Engine, LoginName, "VIEW SERVER STATE"))
            throw new SqlError(300, 14, "VIEW SERVER STATE permission was denied on object 'server', database 'master'.", ErrorScope.Statement);
    }

    /// <summary>A function of the sys schema: the trace reader wants ALTER TRACE, the DMV functions VIEW SERVER STATE.</summary>
    private void CheckFunction(string name)
    {
        if (name.Equals("fn_trace_gettable", StringComparison.OrdinalIgnoreCase) && SystemObjects.Denied(Engine, LoginName, "ALTER TRACE"))
            throw new SqlError(8189, 14, "You do not have permission to run 'FN_TRACE_GETTABLE'.", ErrorScope.Statement);
        if (name.StartsWith("dm_", StringComparison.OrdinalIgnoreCase) || name.StartsWith("fn_xe", StringComparison.OrdinalIgnoreCase)) CheckServerState();
    }

    // ---- CONVERT styles and @@VERSION

    /// <summary>CONVERT with a style: 1 and 2 between binary and hex text, 112 (yyyymmdd) and 126 (ISO 8601) for dates.</summary>
    private static object? ConvertStyle(object? value, SqlType to, object? style)
    {
        var n = style is null ? 0 : Convert.ToInt32(style, CultureInfo.InvariantCulture);
        if (value is byte[] bytes && SqlTypes.IsString(to.Kind) && n is 1 or 2)
            return SqlTypes.Convert((n == 1 ? "0x" : "") + Convert.ToHexString(bytes), to);
        if (value is string hex && to.Kind is SqlKind.Binary or SqlKind.VarBinary && n is 1 or 2)
            return SqlTypes.Convert(Convert.FromHexString(n == 1 && hex.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? hex[2..] : hex), to);
        // Style 126 here always writes milliseconds, while SQL Server leaves the fraction out when
        // the milliseconds are zero.
        if (value is DateTime date && SqlTypes.IsString(to.Kind) && n is 112 or 126)
            return SqlTypes.Convert(date.ToString(n == 112 ? "yyyyMMdd" : "yyyy-MM-ddTHH:mm:ss.fff", CultureInfo.InvariantCulture), to);
        // Any other style falls through to a plain conversion, so styles that SQL Server formats,
        // such as 101 or 120, come back unformatted in this stub.
        return SqlTypes.Convert(value, to);
    }

    private string VersionText()
    {
        var version = Engine.Version;
        var year = (version.Major, version.Minor) switch
        {
            (8, _) => "2000", (9, _) => "2005", (10, 50) => "2008 R2", (10, _) => "2008", (11, _) => "2012", (12, _) => "2014",
            (13, _) => "2016", (14, _) => "2017", (15, _) => "2019", (16, _) => "2022", _ => "vNext",
        };
        var level = Engine.Options.ProductLevel + (Engine.Options.ProductUpdateLevel is { } update ? "-" + update : "");
        return $"Microsoft SQL Server {year} ({level}) - {Engine.Options.Version} (X64) \n\t{Engine.StartTime:MMM d yyyy}\n\t" +
               $"Copyright (C) Microsoft Corporation\n\t{Engine.Options.Edition} on {System.Runtime.InteropServices.RuntimeInformation.OSDescription}";
    }

    // ---- Extended procedures

    private int MsVer()
    {
        var memory = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;
        var cpus = Environment.ProcessorCount;
        // Only five rows are returned, where SQL Server's xp_msver also lists Language,
        // FileVersion, WindowsVersion and more, and here the rows cannot be narrowed to a single
        // attribute name.
        Output.Add(new SqlResultSet(
        [
            new SqlColumn("Index", new SqlType(SqlKind.SmallInt)), new SqlColumn("Name", SqlTypes.SysName),
            new SqlColumn("Internal_Value", SqlTypes.Int), new SqlColumn("Character_Value", SqlTypes.NVarChar(255)),
        ],
        [
            [(short)1, "ProductName", null, "Microsoft SQL Server"],
            [(short)2, "ProductVersion", Engine.Version.Major * 65536 + Engine.Version.Minor, Engine.Options.Version],
            [(short)4, "Platform", null, OperatingSystem.IsWindows() ? "NT x64" : "Linux x64"],
            [(short)16, "ProcessorCount", cpus, cpus.ToString(CultureInfo.InvariantCulture)],
            [(short)19, "PhysicalMemory", (int)(memory / 1048576), $"{memory / 1048576} ({memory})"],
        ]));
        return 0;
    }

    /// <summary>xp_readerrorlog log, type, search1, search2, start, end, order: the current SQL Server error log (log 0,
    /// type 1) from master.sys.xp_readerrorlog; it needs securityadmin.</summary>
    private int ReadErrorLog(List<object?> args)
    {
        if (SystemObjects.IsRoleMember(Engine, LoginName, "securityadmin") != true && SystemObjects.IsRoleMember(Engine, LoginName, "sysadmin") != true)
            throw new SqlError(229, 14, "The EXECUTE permission was denied on the object 'xp_readerrorlog', database 'mssqlsystemresource', schema 'sys'.", ErrorScope.Statement, 5);
        object? Arg(int i) => i < args.Count ? args[i] : null;
        var table = Engine.Databases["master"].Schemas["sys"].Tables["xp_readerrorlog"];
        IEnumerable<object?[]> rows = table.Rows;
        // Only log 0 of type 1 has rows in this stub, so archived error logs and the SQL Server
        // Agent log (type 2), which SQL Server's xp_readerrorlog reads, come back empty.
        if ((Arg(0) is { } log && Convert.ToInt32(log, CultureInfo.InvariantCulture) != 0) || (Arg(1) is { } type && Convert.ToInt32(type, CultureInfo.InvariantCulture) != 1))
            rows = [];
        foreach (var search in new[] { Arg(2), Arg(3) }.OfType<string>())
            rows = rows.Where(r => r[2] is string text && text.Contains(search, StringComparison.OrdinalIgnoreCase));
        if (Arg(4) is { } start) rows = rows.Where(r => Collation.Compare(r[0]!, SqlTypes.Convert(start, SqlTypes.DateTime)!) >= 0);
        if (Arg(5) is { } end) rows = rows.Where(r => Collation.Compare(r[0]!, SqlTypes.Convert(end, SqlTypes.DateTime)!) <= 0);
        rows = Arg(6) is string order && order.Equals("desc", StringComparison.OrdinalIgnoreCase) ? rows.OrderByDescending(r => (DateTime)r[0]!) : rows.OrderBy(r => (DateTime)r[0]!);
        Output.Add(new SqlResultSet(table.Columns.Select(c => new SqlColumn(c.Name, c.Type, c.Nullable)).ToList(), rows.ToList()));
        return 0;
    }

    /// <summary>sp_adddistributiondb: makes (or takes) the database as the distribution database, with its agents' tables.</summary>
    private int AddDistributionDatabase(string? name)
    {
        if (string.IsNullOrEmpty(name)) throw new SqlError(201, 16, "Procedure or function 'sp_adddistributiondb' expects parameter '@database', which was not supplied.", ErrorScope.Statement, 4);
        var db = Engine.Databases.TryGetValue(name, out var existing) ? existing : Engine.CreateDatabase(name);
        if (db.FindSchema("dbo")!.Tables.ContainsKey("MSdistribution_agents")) return 0;
        SystemObjects.AddDistributionTables(Engine, db);
        db.Settings.IsDistributor = true;
        return 0;
    }

    // ---- DBCC

    private void ExecuteDbcc(DbccStatement dbcc)
    {
        var ctx = new Ctx(this);
        var values = dbcc.Literals.Select(l => l.Value switch
        {
            null => null,
            IdentifierLiteral identifier => identifier.Value,
            var expression => Eval(expression, ctx),
        }).ToList();
        switch (dbcc.Command)
        {
            case DbccCommand.TraceOn or DbccCommand.TraceOff:
                {
                    // Only global flags (-1) are kept; a session's own flags change nothing the stand-in reports.
                    var flags = values.Select(v => Convert.ToInt32(v, CultureInfo.InvariantCulture)).ToList();
                    if (!flags.Contains(-1)) break;
                    foreach (var flag in flags.Where(f => f != -1))
                        if (dbcc.Command == DbccCommand.TraceOn) Engine.TraceFlags.Add(flag);
                        else Engine.TraceFlags.Remove(flag);
                    break;
                }
            case DbccCommand.TraceStatus:
                {
                    var asked = values.Select(v => Convert.ToInt32(v, CultureInfo.InvariantCulture)).Where(f => f != -1).ToList();
                    // Global mirrors Status and Session is always 0 because session-level flags
                    // are not kept, whereas SQL Server shows 1 in Session for a flag turned on for
                    // the session alone.
                    var flags = asked.Count == 0 ? Engine.TraceFlags.ToList() : asked;
                    var type = new SqlType(SqlKind.SmallInt);
                    Output.Add(new SqlResultSet(
                        [new SqlColumn("TraceFlag", type), new SqlColumn("Status", type), new SqlColumn("Global", type), new SqlColumn("Session", type)],
                        flags.Select(f => new object?[] { (short)f, (short)(Engine.TraceFlags.Contains(f) ? 1 : 0), (short)(Engine.TraceFlags.Contains(f) ? 1 : 0), (short)0 }).ToList()));
                    break;
                }
            case DbccCommand.SqlPerf when values is [string what] && what.Equals("WAITSTATS", StringComparison.OrdinalIgnoreCase):
                {
                    CheckServerState();
                    var waits = Engine.Databases["master"].Schemas["sys"].Tables["dm_os_wait_stats"].Rows;
                    Output.Add(new SqlResultSet(
                        [
                            new SqlColumn("Wait Type", SqlTypes.NVarChar(60)), new SqlColumn("Requests", SqlTypes.Float),
                            new SqlColumn("Wait Time", SqlTypes.Float), new SqlColumn("Signal Wait Time", SqlTypes.Float),
                        ],
                        waits.Select(w => new object?[] { w[0], SqlTypes.Convert(w[1], SqlTypes.Float), SqlTypes.Convert(w[2], SqlTypes.Float), SqlTypes.Convert(w[3], SqlTypes.Float) }).ToList()));
                    break;
                }
            case DbccCommand.CheckDB:
                {
                    var db = values.FirstOrDefault() switch
                    {
                        null => CurrentDatabase,
                        string name => Engine.Databases.GetValueOrDefault(name),
                        var id => DatabaseById((long?)SqlTypes.Convert(id, SqlTypes.BigInt)),
                    } ?? throw new SqlError(2520, 16, "Could not find database. Database may be offline or does not exist.", ErrorScope.Statement);
                    // No consistency check runs here; the stub only stamps the last good CHECKDB
                    // time, while SQL Server checks the database's allocation and object
                    // structures and reports any errors it finds.
                    db.Settings.LastGoodCheckDb = (DateTime)SqlTypes.Convert(DateTime.Now, SqlTypes.DateTime)!;
                    break;
                }
            default:
                throw SqlError.NotSupported("DBCC " + dbcc.Command);
        }
        if (!dbcc.Options.Any(o => o.OptionKind == DbccOptionKind.NoInfoMessages))
            Output.Add(new SqlMessage(2528, 0, 1, "DBCC execution completed. If DBCC printed error messages, contact your system administrator.", dbcc.StartLine));
    }

    // ---- DENY

    /// <summary>DENY takes a permission from a login: a server permission, a database's (CONNECT) in the current database, or
    /// SELECT on an object. It does not reach a member of sysadmin.</summary>
    private void Deny(DenyStatement deny)
    {
        foreach (var permission in deny.Permissions.Select(p => string.Join(" ", p.Identifiers.Select(i => i.Value)).ToUpperInvariant()))
        {
            string securable;
            if (deny.SecurityTargetObject?.ObjectName?.MultiPartIdentifier.Identifiers is { Count: > 0 } parts)
            {
                var db = parts.Count == 3 ? parts[0].Value : Session.Database;
                securable = $"{db}.{(parts.Count >= 2 ? parts[^2].Value : "dbo")}.{parts[^1].Value}";
            }
            else
                securable = permission.Contains("SERVER", StringComparison.Ordinal) || permission.Contains("ANY", StringComparison.Ordinal) || permission == "ALTER TRACE"
                    ? "" : Session.Database;
            foreach (var principal in deny.Principals)
                Engine.Denials.Add((principal.Identifier.Value.ToUpperInvariant(), permission, securable.ToUpperInvariant()));
        }
    }

    // ---- CREATE and ALTER DATABASE

    private void CreateDatabase(CreateDatabaseStatement create)
    {
        if (Session.TranCount > 0)
            throw new SqlError(226, 16, "CREATE DATABASE statement not allowed within multi-statement transaction.", ErrorScope.Statement, 6);
        var name = create.DatabaseName.Value;
        var declarations = create.FileGroups.SelectMany(g => g.FileDeclarations).Select(d => (Declaration: d, Log: false))
            .Concat(create.LogOn.Select(d => (Declaration: d, Log: true))).ToList();
        var files = new List<DatabaseFile>();
        var nextId = 3;
        foreach (var (declaration, log) in declarations)
        {
            var id = !log && !files.Any(f => !f.IsLog) ? 1 : log && !files.Any(f => f.IsLog) ? 2 : nextId++;
            files.Add(ApplyFile(new DatabaseFile(id, log, log ? name + "_log" : name, Engine.Options.DataPath + name + (log ? "_log.ldf" : ".mdf")), declaration));
        }
        Engine.CreateDatabase(name, files.OrderBy(f => f.Id));
    }

    private Database AlteredDatabase(Identifier? name) => name is null ? CurrentDatabase
        : Engine.Databases.GetValueOrDefault(name.Value)
          ?? throw new SqlError(5011, 14, $"User does not have permission to alter database '{name.Value}', the database does not exist, or the database is not in a state that allows access checks.", ErrorScope.Statement);

    private void AlterDatabase(AlterDatabaseSetStatement alter)
    {
        var settings = AlteredDatabase(alter.DatabaseName).Settings;
        foreach (var option in alter.Options)
        {
            switch (option)
            {
                case RecoveryDatabaseOption recovery:
                    settings.Recovery = recovery.Value switch { RecoveryDatabaseOptionKind.Simple => "SIMPLE", RecoveryDatabaseOptionKind.BulkLogged => "BULK_LOGGED", _ => "FULL" };
                    break;
                case PageVerifyDatabaseOption verify:
                    settings.PageVerify = verify.Value switch { PageVerifyDatabaseOptionKind.TornPageDetection => "TORN_PAGE_DETECTION", PageVerifyDatabaseOptionKind.None => "NONE", _ => "CHECKSUM" };
                    break;
                case LiteralDatabaseOption { OptionKind: DatabaseOptionKind.CompatibilityLevel } level:
                    settings.CompatibilityLevel = Convert.ToInt32(Eval(level.Value, new Ctx(this)), CultureInfo.InvariantCulture);
                    break;
                case QueryStoreDatabaseOption queryStore:
                    settings.QueryStore = queryStore.OptionState != OptionState.Off;
                    break;
                case OnOffDatabaseOption onOff:
                    {
                        var on = onOff.OptionState == OptionState.On;
                        switch (onOff.OptionKind)
                        {
                            case DatabaseOptionKind.AutoClose: settings.AutoClose = on; break;
                            case DatabaseOptionKind.AutoShrink: settings.AutoShrink = on; break;
                            case DatabaseOptionKind.AutoCreateStatistics: settings.AutoCreateStatistics = on; break;
                            case DatabaseOptionKind.AutoUpdateStatistics: settings.AutoUpdateStatistics = on; break;
                            case DatabaseOptionKind.Trustworthy: settings.Trustworthy = on; break;
                            case DatabaseOptionKind.AllowSnapshotIsolation: settings.SnapshotIsolation = on; break;
                            case DatabaseOptionKind.ReadCommittedSnapshot: settings.ReadCommittedSnapshot = on; break;
                            default: throw SqlError.NotSupported(onOff.OptionKind.ToString());
                        }
                        break;
                    }
                case { OptionKind: DatabaseOptionKind.ReadOnly or DatabaseOptionKind.ReadWrite }:
                    settings.ReadOnly = option.OptionKind == DatabaseOptionKind.ReadOnly;
                    break;
                case { OptionKind: DatabaseOptionKind.Offline or DatabaseOptionKind.Online }:
                    settings.Offline = option.OptionKind == DatabaseOptionKind.Offline;
                    break;
                default:
                    throw SqlError.NotSupported(option.OptionKind.ToString());
            }
        }
    }

    private void AlterDatabaseFiles(Identifier? databaseName, IEnumerable<FileDeclaration> declarations, bool add, bool log)
    {
        var db = AlteredDatabase(databaseName);
        foreach (var declaration in declarations)
        {
            var name = FileOption<NameFileDeclarationOption>(declaration)?.LogicalFileName is { } logical ? logical.Identifier?.Value ?? logical.Value : null;
            if (add)
            {
                var file = new DatabaseFile(db.Files.Max(f => f.Id) + 1, log, name ?? "", Engine.Options.DataPath + name + (log ? ".ldf" : ".ndf"));
                db.Files.Add(ApplyFile(file, declaration));
                continue;
            }
            var existing = db.Files.FirstOrDefault(f => Collation.CompareStrings(f.Name, name ?? "") == 0)
                ?? throw new SqlError(5041, 16, $"MODIFY FILE failed. File '{name}' does not exist.", ErrorScope.Statement);
            ApplyFile(existing, declaration);
        }
    }

    private static T? FileOption<T>(FileDeclaration declaration) where T : FileDeclarationOption => declaration.Options.OfType<T>().FirstOrDefault();

    /// <summary>FILENAME, SIZE, MAXSIZE and FILEGROWTH of a file declaration, sizes in pages (MB when no unit is given).</summary>
    private DatabaseFile ApplyFile(DatabaseFile file, FileDeclaration declaration)
    {
        int Pages(Literal literal, MemoryUnit unit)
        {
            var value = Convert.ToDecimal(Eval(literal, new Ctx(this)), CultureInfo.InvariantCulture);
            return (int)(unit switch
            {
                MemoryUnit.KB => value / 8,
                MemoryUnit.GB => value * 131072,
                MemoryUnit.TB => value * 134217728,
                _ => value * 128,
            });
        }
        if (FileOption<FileNameFileDeclarationOption>(declaration) is { } fileName) file.PhysicalName = fileName.OSFileName.Value;
        if (FileOption<SizeFileDeclarationOption>(declaration) is { } size) file.Size = Pages(size.Size, size.Units);
        if (FileOption<MaxSizeFileDeclarationOption>(declaration) is { } max) file.MaxSize = max.Unlimited ? -1 : Pages(max.MaxSize, max.Units);
        if (FileOption<FileGrowthFileDeclarationOption>(declaration) is { } growth)
        {
            file.IsPercentGrowth = growth.Units == MemoryUnit.Percent;
            file.Growth = file.IsPercentGrowth ? Convert.ToInt32(Eval(growth.GrowthIncrement, new Ctx(this)), CultureInfo.InvariantCulture)
                : Pages(growth.GrowthIncrement, growth.Units);
        }
        return file;
    }
}
