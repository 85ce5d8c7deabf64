// Stand-in for SQL Server: one connection's state in the T-SQL engine: database, settings, transaction, undo log.
namespace SqlServerStandIn.Engine;

internal sealed class Session : ISqlSession
{
    private readonly SqlEngine _engine;
    private readonly SqlLogin _login;
    private bool _disposed;

    public Session(SqlEngine engine, short id, SqlLogin login, string database)
    {
        _engine = engine;
        _login = login;
        SessionId = id;
        Database = database;
    }

    public short SessionId { get; }
    public string Database { get; set; }
    public SqlEngine Engine => _engine;

    /// <summary>The login, host and program the client gave, as sys.dm_exec_sessions shows them.</summary>
    public SqlLogin Login => _login;
    public DateTime LoginTime { get; } = (DateTime)SqlTypes.Convert(DateTime.Now, SqlTypes.DateTime)!;

    /// <summary>The text of the running request, or of the last one once it ended (most_recent_sql_handle).</summary>
    public string? RequestText { get; private set; }
    public DateTime? RequestStart { get; private set; }
    public DateTime? LastRequestEnd { get; private set; }
    public bool Running { get; private set; }

    /// <summary>The kind of statement running (sys.dm_exec_requests.command).</summary>
    public string Command { get; set; } = "SELECT";

    public long TransactionDescriptor { get; private set; }
    public int TranCount { get; private set; }

    public bool NoCount { get; set; }
    public bool XactAbort { get; set; }

    /// <summary>@@IDENTITY: the last identity value this session generated, in any scope.</summary>
    public decimal? LastIdentity { get; set; }
    public int RowCount { get; set; }
    public int LastError { get; set; }

    /// <summary>Undo steps of the open transaction, or of the running statement in autocommit mode.</summary>
    public UndoLog Undo { get; } = new();

    public IReadOnlyList<SqlOutput> ExecuteBatch(string sql, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(sql);
        lock (_engine.Gate)
        {
            var executor = new Executor(this, cancellationToken);
            StartRequest(sql);
            try
            {
                executor.RunBatch(sql, new ExecScope());
            }
            finally
            {
                EndRequest();
            }
            return executor.Output;
        }
    }

    public IReadOnlyList<SqlOutput> ExecuteRpc(string procedure, IReadOnlyList<SqlParameterValue> parameters, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(procedure);
        ArgumentNullException.ThrowIfNull(parameters);
        lock (_engine.Gate)
        {
            var executor = new Executor(this, cancellationToken);
            StartRequest(procedure.EndsWith("sp_executesql", StringComparison.OrdinalIgnoreCase) && parameters.Count > 0 && parameters[0].Value is string statement
                ? statement : procedure);
            try
            {
                executor.RunRpc(procedure, parameters);
            }
            finally
            {
                EndRequest();
            }
            return executor.Output;
        }
    }

    private void StartRequest(string text)
    {
        RequestText = text;
        RequestStart = (DateTime)SqlTypes.Convert(DateTime.Now, SqlTypes.DateTime)!;
        Running = true;
    }

    private void EndRequest()
    {
        Running = false;
        LastRequestEnd = (DateTime)SqlTypes.Convert(DateTime.Now, SqlTypes.DateTime)!;
    }

    public void BeginTransaction()
    {
        lock (_engine.Gate) Begin();
    }

    public void CommitTransaction()
    {
        lock (_engine.Gate)
        {
            if (TranCount == 0)
                throw new SqlErrorException(3902, 16, 1, "The COMMIT TRANSACTION request has no corresponding BEGIN TRANSACTION.");
            Commit();
        }
    }

    public void RollbackTransaction()
    {
        lock (_engine.Gate)
        {
            if (TranCount == 0)
                throw new SqlErrorException(3903, 16, 1, "The ROLLBACK TRANSACTION request has no corresponding BEGIN TRANSACTION.");
            Rollback();
        }
    }

    public void Reset()
    {
        lock (_engine.Gate)
        {
            if (TranCount > 0) Rollback();
            _engine.AppLocks.ReleaseAll(this);
            Monitor.PulseAll(_engine.Gate);
            Database = _engine.Databases.ContainsKey(_login.Database ?? "master") ? _engine.Databases[_login.Database ?? "master"].Name : "master";
            NoCount = false;
            XactAbort = false;
            LastIdentity = null;
            RowCount = 0;
            LastError = 0;
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        lock (_engine.Gate)
        {
            if (TranCount > 0) Rollback();
        }
        _engine.CloseSession(this);
    }

    /// <summary>BEGIN TRANSACTION: the outermost one opens the transaction and its descriptor.</summary>
    public void Begin()
    {
        if (TranCount++ == 0)
        {
            TransactionDescriptor = _engine.NewTransactionId();
            Undo.Clear();
        }
    }

    /// <summary>COMMIT: only the outermost one makes the changes final and releases the transaction's locks.</summary>
    public void Commit()
    {
        if (--TranCount > 0) return;
        Undo.Clear();
        EndTransaction();
    }

    /// <summary>ROLLBACK: undoes every change of the transaction (table variables keep theirs) whatever the nesting.</summary>
    public void Rollback()
    {
        Undo.RollbackTransaction();
        TranCount = 0;
        EndTransaction();
    }

    private void EndTransaction()
    {
        TransactionDescriptor = 0;
        _engine.AppLocks.ReleaseTransaction(this);
        Monitor.PulseAll(_engine.Gate);
    }
}

/// <summary>The steps that undo changes, newest last. Steps on table variables survive a transaction rollback, as in SQL Server,
/// but not the rollback of a failing statement.</summary>
internal sealed class UndoLog
{
    private readonly List<(Action Undo, bool TableVariable)> _steps = [];

    public int Count => _steps.Count;

    public void Add(Action undo, bool tableVariable = false) => _steps.Add((undo, tableVariable));

    public void RollbackTo(int mark)
    {
        for (var i = _steps.Count - 1; i >= mark; i--) _steps[i].Undo();
        _steps.RemoveRange(mark, _steps.Count - mark);
    }

    public void RollbackTransaction()
    {
        for (var i = _steps.Count - 1; i >= 0; i--)
            if (!_steps[i].TableVariable) _steps[i].Undo();
        _steps.Clear();
    }

    public void Clear() => _steps.Clear();
}
