// Stand-in for SQL Server: the in-memory T-SQL engine behind the TDS listener.
using Microsoft.SqlServer.TransactSql.ScriptDom;
using SqlServerStandIn.Engine;

namespace SqlServerStandIn;

/// <summary>Databases, sessions and the parse cache. Requests from all sessions run one at a time under <see cref="Gate"/>;
/// an application-lock wait releases it while it waits.</summary>
public sealed class SqlEngine : ISqlEngine
{
    private const int ParseCacheLimit = 4096;
    private readonly Dictionary<string, TSqlScript> _parsed = new(StringComparer.Ordinal);
    private readonly List<Action<Database>> _systemObjects = [];
    private int _nextDatabaseId = 5;
    private int _nextSessionId = 51;
    private long _nextTransactionId = 0x1_0000_0000;

    public SqlEngine()
    {
        foreach (var (name, id) in new[] { ("master", 1), ("tempdb", 2), ("model", 3), ("msdb", 4) })
            AddDatabase(name, id);
    }

    /// <summary>Held for the whole of each request.</summary>
    internal object Gate { get; } = new();

    internal Dictionary<string, Database> Databases { get; } = new(StringComparer.OrdinalIgnoreCase);

    internal List<Session> Sessions { get; } = [];

    internal AppLocks AppLocks { get; } = new();

    public ISqlSession OpenSession(SqlLogin login)
    {
        ArgumentNullException.ThrowIfNull(login);
        lock (Gate)
        {
            var database = login.Database is { Length: > 0 } name ? name : "master";
            if (!Databases.ContainsKey(database))
                throw new SqlErrorException(4060, 11, 1, $"Cannot open database \"{database}\" requested by the login. The login failed.");
            var session = new Session(this, (short)_nextSessionId++, login, Databases[database].Name);
            Sessions.Add(session);
            return session;
        }
    }

    internal void CloseSession(Session session)
    {
        lock (Gate)
        {
            Sessions.Remove(session);
            AppLocks.ReleaseAll(session);
            Monitor.PulseAll(Gate);
        }
    }

    internal long NewTransactionId() => ++_nextTransactionId;

    internal Database CreateDatabase(string name)
    {
        if (Databases.ContainsKey(name))
            throw new SqlError(1801, 16, $"Database '{name}' already exists. Choose a different database name.", ErrorScope.Statement, 3);
        return AddDatabase(name, _nextDatabaseId++);
    }

    private Database AddDatabase(string name, int id)
    {
        var database = new Database(name, id);
        database.AddSchema("dbo", 1);
        database.AddSchema("guest", 2);
        database.AddSchema("INFORMATION_SCHEMA", 3);
        database.AddSchema("sys", 4);
        Databases[name] = database;
        foreach (var populate in _systemObjects) populate(database);
        return database;
    }

    /// <summary>Lets a later part put system objects (views, tables, functions) into every database, present and future.</summary>
    internal void AddSystemObjects(Action<Database> populate)
    {
        lock (Gate)
        {
            _systemObjects.Add(populate);
            foreach (var database in Databases.Values) populate(database);
        }
    }

    /// <summary>Parses a batch, or returns the parse of the same text from before. Syntax errors raise 102 or 156.</summary>
    internal TSqlScript Parse(string sql)
    {
        lock (_parsed)
        {
            if (_parsed.TryGetValue(sql, out var cached)) return cached;
        }
        var parser = new TSql180Parser(initialQuotedIdentifiers: true);
        var script = (TSqlScript)parser.Parse(new StringReader(sql), out var errors);
        if (errors.Count > 0) throw SyntaxError(parser, sql, errors[0]);
        lock (_parsed)
        {
            if (_parsed.Count >= ParseCacheLimit) _parsed.Clear();
            _parsed[sql] = script;
        }
        return script;
    }

    private static SqlError SyntaxError(TSql180Parser parser, string sql, ParseError error)
    {
        var tokens = parser.GetTokenStream(new StringReader(sql), out _);
        var near = tokens.LastOrDefault(t => t.Offset <= error.Offset && t.TokenType is not (TSqlTokenType.WhiteSpace or TSqlTokenType.EndOfFile));
        var text = near?.Text ?? "";
        var result = near is not null && IsKeyword(near.TokenType) ? SqlError.SyntaxKeyword(text.ToUpperInvariant()) : SqlError.Syntax(text);
        result.LineNumber = error.Line;
        return result;
    }

    private static bool IsKeyword(TSqlTokenType type) => type is not (TSqlTokenType.Identifier or TSqlTokenType.QuotedIdentifier
        or TSqlTokenType.Variable or TSqlTokenType.Integer or TSqlTokenType.Numeric or TSqlTokenType.Real or TSqlTokenType.Money
        or TSqlTokenType.AsciiStringLiteral or TSqlTokenType.UnicodeStringLiteral or TSqlTokenType.HexLiteral
        or TSqlTokenType.AsciiStringOrQuotedIdentifier or TSqlTokenType.SingleLineComment or TSqlTokenType.MultilineComment)
        && !IsPunctuation(type);

    private static bool IsPunctuation(TSqlTokenType type) => type is TSqlTokenType.Comma or TSqlTokenType.Semicolon
        or TSqlTokenType.LeftParenthesis or TSqlTokenType.RightParenthesis or TSqlTokenType.Dot or TSqlTokenType.EqualsSign
        or TSqlTokenType.Plus or TSqlTokenType.Minus or TSqlTokenType.Star or TSqlTokenType.Divide or TSqlTokenType.Colon
        or TSqlTokenType.DoubleColon or TSqlTokenType.GreaterThan or TSqlTokenType.LessThan or TSqlTokenType.Bang
        or TSqlTokenType.PercentSign or TSqlTokenType.Ampersand or TSqlTokenType.VerticalLine or TSqlTokenType.Circumflex
        or TSqlTokenType.Tilde;
}
