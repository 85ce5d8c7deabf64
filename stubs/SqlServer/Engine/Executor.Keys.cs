// Stand-in for SQL Server: equality keys the T-SQL engine uses to look rows up by hash instead of testing every pair:
// seeks on a table for WHERE col = value, hash joins, and MERGE matching. The full condition is still tested on each match.
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn.Engine;

internal sealed partial class Executor
{
    /// <summary>The two sides of each "a = b" in an AND chain.</summary>
    private static IEnumerable<(ScalarExpression, ScalarExpression)> Equalities(BooleanExpression? expression)
    {
        switch (expression)
        {
            case BooleanParenthesisExpression parenthesis:
                foreach (var pair in Equalities(parenthesis.Expression)) yield return pair;
                break;
            case BooleanBinaryExpression { BinaryExpressionType: BooleanBinaryExpressionType.And } and:
                foreach (var pair in Equalities(and.FirstExpression)) yield return pair;
                foreach (var pair in Equalities(and.SecondExpression)) yield return pair;
                break;
            case BooleanComparisonExpression { ComparisonType: BooleanComparisonType.Equals } equals:
                yield return (equals.FirstExpression, equals.SecondExpression);
                break;
        }
    }

    /// <summary>The sources of the current query level an expression reads, or null when it holds a subquery, an aggregate
    /// or a window function.</summary>
    private HashSet<int>? ReadsBindings(ScalarExpression expression, Ctx ctx)
    {
        var reader = new BindingReader(this, ctx);
        expression.Accept(reader);
        return reader.Usable ? reader.Bindings : null;
    }

    private sealed class BindingReader(Executor executor, Ctx ctx) : TSqlFragmentVisitor
    {
        public HashSet<int> Bindings { get; } = [];
        public bool Usable { get; private set; } = true;

        public override void ExplicitVisit(ScalarSubquery node) => Usable = false;

        public override void ExplicitVisit(ColumnReferenceExpression node)
        {
            if (node.ColumnType != ColumnType.Regular) return;
            var (depth, binding, _) = executor.ResolveColumn(node, ctx);
            if (depth == 0) Bindings.Add(binding);
        }

        public override void ExplicitVisit(FunctionCall node)
        {
            if (node.OverClause is not null || IsAggregate(node)) Usable = false;
            else base.ExplicitVisit(node);
        }
    }

    /// <summary>Types whose values hash alike exactly when they compare equal.</summary>
    private static int Family(SqlKind kind) => kind switch
    {
        _ when SqlTypes.IsString(kind) && kind != SqlKind.Xml => 1,
        _ when SqlTypes.IsNumeric(kind) => 2,
        SqlKind.Date or SqlKind.DateTime or SqlKind.DateTime2 or SqlKind.SmallDateTime => 3,
        SqlKind.UniqueIdentifier => 4,
        _ => 0,
    };

    /// <summary>From the equalities of a condition, the pairs with one side reading only build-side sources and the other
    /// none of them: the key of a hash lookup.</summary>
    private (List<ScalarExpression> Build, List<ScalarExpression> Probe) KeyExpressions(BooleanExpression? condition, Ctx ctx, Func<int, bool> isBuild)
    {
        var build = new List<ScalarExpression>();
        var probe = new List<ScalarExpression>();
        foreach (var (a, b) in Equalities(condition))
        {
            var readsA = ReadsBindings(a, ctx);
            var readsB = ReadsBindings(b, ctx);
            if (readsA is null || readsB is null) continue;
            ScalarExpression? buildSide = null, probeSide = null;
            if (readsA.Count > 0 && readsA.All(isBuild) && !readsB.Any(isBuild)) (buildSide, probeSide) = (a, b);
            else if (readsB.Count > 0 && readsB.All(isBuild) && !readsA.Any(isBuild)) (buildSide, probeSide) = (b, a);
            if (buildSide is null || probeSide is null) continue;
            var family = Family(TypeOf(buildSide, ctx).Kind);
            if (family == 0 || family != Family(TypeOf(probeSide, ctx).Kind)) continue;
            build.Add(buildSide);
            probe.Add(probeSide);
        }
        return (build, probe);
    }

    private object?[] KeyOf(List<ScalarExpression> expressions, Ctx ctx)
    {
        var key = new object?[expressions.Count];
        for (var i = 0; i < key.Length; i++) key[i] = Eval(expressions[i], ctx);
        return key;
    }

    /// <summary>The rows of a lone table in FROM, narrowed by the WHERE equalities on its columns to a hash lookup; null when
    /// the WHERE gives no such key (the caller then reads every row).</summary>
    private List<object?[]?[]>? Seek(Table table, BooleanExpression? where, Ctx ctx)
    {
        if (where is null || table.Provider is not null) return null;
        var (build, probe) = KeyExpressions(where, ctx, _ => true);
        var columns = new List<int>();
        var values = new List<ScalarExpression>();
        for (var i = 0; i < build.Count; i++)
        {
            if (build[i] is not ColumnReferenceExpression column) continue;
            var index = ResolveColumn(column, ctx).Column;
            if (columns.Contains(index)) continue;
            columns.Add(index);
            values.Add(probe[i]);
        }
        if (columns.Count == 0) return null;
        var key = KeyOf(values, ctx);
        if (Array.IndexOf(key, null) >= 0) return [];
        return table.Lookup([.. columns]).TryGetValue(key, out var rows) ? rows.Select(r => new[] { r }).ToList<object?[]?[]>() : [];
    }

    /// <summary>Groups build rows (joined-row shaped) by the key expressions, leaving out rows with a NULL in the key.</summary>
    private Dictionary<object?[], List<int>> HashRows(List<object?[]?[]> rows, List<ScalarExpression> key, Ctx ctx)
    {
        var map = new Dictionary<object?[], List<int>>(Collation.RowComparer.Instance);
        for (var i = 0; i < rows.Count; i++)
        {
            var value = KeyOf(key, ctx.WithRow(rows[i]));
            if (Array.IndexOf(value, null) >= 0) continue;
            if (!map.TryGetValue(value, out var list)) map[value] = list = [];
            list.Add(i);
        }
        return map;
    }
}
