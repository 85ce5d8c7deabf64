// Stand-in for SQL Server: the in-memory T-SQL engine behind the TDS listener.
using System.Text.RegularExpressions;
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
    private long _nextTransactionId = 0x1_0000_0000;

    public SqlEngine(SqlEngineOptions? options = null)
    {
        Options = options ?? new SqlEngineOptions();
        var parts = Options.Version.Split('.').Select(p => int.TryParse(p, out var n) ? n : 0).Concat([0, 0, 0, 0]).Take(4).ToArray();
        Version = new Version(parts[0], parts[1], parts[2], parts[3]);
        StartTime = (DateTime)SqlTypes.Convert(DateTime.Now, SqlTypes.DateTime)!;
        foreach (var (name, id) in new[] { ("master", 1), ("tempdb", 2), ("model", 3), ("msdb", 4) })
            AddDatabase(name, id);
        SystemObjects.Install(this);
    }

    public SqlEngineOptions Options { get; }

    /// <summary>The version reported, for the columns and objects that depend on it.</summary>
    internal Version Version { get; }

    /// <summary>sqlserver_start_time: when the engine was made, in server local time.</summary>
    internal DateTime StartTime { get; }

    /// <summary>Trace flags switched on globally (DBCC TRACEON (n, -1)).</summary>
    internal SortedSet<int> TraceFlags { get; } = [];

    /// <summary>Permissions taken away by DENY: login, permission, and the securable (empty for the server, a database name,
    /// or database.schema.object), all upper case.</summary>
    internal HashSet<(string Login, string Permission, string Securable)> Denials { get; } = [];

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
            SystemObjects.RegisterLogin(this, login.LoginName);
            var session = new Session(this, NewSessionId(), login, Databases[database].Name);
            Sessions.Add(session);
            return session;
        }
    }

    /// <summary>Runs a script (a seed) batch by batch, split on lines that are only GO, in a session of the login; stops after
    /// the first batch that raised an error. The messages carry the script's line numbers.</summary>
    public IReadOnlyList<SqlMessage> RunScript(string script, string login)
    {
        ArgumentNullException.ThrowIfNull(script);
        var messages = new List<SqlMessage>();
        using var session = OpenSession(new SqlLogin(login, null, Environment.MachineName, "SqlServerStandIn seed", "SqlServerStandIn"));
        var lines = script.ReplaceLineEndings("\n").Split('\n');
        var start = 0;
        for (var i = 0; i <= lines.Length; i++)
        {
            if (i < lines.Length && !Regex.IsMatch(lines[i], @"^\s*GO\s*$", RegexOptions.IgnoreCase)) continue;
            var batch = string.Join('\n', lines[start..i]);
            var firstLine = start + 1;
            start = i + 1;
            if (string.IsNullOrWhiteSpace(batch)) continue;
            IReadOnlyList<SqlOutput> outputs;
            try
            {
                outputs = session.ExecuteBatch(batch, CancellationToken.None);
            }
            catch (SqlErrorException e)
            {
                outputs = [new SqlMessage(e.Number, e.Severity, e.State, e.Message)];
            }
            var batchMessages = outputs.OfType<SqlMessage>().Select(m => m with { LineNumber = firstLine + m.LineNumber - 1 }).ToList();
            messages.AddRange(batchMessages);
            if (batchMessages.Any(m => m.Severity > 10)) break;
        }
        return messages;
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

    /// <summary>The lowest session id from 51 that no open session and no session row a script inserted holds, as SQL Server
    /// reuses ids.</summary>
    private short NewSessionId()
    {
        var taken = Sessions.Select(s => (int)s.SessionId).ToHashSet();
        taken.UnionWith(SystemObjects.SeededSessionIds(this));
        var id = 51;
        while (taken.Contains(id)) id++;
        return (short)id;
    }

    internal long NewTransactionId() => ++_nextTransactionId;

    /// <summary>Creates a database with the given files (a data and a log file of the default size when none are given), the
    /// recovery model of model and the release's compatibility level.</summary>
    internal Database CreateDatabase(string name, IEnumerable<DatabaseFile>? files = null)
    {
        if (Databases.ContainsKey(name))
            throw new SqlError(1801, 16, $"Database '{name}' already exists. Choose a different database name.", ErrorScope.Statement, 3);
        var database = AddDatabase(name, _nextDatabaseId++, files?.ToList());
        database.Settings.CreateDate = (DateTime)SqlTypes.Convert(DateTime.Now, SqlTypes.DateTime)!;
        database.Settings.Recovery = Databases["model"].Settings.Recovery;
        // From SQL Server 2022 on, Query Store is on in new databases.
        database.Settings.QueryStore = Version.Major >= 16;
        return database;
    }

    private Database AddDatabase(string name, int id, List<DatabaseFile>? files = null)
    {
        var database = new Database(name, id);
        database.AddSchema("dbo", 1);
        database.AddSchema("guest", 2);
        database.AddSchema("INFORMATION_SCHEMA", 3);
        database.AddSchema("sys", 4);
        database.Settings.CreateDate = StartTime;
        database.Settings.Recovery = name is "model" ? "FULL" : "SIMPLE";
        database.Settings.Trustworthy = name is "msdb";
        database.Settings.CompatibilityLevel = Version.Major == 10 && Version.Minor == 50 ? 100 : Version.Major * 10;
        // PAGE_VERIFY CHECKSUM came with SQL Server 2005.
        if (Version.Major < 9) database.Settings.PageVerify = "TORN_PAGE_DETECTION";
        var (data, log) = name switch
        {
            "master" => ("master", "mastlog"),
            "tempdb" => ("tempdev", "templog"),
            "model" => ("modeldev", "modellog"),
            "msdb" => ("MSDBData", "MSDBLog"),
            _ => (name, name + "_log"),
        };
        var (dataFile, logFile) = name switch
        {
            "tempdb" => ("tempdb.mdf", "templog.ldf"),
            "msdb" => ("MSDBData.mdf", "MSDBLog.ldf"),
            _ => (data + ".mdf", log + ".ldf"),
        };
        database.Files.AddRange(files is { Count: > 0 } ? files
            : [new DatabaseFile(1, false, data, Options.DataPath + dataFile), new DatabaseFile(2, true, log, Options.DataPath + logFile)]);
        Databases[name] = database;
        foreach (var populate in _systemObjects) populate(database);
        return database;
    }

    /// <summary>Lets SystemObjects put system objects (views, tables, functions) into every database, present and future.</summary>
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
