// Stand-in for SQL Server: the seam between the TDS listener and the in-memory T-SQL engine.
namespace SqlServerStandIn;

/// <summary>The SQL Server data types the engine stores and the listener describes on the wire.</summary>
public enum SqlKind
{
    Bit, TinyInt, SmallInt, Int, BigInt, Real, Float, Decimal, Money, SmallMoney,
    Char, VarChar, NChar, NVarChar, Binary, VarBinary,
    Date, Time, DateTime, SmallDateTime, DateTime2, DateTimeOffset,
    UniqueIdentifier, Xml, SqlVariant,
}

/// <summary>A column or parameter type. <see cref="Length"/> counts characters (bytes for binary),
/// <see cref="Max"/> for (max). CLR values: Bit bool, TinyInt byte, SmallInt short, Int int, BigInt long,
/// Real float, Float double, Decimal/Money/SmallMoney decimal, character types and Xml string,
/// binary types byte[], Date/DateTime/SmallDateTime/DateTime2 DateTime, Time TimeSpan,
/// DateTimeOffset DateTimeOffset, UniqueIdentifier Guid, SqlVariant any of these; null is NULL.</summary>
public sealed record SqlType(SqlKind Kind, int Length = 0, byte Precision = 0, byte Scale = 0)
{
    public const int Max = -1;
}

public sealed record SqlColumn(string Name, SqlType Type, bool Nullable = true);

public abstract record SqlOutput;

/// <summary>Rows a statement returns to the client.</summary>
public sealed record SqlResultSet(IReadOnlyList<SqlColumn> Columns, IReadOnlyList<object?[]> Rows) : SqlOutput;

/// <summary>Rows a data-modifying statement touched (not emitted under SET NOCOUNT ON).</summary>
public sealed record SqlRowCount(long Count) : SqlOutput;

/// <summary>An error (severity above 10) or an informational message such as PRINT.</summary>
public sealed record SqlMessage(int Number, byte Severity, byte State, string Text, int LineNumber = 1, string? Procedure = null) : SqlOutput;

/// <summary>The value of an OUTPUT parameter of an RPC call.</summary>
public sealed record SqlReturnValue(string Name, SqlType Type, object? Value) : SqlOutput;

/// <summary>A parameter of an RPC request as the client sent it.</summary>
public sealed record SqlParameterValue(string Name, SqlType Type, object? Value, bool IsOutput = false);

/// <summary>What the client said of itself at login.</summary>
public sealed record SqlLogin(string LoginName, string? Database, string HostName, string ProgramName, string ClientInterface);

/// <summary>An error raised outside a batch (login, opening a database, transaction requests).</summary>
public sealed class SqlErrorException(int number, byte severity, byte state, string message) : Exception(message)
{
    public int Number { get; } = number;
    public byte Severity { get; } = severity;
    public byte State { get; } = state;
}

public interface ISqlEngine
{
    /// <summary>Opens a session after the listener accepted the login; throws
    /// <see cref="SqlErrorException"/> 4060 for a database that does not exist.</summary>
    ISqlSession OpenSession(SqlLogin login);
}

/// <summary>One connection's state. Each request runs to its end before the call returns; the
/// engine serialises requests across sessions itself.</summary>
public interface ISqlSession : IDisposable
{
    short SessionId { get; }
    string Database { get; }

    /// <summary>Non-zero while a transaction is open; the listener reports changes as ENVCHANGE.</summary>
    long TransactionDescriptor { get; }

    IReadOnlyList<SqlOutput> ExecuteBatch(string sql, CancellationToken cancellationToken);

    /// <summary>An RPC request: <c>sp_executesql</c> (first parameter the statement, second the
    /// parameter declarations, then the values) or another procedure by name.</summary>
    IReadOnlyList<SqlOutput> ExecuteRpc(string procedure, IReadOnlyList<SqlParameterValue> parameters, CancellationToken cancellationToken);

    void BeginTransaction();
    void CommitTransaction();
    void RollbackTransaction();

    /// <summary>sp_reset_connection: back to the login's database and default settings, open transaction rolled back.</summary>
    void Reset();
}
