using System.Collections;
using System.Data.Common;
using System.Globalization;
using OblaLin.Core.Instances;

namespace OblaLin.Collectors;

/// <summary>
/// Async ADO.NET helpers shared by the collectors: running queries, mapping rows and building
/// version-dependent T-SQL fragments.
/// </summary>
internal static class Db
{
    /// <summary>Per-command timeout applied to every collection query.</summary>
    public const int CommandTimeoutSeconds = 30;

    /// <summary>
    /// Database name of the connection's current context; the query takes no parameters.
    /// </summary>
    public const string CurrentDatabaseSql = "SELECT DB_NAME()";

    /// <summary>
    /// Minutes the server's local clock runs ahead of UTC; negative west of UTC. For example, a
    /// server at UTC+2 returns 120.
    /// </summary>
    public const string UtcOffsetSql = "SELECT DATEDIFF(minute, GETUTCDATE(), GETDATE())";

    /// <summary>
    /// Runs <paramref name="sql"/> and returns the rows of its first result set, each read through <paramref name="map"/>.
    /// </summary>
    public static Task<List<T>> QueryAsync<T>(DbConnection connection, string sql, Func<Row, T> map, CancellationToken cancellationToken)
        => QueryAsync(connection, sql, map, CommandTimeoutSeconds, cancellationToken);

    /// <summary>
    /// Returns an empty list when the first result set has no rows. The command and reader are
    /// disposed even when the map throws or the token cancels.
    /// </summary>
    public static async Task<List<T>> QueryAsync<T>(DbConnection connection, string sql, Func<Row, T> map, int timeoutSeconds, CancellationToken cancellationToken)
    {
        await using DbCommand command = connection.CreateCommand();
        command.CommandText = sql;
        command.CommandTimeout = timeoutSeconds;
        await using DbDataReader reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        List<T> rows = new();
        // One Row wraps the reader for the whole loop, so map must copy values out; a Row kept
        // past the call sees whatever row the reader has moved on to.
        Row row = new(reader);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            rows.Add(map(row));
        }
        return rows;
    }

    /// <summary>
    /// Null means no rows came back. Any rows after the first are read and then dropped.
    /// </summary>
    public static async Task<T?> QuerySingleAsync<T>(DbConnection connection, string sql, Func<Row, T> map, CancellationToken cancellationToken)
        where T : class
    {
        List<T> rows = await QueryAsync(connection, sql, map, cancellationToken).ConfigureAwait(false);
        return rows.Count > 0 ? rows[0] : null;
    }

    /// <summary>Wraps a value as a SQL string literal, doubling embedded single quotes.</summary>
    public static string Literal(string value) => "N'" + value.Replace("'", "''", StringComparison.Ordinal) + "'";

    /// <summary>Extracts the numeric error from a provider exception (<c>SqlException.Number</c>) without
    /// taking a provider dependency, covering both <c>Number</c> and a multi-error collection's <c>NativeError</c>.</summary>
    public static int? ErrorNumber(DbException exception)
    {
        ArgumentNullException.ThrowIfNull(exception);

        // Reflection keeps the provider type out of this assembly. A Number property that is not
        // an int falls through to the error collection.
        if (exception.GetType().GetProperty("Number")?.GetValue(exception) is int number)
        {
            return number;
        }

        if (exception.GetType().GetProperty("Errors")?.GetValue(exception) is IEnumerable errors)
        {
            foreach (object error in errors)
            {
                // A zero NativeError is skipped, so the first nonzero entry wins. When every entry
                // is zero the result is null.
                if (error.GetType().GetProperty("NativeError")?.GetValue(error) is int nativeError && nativeError != 0)
                {
                    return nativeError;
                }
            }
        }

        return null;
    }

    /// <summary>Brackets a name, doubling embedded <c>]</c>.</summary>
    public static string Identifier(string name) => "[" + name.Replace("]", "]]", StringComparison.Ordinal) + "]";

    /// <summary>Executes a command that returns no rowset.</summary>
    public static async Task ExecuteAsync(DbConnection connection, string sql, CancellationToken cancellationToken)
    {
        // Checked here so a null connection fails before CreateCommand is reached.
        ArgumentNullException.ThrowIfNull(connection);

        await using DbCommand command = connection.CreateCommand();
        command.CommandText = sql;
        command.CommandTimeout = CommandTimeoutSeconds;
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>T-SQL expression for when the SQL Server process started. Uses
    /// <c>sys.dm_os_sys_info.sqlserver_start_time</c> on SQL 2008 and later, <c>tempdb.create_date</c> on SQL 2005
    /// and <c>master.dbo.sysprocesses</c> below that. Same value on all versions — <c>tempdb</c> is always
    /// recreated on instance restart.</summary>
    public static string StartTimeExpression(SqlServerVersion version)
        => version.Major switch
        {
            >= 10 => "(SELECT sqlserver_start_time FROM sys.dm_os_sys_info)",
            9 => "(SELECT create_date FROM sys.databases WHERE database_id = 2)",
            _ => "(SELECT login_time FROM master.dbo.sysprocesses WHERE spid = 1)",
        };

    /// <summary>
    /// Returns a single row with a single column, which StartTimeAsync reads as row zero.
    /// </summary>
    public static string StartTimeSql(SqlServerVersion version) => "SELECT " + StartTimeExpression(version);

    /// <summary>
    /// Indexes row zero with no check, so an empty result throws instead of returning a default.
    /// </summary>
    public static async Task<DateTime> StartTimeAsync(DbConnection connection, SqlServerVersion version, CancellationToken cancellationToken)
        => (await QueryAsync(connection, StartTimeSql(version), r => r.DateTime(0), cancellationToken).ConfigureAwait(false))[0];
}

/// <summary>
/// Reads the columns of the reader's current row by ordinal.
/// </summary>
internal sealed class Row(DbDataReader reader)
{
    /// <summary>
    /// Ordinals are zero-based and follow the SELECT list order of the query that is running.
    /// </summary>
    public bool IsNull(int ordinal) => reader.IsDBNull(ordinal);

    // Converted with the invariant culture; trailing whitespace is trimmed.
    public string String(int ordinal) => Convert.ToString(reader.GetValue(ordinal), CultureInfo.InvariantCulture)!.TrimEnd();

    /// <summary>
    /// Checked for DBNull first because String would turn DBNull into an empty string.
    /// </summary>
    public string? NullableString(int ordinal) => reader.IsDBNull(ordinal) ? null : String(ordinal);

    public long Long(int ordinal) => Convert.ToInt64(reader.GetValue(ordinal), CultureInfo.InvariantCulture);

    public long? NullableLong(int ordinal) => reader.IsDBNull(ordinal) ? null : Long(ordinal);

    public int Int(int ordinal) => Convert.ToInt32(reader.GetValue(ordinal), CultureInfo.InvariantCulture);

    public int? NullableInt(int ordinal) => reader.IsDBNull(ordinal) ? null : Int(ordinal);

    public double Double(int ordinal) => Convert.ToDouble(reader.GetValue(ordinal), CultureInfo.InvariantCulture);

    /// <summary>
    /// DBNull reads as false, and any nonzero number reads as true. A value that cannot convert to
    /// Int64 throws.
    /// </summary>
    public bool Bool(int ordinal) => !reader.IsDBNull(ordinal) && Convert.ToInt64(reader.GetValue(ordinal), CultureInfo.InvariantCulture) != 0;

    /// <summary>
    /// No DateTimeKind is set here, so a caller that needs UTC has to apply it.
    /// </summary>
    public DateTime DateTime(int ordinal) => Convert.ToDateTime(reader.GetValue(ordinal), CultureInfo.InvariantCulture);

    public DateTime? NullableDateTime(int ordinal) => reader.IsDBNull(ordinal) ? null : DateTime(ordinal);

    public int FieldCount => reader.FieldCount;

    /// <summary>Reads a binary value as a hex string, trimming trailing zero bytes; null when nothing remains.</summary>
    public string? NullableHex(int ordinal)
    {
        if (reader.IsDBNull(ordinal) || reader.GetValue(ordinal) is not byte[] bytes)
        {
            return null;
        }
        int length = bytes.Length;
        // For example, bytes 0A 0B 00 00 give "0A0B", and an all-zero array gives null.
        while (length > 0 && bytes[length - 1] == 0)
        {
            length--;
        }
        return length == 0 ? null : Convert.ToHexString(bytes, 0, length);
    }
}
