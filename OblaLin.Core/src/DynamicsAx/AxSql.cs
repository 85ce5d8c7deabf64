using System.Globalization;
using System.Text;

namespace OblaLin.Core.DynamicsAx;

/// <summary>
/// Constructing SQL Server text for the analysis layer.
/// </summary>
public static class AxSql
{
    /// <summary>
    /// Lock timeout in milliseconds that <see cref="Batch" /> sets.
    /// </summary>
    public const int LockTimeoutMilliseconds = 2000;

    /// <summary>
    /// SQL Server's error number for an exceeded lock request timeout.
    /// </summary>
    public const int LockTimeoutError = 1222;

    public const int CommandTimeoutSeconds = 15;

    public static string Identifier(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        // Closing brackets are doubled so a name such as "a]b" becomes "[a]]b]" and cannot end the
        // delimiter early.
        return "[" + name.Replace("]", "]]", StringComparison.Ordinal) + "]";
    }

    /// <summary>
    /// Unicode string literal. Single quotes are doubled, nothing else is escaped.
    /// </summary>
    public static string Literal(string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        // A value "it's" becomes N'it''s'; the N prefix keeps non-Latin characters intact.
        return "N'" + value.Replace("'", "''", StringComparison.Ordinal) + "'";
    }

    public static string Number(long value) => value.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Runs <see cref="Batch" /> of <paramref name="innerSql" /> in the given database through its
    /// <c>sys.sp_executesql</c>, followed by the statements of <see cref="Reset" />. The database name
    /// is delimited with <see cref="Identifier" />, the batch is embedded with <see cref="Literal" />.
    /// </summary>
    public static string InDatabase(string database, string innerSql, AxReadIsolation isolation = AxReadIsolation.ReadCommitted) =>
        "EXEC " + Identifier(database) + ".sys.sp_executesql " + Literal(Batch(innerSql, isolation)) + ";\n" +
        "SET LOCK_TIMEOUT 5000; SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED;";

    /// <summary>
    /// Lock timeout and isolation statements that set the session back after a database-targeted
    /// batch. Emits no <c>NOCOUNT</c>.
    /// </summary>
    public const string Reset = "SET LOCK_TIMEOUT 5000; SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED;";

    /// <summary>
    /// <c>NOCOUNT</c>, <see cref="LockTimeoutMilliseconds" /> and the isolation level, followed by
    /// <paramref name="innerSql" />.
    /// </summary>
    public static string Batch(string innerSql, AxReadIsolation isolation = AxReadIsolation.ReadCommitted)
    {
        ArgumentNullException.ThrowIfNull(innerSql);
        // The lock timeout makes a blocked read fail with error 1222 after 2000 ms instead of
        // waiting on the ERP's locks.
        return new StringBuilder()
            .Append("SET NOCOUNT ON; SET LOCK_TIMEOUT ")
            .Append(LockTimeoutMilliseconds.ToString(CultureInfo.InvariantCulture))
            .Append("; ")
            .Append(isolation == AxReadIsolation.Snapshot
                ? "SET TRANSACTION ISOLATION LEVEL SNAPSHOT; "
                : "SET TRANSACTION ISOLATION LEVEL READ COMMITTED; ")
            .Append(innerSql)
            .ToString();
    }
}

/// <summary>
/// One query, either measurable against this database or not. Where a measurable query cannot
/// answer everything, it says so in <see cref="Notes" />.
/// </summary>
public sealed record AxQuery
{
    private AxQuery(string? sql, string? notMeasurable, IReadOnlyList<string> notes)
    {
        Sql = sql;
        NotMeasurable = notMeasurable;
        Notes = notes;
    }

    public string? Sql { get; }

    public string? NotMeasurable { get; }

    public IReadOnlyList<string> Notes { get; }

    /// <summary>
    /// Sql and NotMeasurable are never both set: Ok gives SQL, Unmeasurable gives only the reason
    /// and empty notes.
    /// </summary>
    public bool IsMeasurable => Sql is not null;

    public static AxQuery Ok(string sql, IReadOnlyList<string>? notes = null) => new(sql, null, notes ?? []);

    public static AxQuery Unmeasurable(string reason) => new(null, reason, []);
}

/// <summary>
/// Building a column list where a column may be missing on the database's version.
///
/// Columns that are part of a query's identity are required: a query that silently measures the
/// wrong row set is the one outcome this tool does not want. A required column that is missing
/// makes the query unmeasurable.
///
/// Other columns fall back to a NULL of the given type and, where what is lost is given, say so in
/// <see cref="Notes" />: those queries still answer what they can.
/// </summary>
public sealed class AxSelect(AxDatabase database, string table, string alias)
{
    private readonly List<string> _missingRequired = [];
    private readonly List<string> _notes = [];
    private readonly List<string> _columns = [];

    public IReadOnlyList<string> MissingRequired => _missingRequired;

    public IReadOnlyList<string> Notes => _notes;

    public string Table => table;

    /// <summary>
    /// A present column is returned qualified by the alias; a missing one becomes a typed NULL so
    /// the select list keeps its shape and position.
    /// </summary>
    public string Column(string column, string nullType = "int", bool required = false, string? whatIsLost = null)
    {
        if (database.HasColumn(table, column))
            return alias + "." + AxSql.Identifier(column);

        // A missing required column is only recorded here; the caller has to check MissingReason
        // and mark the query unmeasurable.
        if (required)
            _missingRequired.Add($"{database.Schema}.{table}.{column}");
        else if (whatIsLost is not null)
            _notes.Add($"Kolonnen {database.Schema}.{table}.{column} findes ikke: {whatIsLost}");

        // nullType is inserted as raw SQL text and must be a valid type name.
        return "CAST(NULL AS " + nullType + ")";
    }

    public AxSelect Add(string column, string nullType = "int", bool required = false, string? whatIsLost = null)
    {
        _columns.Add(Column(column, nullType, required, whatIsLost));
        return this;
    }

    public AxSelect AddExpression(string expression)
    {
        _columns.Add(expression);
        return this;
    }

    public string SelectList => string.Join(", ", _columns);

    /// <summary>
    /// Null means no required column is missing; the message uses singular or plural by count.
    /// </summary>
    public string? MissingReason() => _missingRequired.Count == 0
        ? null
        : $"Ikke målbar: {database.Database} mangler {(_missingRequired.Count == 1 ? "kolonnen" : "kolonnerne")} " +
          $"{string.Join(", ", _missingRequired)}, som {AxVersions.Text(database.Version)}-skemaet " +
          "forventes at have. Skemaet afviger fra det kendte, så tjekket springes over.";
}
