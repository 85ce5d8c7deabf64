// Stand-in for SQL Server: the in-memory catalog of the T-SQL engine: databases, schemas, tables, columns, indexes.
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn.Engine;

internal sealed class Database(string name, int id)
{
    private int _nextObjectId = 1_000_000 + id * 100_000;
    private int _nextSchemaId = 5;

    public string Name { get; } = name;
    public int Id { get; } = id;
    public Dictionary<string, Schema> Schemas { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>What sys.databases shows of the database, set by CREATE and ALTER DATABASE.</summary>
    public DatabaseSettings Settings { get; } = new();

    /// <summary>The files sys.master_files and sys.database_files show.</summary>
    public List<DatabaseFile> Files { get; } = [];

    /// <summary>The last rowversion value handed out in the database.</summary>
    public long RowVersion { get; set; }

    public int NewObjectId() => _nextObjectId += 16;

    public Schema? FindSchema(string name) => Schemas.GetValueOrDefault(name);

    /// <summary>Adds a schema; the fixed ones (dbo 1, guest 2, INFORMATION_SCHEMA 3, sys 4) keep SQL Server's ids.</summary>
    public Schema AddSchema(string name, int? id = null)
    {
        var schema = new Schema(name, id ?? _nextSchemaId++, this);
        Schemas[name] = schema;
        return schema;
    }

}

/// <summary>The options of a database as sys.databases and DATABASEPROPERTYEX report them.</summary>
internal sealed class DatabaseSettings
{
    public DateTime CreateDate { get; set; }
    public string Recovery { get; set; } = "FULL";
    public int CompatibilityLevel { get; set; }
    public string PageVerify { get; set; } = "CHECKSUM";
    public bool AutoClose { get; set; }
    public bool AutoShrink { get; set; }
    public bool ReadOnly { get; set; }
    public bool Trustworthy { get; set; }
    public bool AutoCreateStatistics { get; set; } = true;
    public bool AutoUpdateStatistics { get; set; } = true;
    public bool QueryStore { get; set; }
    public bool SnapshotIsolation { get; set; }
    public bool ReadCommittedSnapshot { get; set; }
    public bool Offline { get; set; }
    public bool IsDistributor { get; set; }
    public DateTime? LastGoodCheckDb { get; set; }
}

/// <summary>A database file; sizes in 8 KB pages, growth in pages or percent, max size -1 for unlimited.</summary>
internal sealed class DatabaseFile(int id, bool log, string name, string physicalName)
{
    public int Id { get; } = id;
    public bool IsLog { get; } = log;
    public string Name { get; set; } = name;
    public string PhysicalName { get; set; } = physicalName;
    public int Size { get; set; } = 1024;
    public int Growth { get; set; } = 8192;
    public bool IsPercentGrowth { get; set; }
    public int MaxSize { get; set; } = log ? 268435456 : -1;
}

internal sealed class Schema(string name, int id, Database database)
{
    public string Name { get; } = name;
    public int Id { get; } = id;
    public Database Database { get; } = database;
    public Dictionary<string, Table> Tables { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Table-valued functions of this schema (such as DMV functions SystemObjects adds).</summary>
    public Dictionary<string, TableFunction> Functions { get; } = new(StringComparer.OrdinalIgnoreCase);
}

/// <summary>A table-valued function: its columns and the rows it gives for the arguments.</summary>
internal sealed record TableFunction(IReadOnlyList<Column> Columns, Func<Session, IReadOnlyList<object?>, IEnumerable<object?[]>> Rows);

internal sealed class Column(string name, SqlType type, bool nullable = true)
{
    public string Name { get; set; } = name;
    public SqlType Type { get; set; } = type;
    public bool Nullable { get; set; } = nullable;
    public long? IdentitySeed { get; set; }
    public long IdentityIncrement { get; set; } = 1;
    public ScalarExpression? Default { get; set; }
    public string? DefaultName { get; set; }
    public bool IsIdentity => IdentitySeed.HasValue;

    /// <summary>A rowversion (timestamp) column, filled from the database's counter on insert.</summary>
    public bool IsRowVersion { get; set; }

    public Column Clone() => (Column)MemberwiseClone();
}

/// <summary>A primary key, unique constraint or index. Unique ones keep their keys for the duplicate check.</summary>
internal sealed class TableIndex(string name, int[] columns, bool unique, bool primaryKey, bool constraint, bool clustered)
{
    public string Name { get; } = name;
    public int[] Columns { get; set; } = columns;
    public bool Unique { get; } = unique;
    public bool PrimaryKey { get; } = primaryKey;
    public bool IsConstraint { get; } = constraint;
    public bool Clustered { get; } = clustered;

    /// <summary>Which key columns sort descending, and the INCLUDE columns of a nonclustered index.</summary>
    public bool[] Descending { get; init; } = [];
    public int[] Included { get; init; } = [];

    /// <summary>The WHERE of a filtered index and the test that applies it to a row.</summary>
    public BooleanExpression? Filter { get; init; }
    public Func<object?[], bool>? FilterTest { get; set; }

    public Dictionary<object?[], object?[]> Keys { get; } = new(Collation.RowComparer.Instance);

    public object?[] KeyOf(object?[] row)
    {
        var key = new object?[Columns.Length];
        for (var i = 0; i < key.Length; i++) key[i] = row[Columns[i]];
        return key;
    }

    public bool Covers(object?[] row) => FilterTest is null || FilterTest(row);
}

/// <summary>A CHECK constraint and the test that applies it to a row.</summary>
internal sealed record CheckConstraint(string Name, BooleanExpression Predicate, Func<object?[], bool?> Test);

internal sealed class Table
{
    private Dictionary<string, int> _columnIndex = new(StringComparer.OrdinalIgnoreCase);

    public Table(string name, Schema? schema, int objectId, IEnumerable<Column> columns)
    {
        Name = name;
        Schema = schema;
        ObjectId = objectId;
        SetColumns(columns.ToList());
    }

    public string Name { get; }
    /// <summary>Null for a table variable.</summary>
    public Schema? Schema { get; }
    public int ObjectId { get; }
    public List<Column> Columns { get; private set; } = [];
    public List<object?[]> Rows { get; set; } = [];
    public List<TableIndex> Indexes { get; } = [];
    public List<CheckConstraint> Checks { get; } = [];

    /// <summary>Goes up with every change of the rows, so cached lookups know when they are stale.</summary>
    public int Version { get; set; }

    private readonly Dictionary<string, (int Version, Dictionary<object?[], List<object?[]>> Map)> _lookups = new();

    /// <summary>The rows grouped by the values of some columns (rows with a NULL among them left out), built on demand and
    /// kept until the rows change: the stand-in's index seek.</summary>
    public Dictionary<object?[], List<object?[]>> Lookup(int[] columns)
    {
        var name = string.Join(",", columns);
        if (_lookups.TryGetValue(name, out var cached) && cached.Version == Version) return cached.Map;
        var map = new Dictionary<object?[], List<object?[]>>(Collation.RowComparer.Instance);
        foreach (var row in Rows)
        {
            var key = new object?[columns.Length];
            for (var i = 0; i < key.Length; i++) key[i] = row[columns[i]];
            if (Array.IndexOf(key, null) >= 0) continue;
            if (!map.TryGetValue(key, out var list)) map[key] = list = [];
            list.Add(row);
        }
        _lookups[name] = (Version, map);
        return map;
    }

    /// <summary>The last identity value handed out; null until the first.</summary>
    public long? IdentityCurrent { get; set; }

    /// <summary>When set, the rows are computed on every read (system views SystemObjects adds).</summary>
    public Func<Session, IEnumerable<object?[]>>? Provider { get; init; }

    public bool IsVariable => Schema is null;

    /// <summary>A system view the engine computes (sys.databases, sys.objects ...): it takes no rows from DML.</summary>
    public bool SystemView { get; init; }

    /// <summary>schema.table, as SQL Server names the object in messages.</summary>
    public string QualifiedName => Schema is null ? Name : $"{Schema.Name}.{Name}";

    public void SetColumns(List<Column> columns)
    {
        Columns = columns;
        _columnIndex = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < columns.Count; i++) _columnIndex.TryAdd(columns[i].Name, i);
    }

    public int FindColumn(string name) => _columnIndex.TryGetValue(name, out var i) ? i : -1;

    public IEnumerable<object?[]> Read(Session session) => Provider is null ? Rows : Provider(session);

    /// <summary>Formats a key as SQL Server's duplicate-key messages do: (1, abc, &lt;NULL&gt;).</summary>
    public static string FormatKey(object?[] key) =>
        "(" + string.Join(", ", key.Select(v => v is null ? "<NULL>" : SqlTypes.Format(v, SqlTypes.OfValue(v)))) + ")";

    public static string NewConstraintName(string prefix, string table, int objectId) =>
        $"{prefix}__{(table.Length > 8 ? table[..8] : table)}__{((uint)objectId * 2654435761u):X8}{(uint)objectId:X8}";
}
