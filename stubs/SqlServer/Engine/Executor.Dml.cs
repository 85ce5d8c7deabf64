// Stand-in for SQL Server: INSERT, UPDATE, DELETE and MERGE of the T-SQL engine, with identity, defaults, NOT NULL, CHECK,
// primary key and unique (also filtered) enforcement, OUTPUT, and undo steps for rollback.
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn.Engine;

internal sealed partial class Executor
{
    // ---- INSERT

    private void ExecuteInsert(InsertStatement statement)
    {
        PushCtes(statement.WithCtesAndXmlNamespaces);
        var spec = statement.InsertSpecification;
        var table = TargetTable(spec.Target);
        var ctx = new Ctx(this);
        var columns = spec.Columns.Count > 0
            ? spec.Columns.Select(c => ColumnOf(table, c)).ToList()
            : Enumerable.Range(0, table.Columns.Count).Where(i => !table.Columns[i].IsIdentity && !table.Columns[i].IsRowVersion).ToList();
        // Every explicit value for an identity column is rejected here. The stub has no
        // IDENTITY_INSERT check, whereas SQL Server accepts such values once SET IDENTITY_INSERT
        // is ON for the table.
        foreach (var c in columns)
            if (table.Columns[c].IsIdentity)
                throw new SqlError(544, 16, $"Cannot insert explicit value for identity column in table '{table.Name}' when IDENTITY_INSERT is set to OFF.", ErrorScope.Statement, 1);

        var sources = new List<object?[]>();
        switch (spec.InsertSource)
        {
            case ValuesInsertSource values when values.IsDefaultValues:
                sources.Add([]);
                columns = [];
                break;
            case ValuesInsertSource values:
                foreach (var rowValue in values.RowValues)
                {
                    if (rowValue.ColumnValues.Count != columns.Count) throw ValueCountMismatch();
                    sources.Add(rowValue.ColumnValues.Select((v, i) => v is DefaultLiteral ? DefaultOf(table, columns[i]) : Eval(v, ctx)).ToArray());
                }
                break;
            case SelectInsertSource select:
                {
                    var result = RunQuery(select.Select, null);
                    if (result.Columns.Count != columns.Count) throw ValueCountMismatch();
                    sources.AddRange(result.Rows);
                    break;
                }
            default:
                throw SqlError.NotSupported(spec.InsertSource.GetType().Name);
        }

        var inserted = new List<object?[]>();
        foreach (var source in sources) inserted.Add(InsertValues(table, columns, source));
        WriteOutput(spec.OutputClause, spec.OutputIntoClause, table, inserted.Select(r => ((object?[]?)r, (object?[]?)null, (object?[]?[]?)null)).ToList(), []);
        Affected(inserted.Count);
    }

    /// <summary>
    /// The stub uses this single message, error 110, for both too many and too few values, and also
    /// for INSERT ... SELECT and OUTPUT INTO. SQL Server reports more columns than values with
    /// error 109, and gives a select-list mismatch its own errors.
    /// </summary>
    private static SqlError ValueCountMismatch() =>
        new(110, 15, "There are fewer columns in the INSERT statement than values specified in the VALUES clause. The number of values in the VALUES clause must match the number of columns specified in the INSERT statement.", ErrorScope.Batch);

    /// <summary>Builds a full row from the given columns' values, identity and defaults, and inserts it.</summary>
    private object?[] InsertValues(Table table, List<int> columns, object?[] values)
    {
        var row = new object?[table.Columns.Count];
        var given = new bool[row.Length];
        for (var i = 0; i < columns.Count; i++)
        {
            row[columns[i]] = SqlTypes.Convert(values[i], table.Columns[columns[i]].Type, forStore: true);
            given[columns[i]] = true;
        }
        long? identity = null;
        for (var c = 0; c < row.Length; c++)
        {
            // A value the statement gives for a rowversion column is converted and stored as it
            // is. SQL Server rejects an explicit value for a timestamp column.
            var column = table.Columns[c];
            if (column.IsIdentity)
            {
                // A failed insert still uses up its identity value, as in SQL Server.
                identity = table.IdentityCurrent is { } current ? current + column.IdentityIncrement : column.IdentitySeed!.Value;
                table.IdentityCurrent = identity;
                row[c] = SqlTypes.Convert(identity, column.Type);
            }
            else if (column.IsRowVersion && !given[c] && table.Schema is { } schema)
                row[c] = SqlTypes.Convert(++schema.Database.RowVersion, column.Type);
            else if (!given[c]) row[c] = DefaultOf(table, c);
        }
        InsertRow(table, row, "INSERT");
        if (identity is { } value)
        {
            Scope.ScopeIdentity = value;
            Session.LastIdentity = value;
        }
        return row;
    }

    private object? DefaultOf(Table table, int column)
    {
        var definition = table.Columns[column];
        return definition.Default is null ? null : SqlTypes.Convert(Eval(definition.Default, new Ctx(this)), definition.Type, forStore: true);
    }

    private static int ColumnOf(Table table, ColumnReferenceExpression column)
    {
        var name = column.MultiPartIdentifier.Identifiers[^1].Value;
        var index = table.FindColumn(name);
        return index >= 0 ? index : throw SqlError.InvalidColumn(name);
    }

    /// <summary>The table a DML statement writes: a table (by up to three-part name) or a table variable.</summary>
    private Table TargetTable(TableReference target) => target switch
    {
        NamedTableReference named => ResolveTable(named.SchemaObject) is { SystemView: false } table ? table
            : throw new SqlError(259, 16, "Ad hoc updates to system catalogs are not allowed."),
        VariableTableReference variable => FindVariable(variable.Variable.Name).Table ?? throw SqlError.MustDeclareTable(variable.Variable.Name),
        _ => throw SqlError.NotSupported(target.GetType().Name),
    };

    private void Affected(int count)
    {
        Session.RowCount = count;
        if (!Session.NoCount) Output.Add(new SqlRowCount(count));
    }

    // ---- UPDATE and DELETE

    /// <summary>The rows an UPDATE or DELETE touches: the target's rows joined through FROM and filtered by WHERE, with the
    /// index of the binding that stands for the target. A target naming a CTE reaches the CTE's single base table.</summary>
    private (Table Table, List<Binding> Bindings, List<object?[]?[]> Rows, int Target) DmlRows(TableReference target, FromClause? from,
        WhereClause? where, TopRowFilter? top)
    {
        List<Binding> bindings;
        List<object?[]?[]> rows;
        int index;
        Table table;
        if (from is null && target is NamedTableReference named && FindCte(named.SchemaObject) is { } cte)
        {
            (table, rows) = UpdatableCte(cte);
            // The binding takes the base table's columns, so the CTE's own column list and
            // select-list aliases play no part in name lookup. SQL Server resolves names through
            // the CTE's column names.
            bindings = [new Binding(cte.ExpressionName.Value, table.Columns) { Table = table }];
            index = 0;
        }
        else if (from is null)
        {
            table = TargetTable(target);
            var name = target is NamedTableReference n ? n.Alias?.Value ?? table.Name : ((VariableTableReference)target).Variable.Name;
            bindings = [new Binding(name, table.Columns, false) { Table = table }];
            rows = Seek(table, where?.SearchCondition, new Ctx(this, new RowScope(bindings)))
                ?? table.Rows.Select(r => new[] { r }).ToList<object?[]?[]>();
            index = 0;
        }
        else
        {
            (bindings, rows) = EvalFrom(from.TableReferences, null);
            index = -1;
            if (target is NamedTableReference { SchemaObject.SchemaIdentifier: null } alias)
                index = bindings.FindIndex(b => b.Name.Equals(alias.SchemaObject.BaseIdentifier.Value, StringComparison.OrdinalIgnoreCase) && b.Table is not null);
            if (target is VariableTableReference variable)
                index = bindings.FindIndex(b => b.Name.Equals(variable.Variable.Name, StringComparison.OrdinalIgnoreCase) && b.Table is not null);
            if (index < 0)
            {
                var resolved = TargetTable(target);
                index = bindings.FindIndex(b => b.Table == resolved);
                if (index < 0)
                {
                    // The target is not in FROM: SQL Server joins it in as another source.
                    bindings = [.. bindings, new Binding(resolved.Name, resolved.Columns, false) { Table = resolved }];
                    rows = rows.SelectMany(r => resolved.Rows.Select(t => Concat(r, [t]))).ToList();
                    index = bindings.Count - 1;
                }
            }
            table = bindings[index].Table!;
        }
        var ctx = new Ctx(this, new RowScope(bindings));
        Bind(where, ctx);
        if (where?.SearchCondition is { } condition) rows = rows.Where(r => Test(condition, ctx.WithRow(r)) == true).ToList();
        // Each target row is changed once even when the join matches it several times.
        var seen = new HashSet<object?[]>(ReferenceEqualityComparer.Instance);
        rows = rows.Where(r => r[index] is not null && seen.Add(r[index]!)).ToList();
        if (top is not null) rows = rows.Take(TopCount(top, ctx)).ToList();
        return (table, bindings, rows, index);
    }

    /// <summary>The base rows a CTE of the form SELECT [TOP n] * FROM table [WHERE ...] [ORDER BY ...] selects.</summary>
    private (Table, List<object?[]?[]>) UpdatableCte(CommonTableExpression cte)
    {
        // Any CTE other than a plain single-table SELECT without aggregates raises 4405 here. SQL
        // Server also updates through CTEs over joins when the change touches only one base table.
        if (cte.QueryExpression is not QuerySpecification { FromClause.TableReferences: [NamedTableReference] } spec || ShapeOf(spec).Aggregates)
            throw new SqlError(4405, 16, $"View or function '{cte.ExpressionName.Value}' is not updatable because the modification affects multiple base tables.");
        var (bindings, rows) = EvalFrom(spec.FromClause.TableReferences, null);
        var table = bindings[0].Table ?? throw SqlError.NotSupported("CTE");
        var ctx = new Ctx(this, new RowScope(bindings));
        if (spec.WhereClause?.SearchCondition is { } where) rows = rows.Where(r => Test(where, ctx.WithRow(r)) == true).ToList();
        if (spec.OrderByClause is { } order)
        {
            var items = rows.Select(r => (Item: ctx.WithRow(r), Values: Array.Empty<object?>())).ToList();
            rows = Sort(items, order.OrderByElements, []).Select(i => i.Item.Row!).ToList();
        }
        if (spec.TopRowFilter is { } top) rows = rows.Take(TopCount(top, ctx)).ToList();
        return (table, rows);
    }

    private void ExecuteUpdate(UpdateStatement statement)
    {
        PushCtes(statement.WithCtesAndXmlNamespaces);
        var spec = statement.UpdateSpecification;
        var (table, bindings, rows, target) = DmlRows(spec.Target, spec.FromClause, spec.WhereClause, spec.TopRowFilter);
        var ctx = new Ctx(this, new RowScope(bindings));
        foreach (var clause in spec.SetClauses) Bind((clause as AssignmentSetClause)?.NewValue, ctx);
        var changes = new List<(object?[] Row, object?[] Old, object?[] New, object?[]?[] Joined)>();
        foreach (var joined in rows)
        {
            var rowCtx = ctx.WithRow(joined);
            var old = joined[target]!;
            var updated = (object?[])old.Clone();
            foreach (var clause in spec.SetClauses)
            {
                // Only plain and compound assignments are handled. SQL Server also accepts other
                // SET forms, such as column.WRITE, which raise not-supported here.
                if (clause is not AssignmentSetClause set) throw SqlError.NotSupported(clause.GetType().Name);
                var value = Eval(set.NewValue, rowCtx);
                if (set.Column is not null)
                {
                    var c = ColumnOf(table, set.Column);
                    if (table.Columns[c].IsIdentity) throw new SqlError(8102, 16, $"Cannot update identity column '{table.Columns[c].Name}'.");
                    if (set.AssignmentKind != AssignmentKind.Equals) value = Arithmetic(CompoundOperator(set.AssignmentKind), old[c], value);
                    value = SqlTypes.Convert(value, table.Columns[c].Type, forStore: true);
                    updated[c] = value;
                }
                if (set.Variable is not null) Assign(FindVariable(set.Variable.Name), set.Column is null ? set.AssignmentKind : AssignmentKind.Equals, value);
            }
            // The new row holds only the SET values. A rowversion column keeps its old value,
            // while SQL Server gives it a new one on every updated row.
            changes.Add((old, (object?[])old.Clone(), updated, joined));
        }
        // Each row is checked against unique indexes as it is written, so the earlier rows of the
        // same statement are already in place. With keys 1 and 2, SET id = id + 1 fails on the
        // first row with a duplicate key. SQL Server checks uniqueness for the statement as a
        // whole and accepts that update.
        foreach (var change in changes) UpdateRow(table, change.Row, change.New);
        WriteOutput(spec.OutputClause, spec.OutputIntoClause, table, changes.Select(c => ((object?[]?)c.New, (object?[]?)c.Old, (object?[]?[]?)c.Joined)).ToList(), bindings);
        Affected(changes.Count);
    }

    private static BinaryExpressionType CompoundOperator(AssignmentKind kind) => kind switch
    {
        AssignmentKind.AddEquals => BinaryExpressionType.Add,
        AssignmentKind.SubtractEquals => BinaryExpressionType.Subtract,
        AssignmentKind.MultiplyEquals => BinaryExpressionType.Multiply,
        AssignmentKind.DivideEquals => BinaryExpressionType.Divide,
        AssignmentKind.ModEquals => BinaryExpressionType.Modulo,
        _ => throw SqlError.NotSupported(kind.ToString()),
    };

    private void ExecuteDelete(DeleteStatement statement)
    {
        PushCtes(statement.WithCtesAndXmlNamespaces);
        var spec = statement.DeleteSpecification;
        var (table, bindings, rows, target) = DmlRows(spec.Target, spec.FromClause, spec.WhereClause, spec.TopRowFilter);
        var deleted = rows.Select(r => r[target]!).ToList();
        DeleteRows(table, deleted);
        WriteOutput(spec.OutputClause, spec.OutputIntoClause, table, rows.Select(r => ((object?[]?)null, r[target], (object?[]?[]?)r)).ToList()!, bindings);
        Affected(deleted.Count);
    }

    // ---- MERGE

    private void ExecuteMerge(MergeStatement statement)
    {
        PushCtes(statement.WithCtesAndXmlNamespaces);
        var spec = statement.MergeSpecification;
        var table = TargetTable(spec.Target);
        var targetName = spec.TableAlias?.Value ?? (spec.Target as NamedTableReference)?.Alias?.Value ?? table.Name;
        var (sourceBindings, sourceRows) = EvalTableReference(spec.TableReference, null);
        var bindings = new List<Binding> { new(targetName, table.Columns, spec.TableAlias is not null) { Table = table } };
        bindings.AddRange(sourceBindings);
        var ctx = new Ctx(this, new RowScope(bindings));
        Bind(spec.SearchCondition, ctx);
        var targetRows = table.Rows.ToList();
        var matchedBy = new Dictionary<object?[], int>(ReferenceEqualityComparer.Instance);
        var updates = new List<(object?[] Row, object?[] Old, object?[] New, object?[]?[] Joined)>();
        var deletes = new List<(object?[] Row, object?[]?[] Joined)>();
        var inserts = new List<object?[]?[]>();
        var clauses = spec.ActionClauses;

        MergeActionClause? Choose(MergeCondition condition, Ctx rowCtx) => clauses.FirstOrDefault(c =>
            (c.Condition == condition || (condition == MergeCondition.NotMatchedByTarget && c.Condition == MergeCondition.NotMatched))
            && (c.SearchCondition is null || Test(c.SearchCondition, rowCtx) == true));

        // Equalities between target and source columns let each source row look its target rows up by hash.
        var (build, probe) = KeyExpressions(spec.SearchCondition, ctx, b => b == 0);
        var noTarget = new object?[]?[] { null };
        var hashed = build.Count > 0
            ? HashRows(targetRows.Select(t => Concat([t], new object?[]?[sourceBindings.Count])).ToList(), build, ctx)
            : null;
        for (var s = 0; s < sourceRows.Count; s++)
        {
            var source = sourceRows[s];
            var any = false;
            IEnumerable<object?[]> candidates = targetRows;
            if (hashed is not null)
            {
                var key = KeyOf(probe, ctx.WithRow(Concat(noTarget, source)));
                candidates = Array.IndexOf(key, null) < 0 && hashed.TryGetValue(key, out var found) ? found.Select(i => targetRows[i]) : [];
            }
            foreach (var targetRow in candidates)
            {
                var joined = Concat([targetRow], source);
                var rowCtx = ctx.WithRow(joined);
                if (Test(spec.SearchCondition, rowCtx) != true) continue;
                any = true;
                if (Choose(MergeCondition.Matched, rowCtx) is not { } clause) continue;
                if (!matchedBy.TryAdd(targetRow, s))
                    throw new SqlError(8672, 16, "The MERGE statement attempted to UPDATE or DELETE the same row more than once. This happens when a target row matches more than one source row. A MERGE statement cannot UPDATE/DELETE the same row of the target table multiple times. Refine the ON clause to ensure a target row matches at most one source row, or use the GROUP BY clause to group the source rows.");
                MergeAction(clause.Action, table, targetRow, joined, rowCtx, updates, deletes, inserts);
            }
            if (!any)
            {
                var joined = Concat([null], source);
                var rowCtx = ctx.WithRow(joined);
                if (Choose(MergeCondition.NotMatchedByTarget, rowCtx) is { } clause) MergeAction(clause.Action, table, null, joined, rowCtx, updates, deletes, inserts);
            }
        }
        if (clauses.Any(c => c.Condition == MergeCondition.NotMatchedBySource))
        {
            var matchedTargets = new HashSet<object?[]>(ReferenceEqualityComparer.Instance);
            foreach (var targetRow in targetRows)
                foreach (var source in sourceRows)
                    if (Test(spec.SearchCondition, ctx.WithRow(Concat([targetRow], source))) == true)
                    {
                        matchedTargets.Add(targetRow);
                        break;
                    }
            foreach (var targetRow in targetRows.Where(t => !matchedTargets.Contains(t)))
            {
                var joined = Concat([targetRow], new object?[]?[sourceBindings.Count]);
                var rowCtx = ctx.WithRow(joined);
                if (Choose(MergeCondition.NotMatchedBySource, rowCtx) is { } clause) MergeAction(clause.Action, table, targetRow, joined, rowCtx, updates, deletes, inserts);
            }
        }

        var outputs = new List<(object?[]?, object?[]?, object?[]?[]?)>();
        foreach (var update in updates)
        {
            UpdateRow(table, update.Row, update.New);
            outputs.Add((update.New, update.Old, update.Joined));
        }
        DeleteRows(table, deletes.Select(d => d.Row).ToList());
        outputs.AddRange(deletes.Select(d => ((object?[]?)null, (object?[]?)d.Row, (object?[]?[]?)d.Joined)));
        foreach (var joined in inserts)
        {
            var rowCtx = ctx.WithRow(joined);
            var action = (InsertMergeAction)Choose(MergeCondition.NotMatchedByTarget, rowCtx)!.Action;
            var columns = action.Columns.Count > 0
                ? action.Columns.Select(c => ColumnOf(table, c)).ToList()
                : Enumerable.Range(0, table.Columns.Count).Where(i => !table.Columns[i].IsIdentity && !table.Columns[i].IsRowVersion).ToList();
            var values = action.Source.IsDefaultValues ? [] : action.Source.RowValues[0].ColumnValues
                .Select((v, i) => v is DefaultLiteral ? DefaultOf(table, columns[i]) : Eval(v, rowCtx)).ToArray();
            if (action.Source.IsDefaultValues) columns = [];
            var row = InsertValues(table, columns, values);
            outputs.Add((row, null, joined));
        }
        WriteOutput(spec.OutputClause, spec.OutputIntoClause, table, outputs, bindings.Skip(1).ToList(), sourceOffset: 1);
        Affected(updates.Count + deletes.Count + inserts.Count);
    }

    private void MergeAction(MergeAction action, Table table, object?[]? target, object?[]?[] joined, Ctx rowCtx,
        List<(object?[] Row, object?[] Old, object?[] New, object?[]?[] Joined)> updates, List<(object?[] Row, object?[]?[] Joined)> deletes,
        List<object?[]?[]> inserts)
    {
        switch (action)
        {
            case UpdateMergeAction update:
                {
                    var updated = (object?[])target!.Clone();
                    foreach (var clause in update.SetClauses)
                    {
                        if (clause is not AssignmentSetClause { Column: not null } set) throw SqlError.NotSupported(clause.GetType().Name);
                        var c = ColumnOf(table, set.Column);
                        var value = Eval(set.NewValue, rowCtx);
                        if (set.AssignmentKind != AssignmentKind.Equals) value = Arithmetic(CompoundOperator(set.AssignmentKind), target[c], value);
                        updated[c] = SqlTypes.Convert(value, table.Columns[c].Type, forStore: true);
                    }
                    updates.Add((target, (object?[])target.Clone(), updated, joined));
                    break;
                }
            case DeleteMergeAction:
                deletes.Add((target!, joined));
                break;
            case InsertMergeAction:
                inserts.Add(joined);
                break;
        }
    }

    // ---- OUTPUT

    /// <summary>OUTPUT to the client or INTO a table: inserted.* and deleted.* of each changed row, and the other sources
    /// of the statement (their rows start at <paramref name="sourceOffset"/> in the joined row).</summary>
    private void WriteOutput(OutputClause? output, OutputIntoClause? into, Table table, List<(object?[]? Inserted, object?[]? Deleted, object?[]?[]? Joined)> rows,
        List<Binding> sources, int sourceOffset = 0)
    {
        if (output is null && into is null) return;
        var bindings = new List<Binding> { new("inserted", table.Columns), new("deleted", table.Columns) };
        bindings.AddRange(sources);
        var ctx = new Ctx(this, new RowScope(bindings));
        var elements = output?.SelectColumns ?? into!.SelectColumns;
        var columns = OutputColumns(elements, ctx);
        var values = new List<object?[]>();
        foreach (var (inserted, deleted, joined) in rows)
        {
            var row = new object?[]?[bindings.Count];
            row[0] = inserted;
            row[1] = deleted;
            for (var i = 0; i < sources.Count && joined is not null; i++) row[2 + i] = joined[sourceOffset + i];
            var rowCtx = ctx.WithRow(row);
            values.Add(columns.Select(c => Coerce(c.Expression is { } e ? Eval(e, rowCtx) : row[c.Binding]?[c.Index], c.Column.Type)).ToArray());
        }
        // When a statement has both OUTPUT INTO and a plain OUTPUT, only the client result set is
        // produced and the INTO clause is ignored. SQL Server carries out both.
        if (output is not null)
        {
            Output.Add(new SqlResultSet(columns.Select(c => new SqlColumn(c.Column.Name, c.Column.Type, c.Column.Nullable)).ToList(), values));
            return;
        }
        var target = TargetTable(into!.IntoTable);
        var targetColumns = into.IntoTableColumns.Count > 0
            ? into.IntoTableColumns.Select(c => ColumnOf(target, c)).ToList()
            : Enumerable.Range(0, target.Columns.Count).Where(i => !target.Columns[i].IsIdentity).ToList();
        if (targetColumns.Count != columns.Count) throw ValueCountMismatch();
        foreach (var value in values) InsertValues(target, targetColumns, value);
    }

    // ---- Row writes with constraint checks and undo steps

    private void InsertRow(Table table, object?[] row, string statement)
    {
        CheckRow(table, row, statement);
        foreach (var index in table.Indexes.Where(i => i.Unique && i.Covers(row)))
            if (index.Keys.ContainsKey(index.KeyOf(row))) throw Duplicate(table, index, index.KeyOf(row));
        AddKeys(table, row);
        table.Rows.Add(row);
        table.Version++;
        Session.Undo.Add(() =>
        {
            RemoveKeys(table, row);
            table.Rows.Remove(row);
            table.Version++;
        }, table.IsVariable);
    }

    private void UpdateRow(Table table, object?[] row, object?[] values)
    {
        var old = (object?[])row.Clone();
        CheckRow(table, values, "UPDATE");
        RemoveKeys(table, row);
        foreach (var index in table.Indexes.Where(i => i.Unique && i.Covers(values)))
        {
            if (!index.Keys.ContainsKey(index.KeyOf(values))) continue;
            AddKeys(table, row);
            throw Duplicate(table, index, index.KeyOf(values));
        }
        Array.Copy(values, row, row.Length);
        AddKeys(table, row);
        table.Version++;
        Session.Undo.Add(() =>
        {
            RemoveKeys(table, row);
            Array.Copy(old, row, row.Length);
            AddKeys(table, row);
            table.Version++;
        }, table.IsVariable);
    }

    private void DeleteRows(Table table, List<object?[]> rows)
    {
        if (rows.Count == 0) return;
        var set = new HashSet<object?[]>(rows, ReferenceEqualityComparer.Instance);
        foreach (var row in rows) RemoveKeys(table, row);
        table.Rows.RemoveAll(set.Contains);
        table.Version++;
        Session.Undo.Add(() =>
        {
            foreach (var row in rows)
            {
                table.Rows.Add(row);
                AddKeys(table, row);
            }
            table.Version++;
        }, table.IsVariable);
    }

    private static void AddKeys(Table table, object?[] row)
    {
        foreach (var index in table.Indexes)
            if (index.Unique && index.Covers(row)) index.Keys[index.KeyOf(row)] = row;
    }

    private static void RemoveKeys(Table table, object?[] row)
    {
        foreach (var index in table.Indexes)
        {
            if (!index.Unique) continue;
            var key = index.KeyOf(row);
            if (index.Keys.TryGetValue(key, out var holder) && ReferenceEquals(holder, row)) index.Keys.Remove(key);
        }
    }

    private void CheckRow(Table table, object?[] row, string statement)
    {
        for (var c = 0; c < row.Length; c++)
            if (row[c] is null && !table.Columns[c].Nullable)
                throw (new SqlError(515, 16,
                    $"Cannot insert the value NULL into column '{table.Columns[c].Name}', table '{TableDisplayName(table)}'; column does not allow nulls. {statement} fails.",
                    ErrorScope.Statement, 2));
        foreach (var check in table.Checks)
            if (check.Test(row) == false)
                throw (new SqlError(547, 16,
                    $"The {statement} statement conflicted with the CHECK constraint \"{check.Name}\". The conflict occurred in database \"{table.Schema?.Database.Name ?? "tempdb"}\", table \"{table.QualifiedName}\".",
                    ErrorScope.Statement, 0));
    }

    private static string TableDisplayName(Table table) =>
        table.Schema is null ? $"@{table.Name.TrimStart('@')}" : $"{table.Schema.Database.Name}.{table.Schema.Name}.{table.Name}";

    private SqlError Duplicate(Table table, TableIndex index, object?[] key)
    {
        var value = Table.FormatKey(key);
        return index.IsConstraint
            ? new SqlError(2627, 14, $"Violation of {(index.PrimaryKey ? "PRIMARY KEY" : "UNIQUE KEY")} constraint '{index.Name}'. Cannot insert duplicate key in object '{table.QualifiedName}'. The duplicate key value is {value}.", ErrorScope.Statement, 1)
            : new SqlError(2601, 14, $"Cannot insert duplicate key row in object '{table.QualifiedName}' with unique index '{index.Name}'. The duplicate key value is {value}.", ErrorScope.Statement, 1);
    }
}
