// Stand-in for SQL Server: runs one request (a batch or an RPC) of a session: statements, control flow, variables,
// transactions, EXEC, and how errors end a statement or the batch.
using System.Globalization;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn.Engine;

/// <summary>The variables and SCOPE_IDENTITY of one batch level (a batch, EXEC of a string, sp_executesql).</summary>
internal sealed class ExecScope
{
    public Dictionary<string, Variable> Variables { get; } = new(StringComparer.OrdinalIgnoreCase);
    public decimal? ScopeIdentity { get; set; }
}

internal sealed class Variable(string name, SqlType type)
{
    public string Name { get; } = name;
    public SqlType Type { get; } = type;
    public object? Value { get; set; }
    /// <summary>Set for a table variable.</summary>
    public Table? Table { get; init; }
}

/// <summary>Thrown to end the batch after an error that reaches the whole batch; the message is already out.</summary>
internal sealed class BatchAbortException : Exception;

internal enum Flow { Next, Return, Break, Continue }

internal sealed partial class Executor(Session session, CancellationToken cancellationToken)
{
    private readonly Dictionary<TSqlFragment, SqlType> _types = new(ReferenceEqualityComparer.Instance);
    private readonly List<Dictionary<string, CommonTableExpression>> _ctes = [];
    private int _depth;

    public Session Session { get; } = session;
    public SqlEngine Engine => Session.Engine;
    public List<SqlOutput> Output { get; } = [];
    public ExecScope Scope { get; private set; } = new();
    public CancellationToken Cancellation { get; } = cancellationToken;

    public Database CurrentDatabase => Engine.Databases[Session.Database];

    /// <summary>Parses and runs a batch in the given scope. A batch-ending error stops it; nothing is thrown but cancellation.</summary>
    public void RunBatch(string sql, ExecScope scope)
    {
        TSqlScript script;
        try
        {
            script = Engine.Parse(sql);
        }
        catch (SqlError e)
        {
            Report(e);
            return;
        }
        if (script.Batches.Count > 1)
        {
            var go = SqlError.Syntax("GO");
            go.LineNumber = script.Batches[1].StartLine;
            Report(go);
            return;
        }
        var outer = Scope;
        Scope = scope;
        try
        {
            if (script.Batches.Count == 1) RunStatements(script.Batches[0].Statements);
        }
        catch (BatchAbortException) when (_depth == 0)
        {
        }
        finally
        {
            Scope = outer;
        }
    }

    /// <summary>An RPC: sp_executesql with typed parameters, or one of the system procedures the stand-in knows.</summary>
    public void RunRpc(string procedure, IReadOnlyList<SqlParameterValue> parameters)
    {
        var name = ProcedureName(procedure);
        try
        {
            if (name.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
            {
                RunExecuteSql(parameters.Select(p => (p.Name, p.Value, (SqlType?)p.Type, p.IsOutput)).ToList(), returnOutputs: true);
                return;
            }
            var arguments = parameters.Select(p => new ProcedureArgument(p.Name.Length == 0 ? null : p.Name, p.Value)).ToList();
            CallProcedure(name, arguments);
        }
        catch (SqlError e)
        {
            Report(e);
        }
        catch (BatchAbortException)
        {
        }
    }

    private static string ProcedureName(string procedure)
    {
        var parts = procedure.Split('.');
        return parts[^1].Trim('[', ']');
    }

    public Flow RunStatements(IList<TSqlStatement> statements)
    {
        foreach (var statement in statements)
        {
            var flow = Run(statement);
            if (flow != Flow.Next) return flow;
        }
        return Flow.Next;
    }

    private Flow Run(TSqlStatement statement)
    {
        Cancellation.ThrowIfCancellationRequested();
        switch (statement)
        {
            case BeginEndBlockStatement block:
                return RunStatements(block.StatementList.Statements);
            case IfStatement ifStatement:
                {
                    bool? test;
                    try
                    {
                        test = Test(ifStatement.Predicate, new Ctx(this));
                    }
                    catch (SqlError e)
                    {
                        return Fail(e, statement, Session.Undo.Count);
                    }
                    if (test == true) return Run(ifStatement.ThenStatement);
                    return ifStatement.ElseStatement is null ? Flow.Next : Run(ifStatement.ElseStatement);
                }
            case WhileStatement loop:
                while (true)
                {
                    bool? test;
                    try
                    {
                        test = Test(loop.Predicate, new Ctx(this));
                    }
                    catch (SqlError e)
                    {
                        return Fail(e, statement, Session.Undo.Count);
                    }
                    if (test != true) return Flow.Next;
                    var flow = Run(loop.Statement);
                    if (flow == Flow.Break) return Flow.Next;
                    if (flow == Flow.Return) return flow;
                }
            case BreakStatement:
                return Flow.Break;
            case ContinueStatement:
                return Flow.Continue;
            case ReturnStatement:
                return Flow.Return;
            default:
                return RunSimple(statement);
        }
    }

    /// <summary>Runs one statement atomically: a failure undoes what it changed. In autocommit mode a success makes it final.</summary>
    private Flow RunSimple(TSqlStatement statement)
    {
        var mark = Session.Undo.Count;
        try
        {
            _ctes.Clear();
            Session.Command = statement switch
            {
                SelectStatement => "SELECT",
                InsertStatement => "INSERT",
                UpdateStatement => "UPDATE",
                DeleteStatement => "DELETE",
                MergeStatement => "MERGE",
                DbccStatement => "DBCC",
                _ => "EXECUTE",
            };
            Execute(statement);
            Session.LastError = 0;
            if (Session.TranCount == 0) Session.Undo.Clear();
            return Flow.Next;
        }
        catch (SqlError e)
        {
            return Fail(e, statement, mark);
        }
        catch (OperationCanceledException)
        {
            // An attention ends the statement; under XACT_ABORT ON it also rolls the transaction back.
            Session.Undo.RollbackTo(Math.Min(mark, Session.Undo.Count));
            if (Session.XactAbort && Session.TranCount > 0) Session.Rollback();
            else if (Session.TranCount == 0) Session.Undo.Clear();
            throw;
        }
        catch (Exception e) when (e is not BatchAbortException)
        {
            // A construct or value the stand-in does not handle: reported as an error instead of ending the connection.
            return Fail(new SqlError(50000, 16, $"The SQL Server stand-in could not run this statement: {e.Message}", ErrorScope.Batch), statement, mark);
        }
    }

    /// <summary>Reports an error of a statement and decides how far it reaches: the statement, the batch, or (XACT_ABORT ON)
    /// the transaction and the batch.</summary>
    private Flow Fail(SqlError e, TSqlStatement statement, int mark)
    {
        Session.Undo.RollbackTo(Math.Min(mark, Session.Undo.Count));
        if (e.LineNumber == 0) e.LineNumber = statement.StartLine;
        Report(e);
        Session.LastError = e.Number;
        Session.RowCount = 0;
        if (Session.XactAbort && e.Severity >= 11)
        {
            if (Session.TranCount > 0) Session.Rollback();
            throw new BatchAbortException();
        }
        if (Session.TranCount == 0) Session.Undo.Clear();
        if (e.Scope == ErrorScope.Batch) throw new BatchAbortException();
        return Flow.Next;
    }

    private void Report(SqlError e)
    {
        Output.Add(new SqlMessage(e.Number, e.Severity, e.State, e.Message, Math.Max(1, e.LineNumber)));
        // After a constraint or truncation error SQL Server adds that the statement ended.
        if (e.Number is 515 or 547 or 2601 or 2627 or 8152)
            Output.Add(new SqlMessage(3621, 0, 0, "The statement has been terminated.", Math.Max(1, e.LineNumber)));
    }

    private void Execute(TSqlStatement statement)
    {
        switch (statement)
        {
            case SelectStatement select: ExecuteSelect(select); break;
            case InsertStatement insert: ExecuteInsert(insert); break;
            case UpdateStatement update: ExecuteUpdate(update); break;
            case DeleteStatement delete: ExecuteDelete(delete); break;
            case MergeStatement merge: ExecuteMerge(merge); break;
            case DeclareVariableStatement declare: Declare(declare); break;
            case DeclareTableVariableStatement declareTable: DeclareTable(declareTable); break;
            case SetVariableStatement set: SetVariable(set); break;
            case PredicateSetStatement predicateSet: SetOption(predicateSet); break;
            // SET IDENTITY_INSERT is always refused here as not supported, whereas SQL Server
            // turns it on or off for the table and then accepts explicit values for its identity
            // column.
            case SetIdentityInsertStatement: throw SqlError.NotSupported("IDENTITY_INSERT");
            case SetOnOffStatement or SetTransactionIsolationLevelStatement or SetCommandStatement or SetRowCountStatement or SetTextSizeStatement: break;
            case ExecuteStatement exec: ExecuteExec(exec); break;
            case BeginTransactionStatement: Session.Begin(); break;
            case CommitTransactionStatement:
                if (Session.TranCount == 0) throw new SqlError(3902, 16, "The COMMIT TRANSACTION request has no corresponding BEGIN TRANSACTION.");
                Session.Commit();
                break;
            case RollbackTransactionStatement:
                if (Session.TranCount == 0) throw new SqlError(3903, 16, "The ROLLBACK TRANSACTION request has no corresponding BEGIN TRANSACTION.");
                Session.Rollback();
                break;
            case UseStatement use: Use(use.DatabaseName.Value); break;
            case DbccStatement dbcc: ExecuteDbcc(dbcc); break;
            case DenyStatement deny: Deny(deny); break;
            case PrintStatement print:
                Output.Add(new SqlMessage(0, 0, 1, Text(Eval(print.Expression, new Ctx(this))), print.StartLine));
                break;
            default:
                ExecuteDdl(statement);
                break;
        }
    }

    private static string Text(object? value) => value is null ? "" : SqlTypes.Format(value, SqlTypes.OfValue(value));

    private void Use(string database)
    {
        if (!Engine.Databases.TryGetValue(database, out var db))
            throw new SqlError(911, 16, $"Database '{database}' does not exist. Make sure that the name is entered correctly.", ErrorScope.Batch);
        CheckAccess(db);
        Session.Database = db.Name;
    }

    private void SetOption(PredicateSetStatement statement)
    {
        // Of the ON/OFF options, only NOCOUNT and XACT_ABORT are kept. Others, such as ANSI_NULLS,
        // QUOTED_IDENTIFIER or ARITHABORT, change nothing here, unlike SQL Server, where they
        // alter how later statements behave.
        if (statement.Options.HasFlag(SetOptions.NoCount)) Session.NoCount = statement.IsOn;
        if (statement.Options.HasFlag(SetOptions.XactAbort)) Session.XactAbort = statement.IsOn;
    }

    // ---- Variables

    public Variable FindVariable(string name) =>
        Scope.Variables.TryGetValue(name, out var v) ? v : throw SqlError.MustDeclare(name);

    private void AddVariable(Variable variable)
    {
        if (!Scope.Variables.TryAdd(variable.Name, variable))
            throw new SqlError(134, 15, $"The variable name '{variable.Name}' has already been declared. Variable names must be unique within a query batch or stored procedure.", ErrorScope.Batch);
    }

    private void Declare(DeclareVariableStatement statement)
    {
        foreach (var element in statement.Declarations)
        {
            var variable = new Variable(element.VariableName.Value, SqlTypes.FromReference(element.DataType));
            if (element.Value is not null) variable.Value = SqlTypes.Convert(Eval(element.Value, new Ctx(this)), variable.Type);
            AddVariable(variable);
        }
    }

    private void DeclareTable(DeclareTableVariableStatement statement)
    {
        var body = statement.Body;
        var table = BuildTable(body.VariableName.Value, null, 0, body.Definition);
        AddVariable(new Variable(body.VariableName.Value, new SqlType(SqlKind.SqlVariant)) { Table = table });
    }

    private void SetVariable(SetVariableStatement statement)
    {
        var variable = FindVariable(statement.Variable.Name);
        var value = Eval(statement.Expression, new Ctx(this));
        Assign(variable, statement.AssignmentKind, value);
        Session.RowCount = 1;
    }

    /// <summary>SET @v = x, SET @v += x and the like, converting to the variable's type (strings are cut, not refused).</summary>
    public void Assign(Variable variable, AssignmentKind kind, object? value)
    {
        if (kind != AssignmentKind.Equals) value = Arithmetic(CompoundOperator(kind), variable.Value, value);
        variable.Value = SqlTypes.Convert(value, variable.Type);
    }

    // ---- EXEC

    private sealed record ProcedureArgument(string? Name, object? Value, Variable? Output = null);

    private void ExecuteExec(ExecuteStatement statement)
    {
        var spec = statement.ExecuteSpecification;
        switch (spec.ExecutableEntity)
        {
            case ExecutableStringList strings:
                {
                    var sql = string.Concat(strings.Strings.Select(s => Text(Eval(s, new Ctx(this)))));
                    RunNested(sql, new ExecScope());
                    break;
                }
            case ExecutableProcedureReference procedure:
                {
                    var reference = procedure.ProcedureReference;
                    var name = reference.ProcedureReference?.Name.BaseIdentifier.Value
                        ?? Text(FindVariable(reference.ProcedureVariable.Name).Value);
                    var ctx = new Ctx(this);
                    var arguments = procedure.Parameters.Select(p => new ProcedureArgument(
                        p.Variable?.Name,
                        Eval(p.ParameterValue, ctx),
                        p.IsOutput && p.ParameterValue is VariableReference v ? FindVariable(v.Name) : null)).ToList();
                    // A procedure of another database (EXEC [db].sys.sp_executesql) runs in that database.
                    var database = Session.Database;
                    if (reference.ProcedureReference?.Name is { DatabaseIdentifier: not null } qualified) Session.Database = DatabaseOf(qualified).Name;
                    int status;
                    try
                    {
                        status = CallProcedure(ProcedureName(name), arguments);
                    }
                    finally
                    {
                        Session.Database = database;
                    }
                    if (spec.Variable is not null) Assign(FindVariable(spec.Variable.Name), AssignmentKind.Equals, status);
                    break;
                }
            default:
                throw SqlError.NotSupported("EXECUTE");
        }
    }

    /// <summary>Runs dynamic SQL one scope deeper: its own variables and SCOPE_IDENTITY, the same session and transaction.</summary>
    private void RunNested(string sql, ExecScope scope)
    {
        _depth++;
        var ctes = _ctes.ToList();
        var database = Session.Database;
        try
        {
            RunBatch(sql, scope);
        }
        finally
        {
            // A USE inside dynamic SQL ends with it.
            Session.Database = database;
            _depth--;
            _ctes.Clear();
            _ctes.AddRange(ctes);
        }
    }

    private int CallProcedure(string name, List<ProcedureArgument> arguments)
    {
        // Only these procedure names run. Any other name, including the many system procedures SQL
        // Server provides, ends with an unknown-procedure error.
        switch (name.ToLowerInvariant())
        {
            case "xp_msver": return MsVer();
            case "xp_readerrorlog": return ReadErrorLog(arguments.Select(a => a.Value).ToList());
            case "sp_adddistributiondb": return AddDistributionDatabase(Argument(arguments, ["database"], "database", null) as string);
            case "sp_getapplock": return GetAppLock(arguments);
            case "sp_releaseapplock": return ReleaseAppLock(arguments);
            case "sp_executesql":
                RunExecuteSql(arguments.Select(a => (a.Name ?? "", a.Value, (SqlType?)null, a.Output is not null)).ToList(), returnOutputs: false, arguments);
                return 0;
            default:
                throw SqlError.UnknownProcedure(name);
        }
    }

    /// <summary>Arguments matched to a procedure's parameters by name (case-insensitive, @ optional) or position.</summary>
    private static object? Argument(List<ProcedureArgument> arguments, string[] parameters, string name, object? fallback)
    {
        var named = arguments.FirstOrDefault(a => a.Name is not null && a.Name.TrimStart('@').Equals(name, StringComparison.OrdinalIgnoreCase));
        if (named is not null) return named.Value;
        var position = Array.FindIndex(parameters, p => p.Equals(name, StringComparison.OrdinalIgnoreCase));
        return position < arguments.Count && arguments[position].Name is null ? arguments[position].Value : fallback;
    }

    private int GetAppLock(List<ProcedureArgument> arguments)
    {
        // DbPrincipal is listed so that positional arguments line up, but its value is never read,
        // here or in ReleaseAppLock. SQL Server uses it to require that the caller belong to that
        // principal (public by default), dbo or db_owner.
        string[] parameters = ["Resource", "LockMode", "LockOwner", "LockTimeout", "DbPrincipal"];
        var resource = Argument(arguments, parameters, "Resource", null) as string;
        var mode = AppLocks.NormalizeMode(Argument(arguments, parameters, "LockMode", "") as string ?? "");
        var owner = Argument(arguments, parameters, "LockOwner", "Transaction") as string ?? "Transaction";
        var timeout = System.Convert.ToInt32(Argument(arguments, parameters, "LockTimeout", -1) ?? -1, CultureInfo.InvariantCulture);
        var transactionOwned = owner.Equals("Transaction", StringComparison.OrdinalIgnoreCase);
        if (resource is null || mode is null || (!transactionOwned && !owner.Equals("Session", StringComparison.OrdinalIgnoreCase)))
        {
            Output.Add(new SqlMessage(1212, 16, 1, "Invalid parameter passed to sp_getapplock.", 1, "sp_getapplock"));
            return -999;
        }
        if (transactionOwned && Session.TranCount == 0)
        {
            Output.Add(new SqlMessage(1227, 16, 1, "You attempted to acquire a transactional application lock without an active transaction.", 1, "sp_getapplock"));
            return -999;
        }
        if (resource.Length > 255) resource = resource[..255];
        return Engine.AppLocks.Acquire(Session, Session.Database, resource, mode, transactionOwned, timeout, Engine.Gate, Cancellation);
    }

    private int ReleaseAppLock(List<ProcedureArgument> arguments)
    {
        string[] parameters = ["Resource", "LockOwner", "DbPrincipal"];
        var resource = Argument(arguments, parameters, "Resource", null) as string ?? "";
        var owner = Argument(arguments, parameters, "LockOwner", "Transaction") as string ?? "Transaction";
        if (resource.Length > 255) resource = resource[..255];
        if (Engine.AppLocks.Release(Session, Session.Database, resource, owner.Equals("Transaction", StringComparison.OrdinalIgnoreCase)))
        {
            Monitor.PulseAll(Engine.Gate);
            return 0;
        }
        // The principal in this message is always 'public', whatever DbPrincipal was passed. SQL
        // Server names the principal that the release was asked for.
        Output.Add(new SqlMessage(1223, 16, 1,
            $"Cannot release the application lock (Database Principal: 'public', Resource: '{resource}') because it is not currently held.", 1, "sp_releaseapplock"));
        return -999;
    }

    /// <summary>sp_executesql: the statement, the parameter declarations, then the values by name (or in declaration order).
    /// From an RPC, OUTPUT parameters come back as <see cref="SqlReturnValue"/>; from EXEC, into the caller's variables.</summary>
    private void RunExecuteSql(List<(string Name, object? Value, SqlType? Type, bool IsOutput)> parameters, bool returnOutputs,
        List<ProcedureArgument>? callerArguments = null)
    {
        if (parameters.Count == 0 || parameters[0].Value is not string sql)
            throw new SqlError(214, 16, "Procedure expects parameter '@statement' of type 'ntext/nchar/nvarchar'.", ErrorScope.Statement, 2);
        var declarations = parameters.Count > 1 && parameters[1].Value is string d ? d : "";
        var scope = new ExecScope();
        var declared = ParseParameterDeclarations(declarations);
        var values = parameters.Skip(2).ToList();
        for (var i = 0; i < declared.Count; i++)
        {
            var (name, type, isOutput) = declared[i];
            var index = values.FindIndex(v => v.Name.Length > 0 && ("@" + v.Name.TrimStart('@')).Equals(name, StringComparison.OrdinalIgnoreCase));
            if (index < 0 && i < values.Count && values[i].Name.Length == 0) index = i;
            if (index < 0)
                throw new SqlError(8178, 16, $"The parameterized query '({declarations}){sql}' expects the parameter '{name}', which was not supplied.", ErrorScope.Statement);
            scope.Variables[name] = new Variable(name, type) { Value = SqlTypes.Convert(values[index].Value, type) };
        }
        RunNested(sql, scope);
        for (var i = 0; i < declared.Count; i++)
        {
            var (name, type, isOutput) = declared[i];
            if (!isOutput) continue;
            var value = scope.Variables[name].Value;
            var index = values.FindIndex(v => ("@" + v.Name.TrimStart('@')).Equals(name, StringComparison.OrdinalIgnoreCase));
            if (index < 0) index = i;
            if (index >= values.Count || !values[index].IsOutput) continue;
            if (returnOutputs) Output.Add(new SqlReturnValue(values[index].Name, values[index].Type ?? type, value));
            else if (callerArguments?[index + 2].Output is { } target) Assign(target, AssignmentKind.Equals, value);
        }
    }

    private List<(string Name, SqlType Type, bool IsOutput)> ParseParameterDeclarations(string declarations)
    {
        if (string.IsNullOrWhiteSpace(declarations)) return [];
        TSqlScript script;
        try
        {
            script = Engine.Parse("CREATE PROCEDURE p " + declarations + " AS RETURN");
        }
        catch (SqlError)
        {
            throw new SqlError(102, 15, $"Incorrect syntax near '{declarations}'.", ErrorScope.Statement);
        }
        var procedure = (CreateProcedureStatement)script.Batches[0].Statements[0];
        return procedure.Parameters
            .Select(p => (p.VariableName.Value, SqlTypes.FromReference(p.DataType), p.Modifier == ParameterModifier.Output))
            .ToList();
    }

    // ---- Name resolution of objects

    /// <summary>The database a one-, two- or three-part name lives in.</summary>
    public Database DatabaseOf(SchemaObjectName name)
    {
        if (name.DatabaseIdentifier is null) return CurrentDatabase;
        var db = Engine.Databases.TryGetValue(name.DatabaseIdentifier.Value, out var found) ? found
            : throw new SqlError(911, 16, $"Database '{name.DatabaseIdentifier.Value}' does not exist. Make sure that the name is entered correctly.", ErrorScope.Batch);
        CheckAccess(db);
        return db;
    }

    public static string Display(SchemaObjectName name) => string.Join(".", name.Identifiers.Select(i => i.Value));

    /// <summary>A table by its (up to three-part) name; the schema defaults to dbo. Null when it does not exist.</summary>
    public Table? FindTable(SchemaObjectName name) =>
        FindTable(DatabaseOf(name), name.SchemaIdentifier?.Value is { Length: > 0 } s ? s : "dbo", name.BaseIdentifier.Value);

    /// <summary>A table of a schema; a system object is found from any database and under dbo too, as in SQL Server
    /// (master.dbo.sysprocesses, [db].dbo.sysobjects, tempdb.sys.dm_db_file_space_usage).</summary>
    private Table? FindTable(Database db, string schemaName, string name)
    {
        if (db.FindSchema(schemaName)?.Tables.GetValueOrDefault(name) is { } table) return table;
        if (!schemaName.Equals("dbo", StringComparison.OrdinalIgnoreCase) && !schemaName.Equals("sys", StringComparison.OrdinalIgnoreCase)) return null;
        return db.FindSchema("sys")?.Tables.GetValueOrDefault(name) ?? Engine.Databases["master"].FindSchema("sys")?.Tables.GetValueOrDefault(name);
    }

    public Table ResolveTable(SchemaObjectName name) => FindTable(name) ?? throw SqlError.InvalidObject(Display(name));

    /// <summary>Resolves a name written as a string (OBJECT_ID): [db.][schema.]name with optional brackets.</summary>
    public Table? FindTableByText(string text)
    {
        var parts = SplitName(text);
        if (parts.Count is 0 or > 3) return null;
        var db = parts.Count == 3 ? (Engine.Databases.GetValueOrDefault(parts[0]) ?? null) : CurrentDatabase;
        if (db is null) return null;
        var schemaName = parts.Count >= 2 && parts[^2].Length > 0 ? parts[^2] : "dbo";
        return FindTable(db, schemaName, parts[^1]);
    }

    private static List<string> SplitName(string text)
    {
        var parts = new List<string>();
        var current = new System.Text.StringBuilder();
        var inBracket = false;
        foreach (var ch in text.Trim())
        {
            if (ch == '[' && !inBracket) inBracket = true;
            else if (ch == ']' && inBracket) inBracket = false;
            else if (ch == '.' && !inBracket)
            {
                parts.Add(current.ToString());
                current.Clear();
            }
            else current.Append(ch);
        }
        parts.Add(current.ToString());
        return parts;
    }
}
