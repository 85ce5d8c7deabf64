// Stand-in for SQL Server: query evaluation of the T-SQL engine: FROM (tables, joins, APPLY, derived tables, CTEs, OPENJSON),
// WHERE, GROUP BY, aggregates, window functions, DISTINCT, ORDER BY, TOP and OFFSET/FETCH.
using System.Runtime.CompilerServices;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn.Engine;

/// <summary>A named row source of a FROM clause: a table, table variable, derived table, CTE, function or OPENJSON.</summary>
internal sealed class Binding
{
    private readonly Dictionary<string, int> _index = new(StringComparer.OrdinalIgnoreCase);

    public Binding(string name, IReadOnlyList<Column> columns, bool aliased = true)
    {
        Name = name;
        Columns = columns;
        Aliased = aliased;
        for (var i = 0; i < columns.Count; i++) _index.TryAdd(columns[i].Name, i);
    }

    public string Name { get; }
    public IReadOnlyList<Column> Columns { get; }
    /// <summary>False when the source goes by its own name, so schema.table.column may reach it.</summary>
    public bool Aliased { get; }
    public Table? Table { get; init; }

    public int Find(string column) => _index.TryGetValue(column, out var i) ? i : -1;

    /// <summary>Whether a column qualifier (alias, table, schema.table or db.schema.table) names this source.</summary>
    public bool Matches(IList<Identifier> qualifier)
    {
        if (!qualifier[^1].Value.Equals(Name, StringComparison.OrdinalIgnoreCase)) return false;
        if (qualifier.Count == 1) return true;
        if (Aliased || Table?.Schema is null) return false;
        if (!qualifier[^2].Value.Equals(Table.Schema.Name, StringComparison.OrdinalIgnoreCase)) return false;
        return qualifier.Count == 2 || qualifier[^3].Value.Equals(Table.Schema.Database.Name, StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>The sources one query level sees, and the column references already resolved against them.</summary>
internal sealed class RowScope(List<Binding> bindings)
{
    public List<Binding> Bindings { get; } = bindings;
    public Dictionary<ColumnReferenceExpression, (int Depth, int Binding, int Column)> Resolved { get; } = new(ReferenceEqualityComparer.Instance);
}

/// <summary>Where an expression is evaluated: the current row of each source, the group being aggregated, the window values,
/// and the enclosing query for correlated references.</summary>
internal sealed class Ctx(Executor executor, RowScope? scope = null, object?[]?[]? row = null, Ctx? outer = null)
{
    public Executor Executor { get; } = executor;
    public RowScope? Scope { get; } = scope;
    public object?[]?[]? Row { get; set; } = row;
    public Ctx? Outer { get; } = outer;
    public List<object?[]?[]>? Group { get; set; }
    public Dictionary<FunctionCall, object?[]>? Windows { get; set; }
    public int Item { get; set; }

    public Ctx WithRow(object?[]?[] row) => new(Executor, Scope, row, Outer);
}

internal sealed record QueryResult(List<Column> Columns, List<object?[]> Rows);

internal sealed partial class Executor
{
    private sealed record Shape(bool Aggregates, List<FunctionCall> Windows);

    private static readonly ConditionalWeakTable<QuerySpecification, Shape> Shapes = new();

    private void ExecuteSelect(SelectStatement statement)
    {
        PushCtes(statement.WithCtesAndXmlNamespaces);
        if (statement.Into is not null) throw SqlError.NotSupported("SELECT INTO");
        if (statement.QueryExpression is QuerySpecification spec && spec.SelectElements.Any(e => e is SelectSetVariable))
        {
            var assigned = RunQuery(spec, null, assignments: true);
            Session.RowCount = assigned.Rows.Count;
            return;
        }
        var result = RunQuery(statement.QueryExpression, null);
        Output.Add(new SqlResultSet(result.Columns.Select(c => new SqlColumn(c.Name, c.Type, c.Nullable)).ToList(), result.Rows));
        Session.RowCount = result.Rows.Count;
    }

    private void PushCtes(WithCtesAndXmlNamespaces? with)
    {
        if (with is null) return;
        var ctes = new Dictionary<string, CommonTableExpression>(StringComparer.OrdinalIgnoreCase);
        foreach (var cte in with.CommonTableExpressions) ctes[cte.ExpressionName.Value] = cte;
        _ctes.Add(ctes);
    }

    private CommonTableExpression? FindCte(SchemaObjectName name)
    {
        if (name.SchemaIdentifier is not null) return null;
        for (var i = _ctes.Count - 1; i >= 0; i--)
            if (_ctes[i].TryGetValue(name.BaseIdentifier.Value, out var cte)) return cte;
        return null;
    }

    public QueryResult RunQuery(QueryExpression query, Ctx? outer) => query switch
    {
        QuerySpecification spec => RunQuery(spec, outer, assignments: false),
        QueryParenthesisExpression parenthesis => RunQuery(parenthesis.QueryExpression, outer),
        BinaryQueryExpression union => RunUnion(union, outer),
        _ => throw SqlError.NotSupported(query.GetType().Name),
    };

    /// <summary>UNION and UNION ALL: the columns named by the first query, typed as both sides need.</summary>
    private QueryResult RunUnion(BinaryQueryExpression union, Ctx? outer)
    {
        // Only UNION and UNION ALL without their own ORDER BY or OFFSET are run here. SQL Server
        // also runs INTERSECT, EXCEPT and a sorted union, which throw NotSupported in this stub.
        if (union.BinaryQueryExpressionType != BinaryQueryExpressionType.Union || union.OrderByClause is not null || union.OffsetClause is not null)
            throw SqlError.NotSupported(union.BinaryQueryExpressionType.ToString().ToUpperInvariant());
        var first = RunQuery(union.FirstQueryExpression, outer);
        var second = RunQuery(union.SecondQueryExpression, outer);
        if (first.Columns.Count != second.Columns.Count)
            throw new SqlError(205, 16, "All queries combined using a UNION, INTERSECT or EXCEPT operator must have an equal number of expressions in their target lists.", ErrorScope.Batch);
        var columns = first.Columns.Select((c, i) => new Column(c.Name, CommonType([c.Type, second.Columns[i].Type]), c.Nullable || second.Columns[i].Nullable)).ToList();
        var rows = first.Rows.Concat(second.Rows).Select(r => r.Select((v, i) => Coerce(v, columns[i].Type)).ToArray()).ToList();
        if (!union.All)
        {
            var seen = new HashSet<object?[]>(Collation.RowComparer.Instance);
            rows = rows.Where(seen.Add).ToList();
        }
        return new QueryResult(columns, rows);
    }

    private static Shape ShapeOf(QuerySpecification spec) => Shapes.GetValue(spec, s =>
    {
        var finder = new AggregateFinder();
        foreach (var element in s.SelectElements) element.Accept(finder);
        s.HavingClause?.Accept(finder);
        s.OrderByClause?.Accept(finder);
        return new Shape(finder.Aggregates || s.GroupByClause is not null, finder.Windows);
    });

    /// <summary>Evaluates a query specification. With <paramref name="assignments"/> the SELECT @v = ... elements are applied
    /// to each row in turn and the rows are returned without columns.</summary>
    private QueryResult RunQuery(QuerySpecification spec, Ctx? outer, bool assignments)
    {
        var (bindings, rows) = spec.FromClause is null ? ([], [[]]) : EvalFrom(spec.FromClause.TableReferences, outer, spec.WhereClause?.SearchCondition);
        var scope = new RowScope(bindings);
        var baseCtx = new Ctx(this, scope, null, outer);
        Bind(spec.WhereClause, baseCtx);
        Bind(spec.GroupByClause, baseCtx);
        Bind(spec.HavingClause, baseCtx);
        if (spec.WhereClause?.SearchCondition is { } where)
            rows = rows.Where(r => Test(where, baseCtx.WithRow(r)) == true).ToList();

        var shape = ShapeOf(spec);
        var items = new List<Ctx>();
        if (shape.Aggregates)
        {
            foreach (var group in GroupRows(spec, rows, baseCtx))
            {
                // Column references outside the aggregates read the group's first row. SQL Server
                // would instead reject a non-aggregated column that is missing from GROUP BY with
                // error 8120, and this stub never makes that check.
                var ctx = baseCtx.WithRow(group.Count > 0 ? group[0] : new object?[]?[bindings.Count]);
                ctx.Group = group;
                if (spec.HavingClause is null || Test(spec.HavingClause.SearchCondition, ctx) == true) items.Add(ctx);
            }
        }
        else
        {
            foreach (var row in rows) items.Add(baseCtx.WithRow(row));
        }
        for (var i = 0; i < items.Count; i++) items[i].Item = i;
        if (shape.Windows.Count > 0) ComputeWindows(shape.Windows, items);

        if (assignments)
        {
            foreach (var item in items)
                foreach (var element in spec.SelectElements.OfType<SelectSetVariable>())
                    Assign(FindVariable(element.Variable.Name), element.AssignmentKind, Eval(element.Expression, item));
            return new QueryResult([], items.Select(_ => Array.Empty<object?>()).ToList());
        }

        var outputs = OutputColumns(spec.SelectElements, baseCtx);
        var columns = outputs.Select(o => o.Column).ToList();
        var projected = new List<(Ctx Item, object?[] Values)>(items.Count);
        foreach (var item in items)
        {
            var values = new object?[outputs.Count];
            for (var i = 0; i < outputs.Count; i++)
                values[i] = Coerce(outputs[i].Expression is { } e ? Eval(e, item) : item.Row![outputs[i].Binding]?[outputs[i].Index], columns[i].Type);
            projected.Add((item, values));
        }
        if (spec.UniqueRowFilter == UniqueRowFilter.Distinct)
        {
            var seen = new HashSet<object?[]>(Collation.RowComparer.Instance);
            projected = projected.Where(p => seen.Add(p.Values)).ToList();
        }
        // With DISTINCT, ORDER BY may still sort here by expressions that are not in the select
        // list. SQL Server rejects such a query with error 145.
        if (spec.OrderByClause is { } orderBy) projected = Sort(projected, orderBy.OrderByElements, columns);

        IEnumerable<(Ctx Item, object?[] Values)> limited = projected;
        if (spec.OffsetClause is { } offset)
        {
            var skip = RowLimit(offset.OffsetExpression, baseCtx);
            limited = limited.Skip((int)Math.Min(skip, int.MaxValue));
            if (offset.FetchExpression is not null) limited = limited.Take((int)Math.Min(RowLimit(offset.FetchExpression, baseCtx), int.MaxValue));
        }
        if (spec.TopRowFilter is { } top) limited = limited.Take(TopCount(top, baseCtx));
        var result = new QueryResult(columns, limited.Select(p => p.Values).ToList());
        return spec.ForClause is null ? result : ForXml(result, spec.ForClause);
    }

    public int TopCount(TopRowFilter top, Ctx ctx)
    {
        // TOP PERCENT and WITH TIES are both valid in SQL Server but are refused here.
        if (top.Percent || top.WithTies) throw SqlError.NotSupported(top.Percent ? "TOP PERCENT" : "WITH TIES");
        return (int)Math.Min(RowLimit(top.Expression, ctx), int.MaxValue);
    }

    /// <summary>
    /// Every negative or NULL count raises the OFFSET message 10742 here, even when it comes from
    /// TOP or FETCH. SQL Server reports separate errors for those clauses and also rejects a FETCH
    /// of zero rows, which this stub accepts.
    /// </summary>
    private long RowLimit(ScalarExpression expression, Ctx ctx)
    {
        var value = SqlTypes.Convert(Eval(expression, ctx), SqlTypes.BigInt) as long?;
        if (value is null or < 0)
            throw new SqlError(10742, 16, "The offset specified in a OFFSET clause may not be negative.", ErrorScope.Statement);
        return value.Value;
    }

    private sealed record OutputColumn(Column Column, ScalarExpression? Expression, int Binding, int Index);

    /// <summary>The select list with * expanded, each column named and typed as SQL Server would.</summary>
    private List<OutputColumn> OutputColumns(IList<SelectElement> elements, Ctx ctx)
    {
        var result = new List<OutputColumn>();
        var bindings = ctx.Scope?.Bindings ?? [];
        foreach (var element in elements)
        {
            switch (element)
            {
                case SelectStarExpression star:
                    {
                        var matched = false;
                        for (var b = 0; b < bindings.Count; b++)
                        {
                            if (star.Qualifier is not null && !bindings[b].Matches(star.Qualifier.Identifiers)) continue;
                            matched = true;
                            for (var c = 0; c < bindings[b].Columns.Count; c++)
                            {
                                var column = bindings[b].Columns[c];
                                result.Add(new OutputColumn(new Column(column.Name, column.Type, column.Nullable), null, b, c));
                            }
                        }
                        if (!matched)
                            throw star.Qualifier is null
                                ? new SqlError(263, 16, "Must specify table to select from.", ErrorScope.Batch)
                                : new SqlError(4104, 16, $"The multi-part identifier \"{string.Join(".", star.Qualifier.Identifiers.Select(i => i.Value))}\" could not be bound.", ErrorScope.Batch);
                        break;
                    }
                case SelectScalarExpression scalar:
                    {
                        var name = scalar.ColumnName?.Value ?? (scalar.Expression is ColumnReferenceExpression c ? c.MultiPartIdentifier.Identifiers[^1].Value : "");
                        var type = TypeOf(scalar.Expression, ctx);
                        result.Add(new OutputColumn(new Column(name, type, NullableOf(scalar.Expression, ctx)), scalar.Expression, -1, -1));
                        break;
                    }
                default:
                    throw SqlError.NotSupported(element.GetType().Name);
            }
        }
        return result;
    }

    /// <summary>
    /// Only COUNT, COUNT_BIG and plain column references get a worked-out nullability; every other
    /// expression, a literal included, is reported nullable. SQL Server marks results it knows
    /// cannot be null, such as literals, as NOT NULL.
    /// </summary>
    private bool NullableOf(ScalarExpression expression, Ctx ctx) => expression switch
    {
        FunctionCall f when f.FunctionName.Value.Equals("COUNT", StringComparison.OrdinalIgnoreCase) => false,
        FunctionCall f when f.FunctionName.Value.Equals("COUNT_BIG", StringComparison.OrdinalIgnoreCase) => false,
        ColumnReferenceExpression c when ResolveColumn(c, ctx) is var (d, b, i) => ScopeAt(ctx, d).Scope!.Bindings[b].Columns[i].Nullable,
        _ => true,
    };

    /// <summary>A value in the CLR type its column type stands for (values already of that kind are left as they are).</summary>
    public static object? Coerce(object? value, SqlType type)
    {
        if (value is null) return null;
        var fits = type.Kind switch
        {
            SqlKind.Bit => value is bool,
            SqlKind.TinyInt => value is byte,
            SqlKind.SmallInt => value is short,
            SqlKind.Int => value is int,
            SqlKind.BigInt => value is long,
            SqlKind.Real => value is float,
            SqlKind.Float => value is double,
            SqlKind.Decimal or SqlKind.Money or SqlKind.SmallMoney => value is decimal,
            SqlKind.Char or SqlKind.VarChar or SqlKind.NChar or SqlKind.NVarChar or SqlKind.Xml => value is string,
            SqlKind.Binary or SqlKind.VarBinary => value is byte[],
            SqlKind.Date or SqlKind.DateTime or SqlKind.DateTime2 or SqlKind.SmallDateTime => value is DateTime,
            SqlKind.Time => value is TimeSpan,
            SqlKind.DateTimeOffset => value is DateTimeOffset,
            SqlKind.UniqueIdentifier => value is Guid,
            _ => true,
        };
        return fits ? value : SqlTypes.Convert(value, type);
    }

    private List<(Ctx Item, object?[] Values)> Sort(List<(Ctx Item, object?[] Values)> rows, IList<ExpressionWithSortOrder> order, List<Column> columns)
    {
        var keyed = rows.Select(r => (Row: r, Keys: order.Select(o => SortKey(o.Expression, r.Item, r.Values, columns)).ToArray())).ToList();
        var descending = order.Select(o => o.SortOrder == SortOrder.Descending).ToArray();
        // Rows with equal sort keys keep their input order here, since OrderBy is stable. SQL
        // Server gives no such guarantee for ties.
        return keyed.OrderBy(k => k.Keys, Comparer<object?[]>.Create((a, b) =>
        {
            for (var i = 0; i < a.Length; i++)
            {
                var c = a[i] is null ? (b[i] is null ? 0 : -1) : b[i] is null ? 1 : Collation.Compare(a[i]!, b[i]!);
                if (c != 0) return descending[i] ? -c : c;
            }
            return 0;
        })).Select(k => k.Row).ToList();
    }

    /// <summary>An ORDER BY key: a column ordinal, a select-list alias, or an expression over the row or group.</summary>
    private object? SortKey(ScalarExpression expression, Ctx item, object?[] values, List<Column> columns)
    {
        if (expression is IntegerLiteral ordinal)
        {
            var n = int.Parse(ordinal.Value, System.Globalization.CultureInfo.InvariantCulture);
            if (n < 1 || n > values.Length)
                throw new SqlError(108, 16, $"The ORDER BY position number {n} is out of range of the number of items in the select list.", ErrorScope.Batch);
            return values[n - 1];
        }
        if (expression is ColumnReferenceExpression { MultiPartIdentifier.Identifiers.Count: 1 } column)
        {
            var index = columns.FindIndex(c => c.Name.Equals(column.MultiPartIdentifier.Identifiers[0].Value, StringComparison.OrdinalIgnoreCase));
            if (index >= 0) return values[index];
        }
        return Eval(expression, item);
    }

    private IEnumerable<List<object?[]?[]>> GroupRows(QuerySpecification spec, List<object?[]?[]> rows, Ctx ctx)
    {
        // Only plain GROUP BY expressions are accepted. ROLLUP, CUBE and GROUPING SETS, which SQL
        // Server supports, throw NotSupported here.
        var expressions = spec.GroupByClause?.GroupingSpecifications
            .Select(g => g is ExpressionGroupingSpecification e ? e.Expression : throw SqlError.NotSupported(g.GetType().Name)).ToList();
        if (expressions is null)
        {
            yield return rows;
            yield break;
        }
        var groups = new Dictionary<object?[], List<object?[]?[]>>(Collation.RowComparer.Instance);
        var order = new List<List<object?[]?[]>>();
        foreach (var row in rows)
        {
            var rowCtx = ctx.WithRow(row);
            var key = expressions.Select(e => Eval(e, rowCtx)).ToArray();
            if (!groups.TryGetValue(key, out var list))
            {
                groups[key] = list = [];
                order.Add(list);
            }
            list.Add(row);
        }
        foreach (var group in order) yield return group;
    }

    // ---- FROM

    public (List<Binding> Bindings, List<object?[]?[]> Rows) EvalFrom(IList<TableReference> references, Ctx? outer, BooleanExpression? where = null)
    {
        // A lone table with WHERE equalities on its columns is read through a hash lookup.
        if (references is [NamedTableReference named] && FindCte(named.SchemaObject) is null && where is not null)
        {
            var table = ResolveTable(named.SchemaObject);
            var binding = new Binding(named.Alias?.Value ?? table.Name, table.Columns, named.Alias is not null) { Table = table };
            if (Seek(table, where, new Ctx(this, new RowScope([binding]), null, outer)) is { } found) return ([binding], found);
        }
        var (bindings, rows) = EvalTableReference(references[0], outer);
        for (var i = 1; i < references.Count; i++)
        {
            var (nextBindings, nextRows) = EvalTableReference(references[i], outer);
            rows = rows.SelectMany(l => nextRows.Select(r => Concat(l, r))).ToList();
            bindings = [.. bindings, .. nextBindings];
        }
        return (bindings, rows);
    }

    private static object?[]?[] Concat(object?[]?[] left, object?[]?[] right)
    {
        var row = new object?[]?[left.Length + right.Length];
        left.CopyTo(row, 0);
        right.CopyTo(row, left.Length);
        return row;
    }

    private (List<Binding> Bindings, List<object?[]?[]> Rows) EvalTableReference(TableReference reference, Ctx? outer)
    {
        Cancellation.ThrowIfCancellationRequested();
        switch (reference)
        {
            case NamedTableReference named:
                {
                    if (FindCte(named.SchemaObject) is { } cte)
                    {
                        var result = RunCte(cte);
                        return ([new Binding(named.Alias?.Value ?? cte.ExpressionName.Value, result.Columns)], result.Rows.Select(r => new[] { r }).ToList<object?[]?[]>());
                    }
                    var table = ResolveTable(named.SchemaObject);
                    CheckRead(table);
                    var binding = new Binding(named.Alias?.Value ?? table.Name, table.Columns, named.Alias is not null) { Table = table };
                    return ([binding], table.Read(Session).Select(r => new[] { r }).ToList<object?[]?[]>());
                }
            case VariableTableReference variable:
                {
                    var table = FindVariable(variable.Variable.Name).Table ?? throw SqlError.MustDeclareTable(variable.Variable.Name);
                    var binding = new Binding(variable.Alias?.Value ?? variable.Variable.Name, table.Columns, variable.Alias is not null) { Table = table };
                    return ([binding], table.Rows.Select(r => new[] { r }).ToList<object?[]?[]>());
                }
            case QueryDerivedTable derived:
                {
                    var result = RunQuery(derived.QueryExpression, outer);
                    var columns = Rename(result.Columns, derived.Columns);
                    return ([new Binding(derived.Alias.Value, columns)], result.Rows.Select(r => new[] { r }).ToList<object?[]?[]>());
                }
            case OpenJsonTableReference json:
                {
                    var ctx = outer ?? new Ctx(this);
                    var text = Eval(json.Variable, ctx);
                    var path = json.RowPattern is null ? null : Eval(json.RowPattern, ctx) as string;
                    var (columns, rows) = Json.OpenJson(text is null ? null : Text(text), path, Json.Shapes(json.SchemaDeclarationItems));
                    return ([new Binding(json.Alias?.Value ?? "OPENJSON", columns)], rows.Select(r => new[] { r }).ToList<object?[]?[]>());
                }
            case SchemaObjectFunctionTableReference function:
                {
                    var db = DatabaseOf(function.SchemaObject);
                    var schemaName = function.SchemaObject.SchemaIdentifier?.Value ?? "dbo";
                    var name = function.SchemaObject.BaseIdentifier.Value;
                    // The DMV functions live in master's sys schema and are found from every database.
                    var tvf = db.FindSchema(schemaName)?.Functions.GetValueOrDefault(name)
                        ?? (schemaName.Equals("sys", StringComparison.OrdinalIgnoreCase) ? Engine.Databases["master"].FindSchema("sys")!.Functions.GetValueOrDefault(name) : null)
                        ?? throw SqlError.InvalidObject(Display(function.SchemaObject));
                    if (schemaName.Equals("sys", StringComparison.OrdinalIgnoreCase)) CheckFunction(name);
                    var ctx = outer ?? new Ctx(this);
                    // DEFAULT is passed to the function as null here. SQL Server instead
                    // substitutes the parameter's declared default value.
                    var arguments = function.Parameters.Select(p => p is DefaultLiteral ? null : Eval(p, ctx)).ToList();
                    var rows = tvf.Rows(Session, arguments).Select(r => new[] { r }).ToList<object?[]?[]>();
                    return ([new Binding(function.Alias?.Value ?? function.SchemaObject.BaseIdentifier.Value, tvf.Columns)], rows);
                }
            case JoinParenthesisTableReference parenthesis:
                return EvalTableReference(parenthesis.Join, outer);
            case QualifiedJoin join:
                return EvalJoin(join, outer);
            case UnqualifiedJoin join:
                return EvalUnqualifiedJoin(join, outer);
            default:
                throw SqlError.NotSupported(reference.GetType().Name);
        }
    }

    private QueryResult RunCte(CommonTableExpression cte)
    {
        var result = RunQuery(cte.QueryExpression, null);
        return result with { Columns = Rename(result.Columns, cte.Columns) };
    }

    private static List<Column> Rename(List<Column> columns, IList<Identifier> names)
    {
        if (names.Count == 0) return columns;
        return columns.Select((c, i) => new Column(i < names.Count ? names[i].Value : c.Name, c.Type, c.Nullable)).ToList();
    }

    private (List<Binding>, List<object?[]?[]>) EvalJoin(QualifiedJoin join, Ctx? outer)
    {
        var (leftBindings, leftRows) = EvalTableReference(join.FirstTableReference, outer);
        var (rightBindings, rightRows) = EvalTableReference(join.SecondTableReference, outer);
        var bindings = leftBindings.Concat(rightBindings).ToList();
        var ctx = new Ctx(this, new RowScope(bindings), null, outer);
        Bind(join.SearchCondition, ctx);
        var result = new List<object?[]?[]>();
        var rightMatched = new bool[rightRows.Count];
        var keepLeft = join.QualifiedJoinType is QualifiedJoinType.LeftOuter or QualifiedJoinType.FullOuter;
        var keepRight = join.QualifiedJoinType is QualifiedJoinType.RightOuter or QualifiedJoinType.FullOuter;
        // Equalities between the two sides make it a hash join: only rows with the same key are tested.
        var leftCount = leftBindings.Count;
        var (build, probe) = keepRight ? ([], []) : KeyExpressions(join.SearchCondition, ctx, b => b >= leftCount);
        var hashed = build.Count > 0 ? HashRows(rightRows.Select(r => Concat(new object?[]?[leftCount], r)).ToList(), build, ctx) : null;
        var all = Enumerable.Range(0, rightRows.Count).ToList();
        var noRight = new object?[]?[rightBindings.Count];
        foreach (var left in leftRows)
        {
            var matched = false;
            var candidates = all;
            if (hashed is not null)
            {
                var key = KeyOf(probe, ctx.WithRow(Concat(left, noRight)));
                candidates = Array.IndexOf(key, null) < 0 && hashed.TryGetValue(key, out var found) ? found : [];
            }
            foreach (var r in candidates)
            {
                var row = Concat(left, rightRows[r]);
                if (Test(join.SearchCondition, ctx.WithRow(row)) != true) continue;
                matched = true;
                rightMatched[r] = true;
                result.Add(row);
            }
            if (!matched && keepLeft) result.Add(Concat(left, noRight));
        }
        if (keepRight)
            for (var r = 0; r < rightRows.Count; r++)
                if (!rightMatched[r]) result.Add(Concat(new object?[]?[leftBindings.Count], rightRows[r]));
        return (bindings, result);
    }

    private (List<Binding>, List<object?[]?[]>) EvalUnqualifiedJoin(UnqualifiedJoin join, Ctx? outer)
    {
        var (leftBindings, leftRows) = EvalTableReference(join.FirstTableReference, outer);
        if (join.UnqualifiedJoinType == UnqualifiedJoinType.CrossJoin)
        {
            var (rightBindings, rightRows) = EvalTableReference(join.SecondTableReference, outer);
            return (leftBindings.Concat(rightBindings).ToList(), leftRows.SelectMany(l => rightRows.Select(r => Concat(l, r))).ToList());
        }
        // CROSS/OUTER APPLY: the right side is evaluated once per left row, seeing that row.
        var leftScope = new RowScope(leftBindings);
        var outerApply = join.UnqualifiedJoinType == UnqualifiedJoinType.OuterApply;
        List<Binding>? applied = null;
        var result = new List<object?[]?[]>();
        foreach (var left in leftRows)
        {
            var (rightBindings, rightRows) = EvalTableReference(join.SecondTableReference, new Ctx(this, leftScope, left, outer));
            applied ??= rightBindings;
            foreach (var right in rightRows) result.Add(Concat(left, right));
            if (rightRows.Count == 0 && outerApply) result.Add(Concat(left, new object?[]?[rightBindings.Count]));
        }
        applied ??= EvalTableReference(join.SecondTableReference, new Ctx(this, leftScope, new object?[]?[leftBindings.Count], outer)).Item1;
        return (leftBindings.Concat(applied).ToList(), result);
    }

    // ---- Aggregates and window functions

    private static readonly HashSet<string> AggregateNames = new(StringComparer.OrdinalIgnoreCase) { "COUNT", "COUNT_BIG", "SUM", "AVG", "MIN", "MAX" };

    public static bool IsAggregate(FunctionCall call) => call.OverClause is null && AggregateNames.Contains(call.FunctionName.Value);

    /// <summary>Finds aggregates and window functions of one query level (not inside subqueries).</summary>
    private sealed class AggregateFinder : TSqlFragmentVisitor
    {
        public bool Aggregates { get; private set; }
        public List<FunctionCall> Windows { get; } = [];

        public override void ExplicitVisit(ScalarSubquery node)
        {
        }

        public override void ExplicitVisit(FunctionCall node)
        {
            if (node.OverClause is not null)
            {
                Windows.Add(node);
                foreach (var parameter in node.Parameters) parameter.Accept(this);
                return;
            }
            if (IsAggregate(node))
            {
                Aggregates = true;
                return;
            }
            base.ExplicitVisit(node);
        }
    }

    /// <summary>Evaluates an aggregate over the rows of the current group.</summary>
    private object? EvalAggregate(FunctionCall call, Ctx ctx)
    {
        var group = ctx.Group ?? throw new SqlError(147, 15,
            "An aggregate may not appear in the WHERE clause unless it is in a subquery contained in a HAVING clause or a select list, and the column being aggregated is an outer reference.",
            ErrorScope.Batch);
        var star = call.Parameters.Count == 1 && call.Parameters[0] is ColumnReferenceExpression { ColumnType: ColumnType.Wildcard };
        var values = new List<object?>(group.Count);
        if (!star)
            foreach (var row in group) values.Add(Eval(call.Parameters[0], ctx.WithRow(row)));
        else
            values.AddRange(group.Select(_ => (object?)1));
        return Aggregate(call, values, star ? SqlTypes.Int : TypeOf(call.Parameters[0], ctx));
    }

    private static object? Aggregate(FunctionCall call, List<object?> values, SqlType argumentType)
    {
        var name = call.FunctionName.Value.ToUpperInvariant();
        // NULLs are dropped silently here. With ANSI_WARNINGS on, SQL Server also sends warning
        // 8153 saying a null value was eliminated.
        IEnumerable<object> present = values.Where(v => v is not null)!;
        if (call.UniqueRowFilter == UniqueRowFilter.Distinct)
        {
            var distinct = new List<object>();
            foreach (var v in present)
                if (!distinct.Any(d => Collation.KeyEquals(d, v))) distinct.Add(v);
            present = distinct;
        }
        var list = present.ToList();
        switch (name)
        {
            case "COUNT":
                return list.Count;
            case "COUNT_BIG":
                return (long)list.Count;
            case "MIN":
            case "MAX":
                {
                    object? best = null;
                    foreach (var v in list)
                        if (best is null || (name == "MIN" ? Collation.Compare(v, best) < 0 : Collation.Compare(v, best) > 0)) best = v;
                    return best;
                }
            case "SUM":
            case "AVG":
                {
                    if (list.Count == 0) return null;
                    var resultType = AggregateType(name, argumentType);
                    object? sum;
                    if (resultType.Kind is SqlKind.Float or SqlKind.Real) sum = list.Sum(SqlTypes.ToDouble);
                    else if (resultType.Kind is SqlKind.Decimal or SqlKind.Money or SqlKind.SmallMoney)
                        sum = list.Aggregate(0m, (s, v) => s + (decimal)SqlTypes.Convert(v, SqlTypes.Decimal(38, 10))!);
                    else
                    {
                        long total = 0;
                        try
                        {
                            foreach (var v in list) total = checked(total + (long)SqlTypes.Convert(v, SqlTypes.BigInt)!);
                        }
                        catch (OverflowException)
                        {
                            throw SqlError.Overflow(SqlTypes.Name(resultType.Kind));
                        }
                        sum = total;
                    }
                    if (name == "AVG")
                        sum = sum switch
                        {
                            double d => d / list.Count,
                            decimal m => m / list.Count,
                            long l => l / list.Count,
                            _ => sum,
                        };
                    return SqlTypes.Convert(sum, resultType);
                }
            default:
                throw SqlError.UnknownFunction(name);
        }
    }

    /// <summary>SUM and AVG widen small integers to int and decimals to precision 38; floats stay float.</summary>
    public static SqlType AggregateType(string name, SqlType argument) => argument.Kind switch
    {
        SqlKind.Bit or SqlKind.TinyInt or SqlKind.SmallInt or SqlKind.Int => SqlTypes.Int,
        SqlKind.BigInt => SqlTypes.BigInt,
        SqlKind.Decimal => SqlTypes.Decimal(38, name == "AVG" ? Math.Max((int)argument.Scale, 6) : argument.Scale),
        SqlKind.Money or SqlKind.SmallMoney => new SqlType(SqlKind.Money, 0, 19, 4),
        SqlKind.Real or SqlKind.Float => SqlTypes.Float,
        _ => throw new SqlError(8117, 16, $"Operand data type {SqlTypes.Name(argument.Kind)} is invalid for {name.ToLowerInvariant()} operator.", ErrorScope.Batch),
    };

    private void ComputeWindows(List<FunctionCall> windows, List<Ctx> items)
    {
        var results = new Dictionary<FunctionCall, object?[]>(ReferenceEqualityComparer.Instance);
        foreach (var call in windows)
        {
            var values = new object?[items.Count];
            var over = call.OverClause;
            var partitions = new Dictionary<object?[], List<Ctx>>(Collation.RowComparer.Instance);
            foreach (var item in items)
            {
                var key = over.Partitions.Select(p => Eval(p, item)).ToArray();
                if (!partitions.TryGetValue(key, out var list)) partitions[key] = list = [];
                list.Add(item);
            }
            var orderElements = over.OrderByClause?.OrderByElements ?? [];
            foreach (var partition in partitions.Values)
            {
                var keyed = partition.Select(p => (Item: p, Keys: orderElements.Select(o => Eval(o.Expression, p)).ToArray())).ToList();
                var descending = orderElements.Select(o => o.SortOrder == SortOrder.Descending).ToArray();
                int CompareKeys(object?[] a, object?[] b)
                {
                    for (var i = 0; i < a.Length; i++)
                    {
                        var c = a[i] is null ? (b[i] is null ? 0 : -1) : b[i] is null ? 1 : Collation.Compare(a[i]!, b[i]!);
                        if (c != 0) return descending[i] ? -c : c;
                    }
                    return 0;
                }
                var sorted = keyed.OrderBy(k => k.Keys, Comparer<object?[]>.Create(CompareKeys)).ToList();
                var name = call.FunctionName.Value.ToUpperInvariant();
                var rank = 0;
                var dense = 0;
                for (var i = 0; i < sorted.Count; i++)
                {
                    var peer = i > 0 && CompareKeys(sorted[i].Keys, sorted[i - 1].Keys) == 0;
                    if (!peer)
                    {
                        rank = i + 1;
                        dense++;
                    }
                    // ROW_NUMBER, RANK and DENSE_RANK are computed here even without ORDER BY in
                    // OVER, which SQL Server rejects with error 4112. Other window functions such
                    // as LAG, LEAD or NTILE throw UnknownFunction here.
                    object? value = name switch
                    {
                        "ROW_NUMBER" => (long)(i + 1),
                        "RANK" => (long)rank,
                        "DENSE_RANK" => (long)dense,
                        _ when AggregateNames.Contains(name) => WindowAggregate(call, sorted.Select(s => s.Item).ToList(), i, orderElements.Count > 0
                            ? sorted.FindLastIndex(s => CompareKeys(s.Keys, sorted[i].Keys) == 0) : sorted.Count - 1),
                        _ => throw SqlError.UnknownFunction(name),
                    };
                    values[sorted[i].Item.Item] = value;
                }
            }
            results[call] = values;
        }
        foreach (var item in items) item.Windows = results;
    }

    /// <summary>An aggregate OVER a window: the partition's rows up to <paramref name="last"/> (all of them without ORDER BY).</summary>
    private object? WindowAggregate(FunctionCall call, List<Ctx> partition, int current, int last)
    {
        // An explicit ROWS or RANGE frame in the OVER clause is never read. The aggregate
        // therefore always spans the whole partition or, with ORDER BY, the rows up to the current
        // row's last peer, which is only SQL Server's default frame.
        var star = call.Parameters.Count == 1 && call.Parameters[0] is ColumnReferenceExpression { ColumnType: ColumnType.Wildcard };
        var values = partition.Take(last + 1).Select(p => star ? 1 : Eval(call.Parameters[0], p)).ToList();
        return Aggregate(call, values, star ? SqlTypes.Int : TypeOf(call.Parameters[0], partition[current]));
    }
}
