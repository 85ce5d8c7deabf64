// Stand-in for SQL Server: scalar expressions and predicates of the T-SQL engine: evaluation with three-valued logic,
// implicit conversions by data type precedence, and the static result type SQL Server gives each expression.
using System.Globalization;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn.Engine;

internal sealed partial class Executor
{
    public object? Eval(ScalarExpression expression, Ctx ctx)
    {
        switch (expression)
        {
            case ColumnReferenceExpression column:
                {
                    var (depth, binding, index) = ResolveColumn(column, ctx);
                    return ScopeAt(ctx, depth).Row?[binding]?[index];
                }
            case VariableReference variable:
                return FindVariable(variable.Name).Value;
            case GlobalVariableExpression global:
                return GlobalVariable(global.Name);
            case IntegerLiteral integer:
                return long.TryParse(integer.Value, CultureInfo.InvariantCulture, out var l) && l is >= int.MinValue and <= int.MaxValue
                    ? (object)(int)l : decimal.Parse(integer.Value, CultureInfo.InvariantCulture);
            case NumericLiteral numeric:
                return decimal.Parse(numeric.Value, NumberStyles.Float, CultureInfo.InvariantCulture);
            case RealLiteral real:
                return double.Parse(real.Value, NumberStyles.Float, CultureInfo.InvariantCulture);
            case MoneyLiteral money:
                // Only a leading $ is stripped here. SQL Server also accepts money constants that
                // start with other currency symbols, such as £ or €, and those fail to parse in
                // this stub.
                return decimal.Parse(money.Value.TrimStart('$'), NumberStyles.Float, CultureInfo.InvariantCulture);
            case StringLiteral text:
                return text.Value;
            case NullLiteral:
                return null;
            case BinaryLiteral binary:
                return Convert.FromHexString(binary.Value[2..].PadLeft((binary.Value.Length - 2 + 1) / 2 * 2, '0'));
            case ParenthesisExpression parenthesis:
                return Eval(parenthesis.Expression, ctx);
            case UnaryExpression unary:
                return Negate(unary, Eval(unary.Expression, ctx));
            case BinaryExpression binaryExpression:
                return Arithmetic(binaryExpression.BinaryExpressionType, Eval(binaryExpression.FirstExpression, ctx), Eval(binaryExpression.SecondExpression, ctx));
            case FunctionCall call:
                return CallFunction(call, ctx);
            case LeftFunctionCall left:
                return Substring(left.Parameters, ctx, "left");
            case RightFunctionCall right:
                return Substring(right.Parameters, ctx, "right");
            case CastCall cast:
                return CastString(Eval(cast.Parameter, ctx), cast.Parameter, SqlTypes.FromReference(cast.DataType, castDefaults: true), ctx);
            case ConvertCall convert:
                return convert.Style is null
                    ? CastString(Eval(convert.Parameter, ctx), convert.Parameter, SqlTypes.FromReference(convert.DataType, castDefaults: true), ctx)
                    : ConvertStyle(Eval(convert.Parameter, ctx), SqlTypes.FromReference(convert.DataType, castDefaults: true), Eval(convert.Style, ctx));
            case SearchedCaseExpression searched:
                // The chosen branch's value is returned as it stands. SQL Server converts every
                // CASE result to the type of highest precedence among the branches, so CASE WHEN
                // 1=1 THEN '5' ELSE 1 END gives the int 5 there, but the string "5" in this stub.
                foreach (var when in searched.WhenClauses)
                    if (Test(when.WhenExpression, ctx) == true) return Eval(when.ThenExpression, ctx);
                return searched.ElseExpression is null ? null : Eval(searched.ElseExpression, ctx);
            case SimpleCaseExpression simple:
                {
                    var input = Eval(simple.InputExpression, ctx);
                    // As with the searched form, the matching THEN value is not converted to the
                    // common result type, unlike in SQL Server.
                    foreach (var when in simple.WhenClauses)
                    {
                        var candidate = Eval(when.WhenExpression, ctx);
                        if (input is not null && candidate is not null && Collation.Compare(input, candidate) == 0) return Eval(when.ThenExpression, ctx);
                    }
                    return simple.ElseExpression is null ? null : Eval(simple.ElseExpression, ctx);
                }
            case CoalesceExpression coalesce:
                // The first non-null value is returned without conversion. SQL Server converts the
                // COALESCE result to the highest-precedence argument type, so COALESCE(CAST(NULL
                // AS int), '5') gives int 5 there, but the string "5" in this stub.
                foreach (var e in coalesce.Expressions)
                    if (Eval(e, ctx) is { } value) return value;
                return null;
            case NullIfExpression nullIf:
                {
                    var first = Eval(nullIf.FirstExpression, ctx);
                    var second = Eval(nullIf.SecondExpression, ctx);
                    return first is not null && second is not null && Collation.Compare(first, second) == 0 ? null : first;
                }
            case ScalarSubquery subquery:
                {
                    var result = RunQuery(subquery.QueryExpression, ctx);
                    if (result.Rows.Count > 1)
                        throw new SqlError(512, 16, "Subquery returned more than 1 value. This is not permitted when the subquery follows =, !=, <, <= , >, >= or when the subquery is used as an expression.");
                    return result.Rows.Count == 0 ? null : result.Rows[0][0];
                }
            default:
                throw SqlError.NotSupported(expression.GetType().Name);
        }
    }

    /// <summary>CAST and CONVERT; a varchar value becomes binary as single bytes, an nvarchar one as UTF-16.</summary>
    private object? CastString(object? value, ScalarExpression parameter, SqlType to, Ctx ctx) =>
        value is string text && to.Kind is SqlKind.Binary or SqlKind.VarBinary && !SqlTypes.IsUnicode(TypeOf(parameter, ctx).Kind)
            ? SqlTypes.Convert(System.Text.Encoding.Latin1.GetBytes(text), to)
            : SqlTypes.Convert(value, to);

    private object? GlobalVariable(string name) => name.ToUpperInvariant() switch
    {
        "@@ROWCOUNT" => Session.RowCount,
        "@@TRANCOUNT" => Session.TranCount,
        "@@IDENTITY" => Session.LastIdentity,
        "@@ERROR" => Session.LastError,
        "@@SPID" => Session.SessionId,
        "@@SERVERNAME" => Engine.Options.ServerName,
        "@@VERSION" => VersionText(),
        _ => throw SqlError.MustDeclare(name),
    };

    private static SqlType GlobalVariableType(string name) => name.ToUpperInvariant() switch
    {
        "@@IDENTITY" => SqlTypes.Decimal(38, 0),
        "@@SPID" => new SqlType(SqlKind.SmallInt),
        "@@SERVERNAME" => SqlTypes.SysName,
        "@@VERSION" => SqlTypes.NVarChar(300),
        _ => SqlTypes.Int,
    };

    /// <summary>The context <paramref name="depth"/> levels out (0 is the current query).</summary>
    public static Ctx ScopeAt(Ctx ctx, int depth)
    {
        for (var i = 0; i < depth; i++) ctx = ctx.Outer!;
        return ctx;
    }

    /// <summary>Finds the source and column a reference names, searching the current query first and then the enclosing ones.</summary>
    public (int Depth, int Binding, int Column) ResolveColumn(ColumnReferenceExpression column, Ctx ctx)
    {
        if (ctx.Scope is not null && ctx.Scope.Resolved.TryGetValue(column, out var cached)) return cached;
        if (column.ColumnType != ColumnType.Regular || column.MultiPartIdentifier is null)
            throw SqlError.NotSupported(column.ColumnType.ToString());
        var identifiers = column.MultiPartIdentifier.Identifiers;
        var name = identifiers[^1].Value;
        var qualifier = identifiers.Take(identifiers.Count - 1).ToList();
        var qualifierMatched = false;
        var depth = 0;
        for (var current = ctx; current is not null; current = current.Outer, depth++)
        {
            if (current.Scope is null) continue;
            (int, int, int)? found = null;
            var bindings = current.Scope.Bindings;
            for (var b = 0; b < bindings.Count; b++)
            {
                if (qualifier.Count > 0 && !bindings[b].Matches(qualifier)) continue;
                qualifierMatched = true;
                var index = bindings[b].Find(name);
                if (index < 0) continue;
                if (found is not null) throw SqlError.AmbiguousColumn(name);
                found = (depth, b, index);
            }
            if (found is { } result)
            {
                if (ctx.Scope is not null) ctx.Scope.Resolved[column] = result;
                return result;
            }
            if (qualifierMatched) break;
        }
        if (qualifier.Count > 0 && !qualifierMatched)
            throw new SqlError(4104, 16, $"The multi-part identifier \"{string.Join(".", identifiers.Select(i => i.Value))}\" could not be bound.", ErrorScope.Batch);
        throw SqlError.InvalidColumn(name);
    }

    private static object? Negate(UnaryExpression unary, object? value)
    {
        if (value is null || unary.UnaryExpressionType == UnaryExpressionType.Positive) return value;
        if (unary.UnaryExpressionType == UnaryExpressionType.BitwiseNot)
            return value switch { int i => ~i, long l => ~l, short s => (short)~s, byte b => (byte)~b, bool b => !b, _ => throw SqlError.NotSupported("~") };
        try
        {
            return value switch
            {
                int i => checked(-i),
                long l => checked(-l),
                short s => checked((short)-s),
                byte b => -b,
                decimal d => -d,
                double d => -d,
                float f => -f,
                string s => -(double)SqlTypes.Convert(s, SqlTypes.Float)!,
                _ => throw new SqlError(8117, 16, $"Operand data type {SqlTypes.Name(SqlTypes.OfValue(value).Kind)} is invalid for minus operator.", ErrorScope.Batch),
            };
        }
        catch (OverflowException)
        {
            throw SqlError.Overflow(SqlTypes.Name(SqlTypes.OfValue(value).Kind));
        }
    }

    /// <summary>+ - * / % and the bitwise operators on two values, as SQL Server computes them: the lower-precedence operand
    /// is converted, integers stay integers (with overflow checks), + on two strings concatenates.</summary>
    public static object? Arithmetic(BinaryExpressionType op, object? a, object? b)
    {
        if (a is null || b is null) return null;
        if (a is string sa && b is string sb)
        {
            if (op == BinaryExpressionType.Add) return sa + sb;
            throw new SqlError(8117, 16, $"Operand data type varchar is invalid for {OperatorName(op)} operator.", ErrorScope.Batch);
        }
        // A binary operand of a bitwise operator counts as the integer its bytes spell (status & 0x100000).
        if (op is BinaryExpressionType.BitwiseAnd or BinaryExpressionType.BitwiseOr or BinaryExpressionType.BitwiseXor)
        {
            if (a is byte[] x && b is not byte[]) a = x.Aggregate(0L, (n, octet) => n << 8 | octet);
            if (b is byte[] y && a is not byte[]) b = y.Aggregate(0L, (n, octet) => n << 8 | octet);
        }
        if (a is string) a = SqlTypes.ConvertImplicit(a, SqlTypes.OfValue(b));
        if (b is string) b = SqlTypes.ConvertImplicit(b, SqlTypes.OfValue(a));
        // Only a datetime on the left is handled as adding days. SQL Server also accepts the
        // number first, as in 1 + GETDATE(), and that order never takes this branch.
        if (a is DateTime date && Collation.IsNumber(b!) && op is BinaryExpressionType.Add or BinaryExpressionType.Subtract)
            return date.AddDays(op == BinaryExpressionType.Add ? SqlTypes.ToDouble(b!) : -SqlTypes.ToDouble(b!));
        if (!Collation.IsNumber(a!) || !Collation.IsNumber(b!))
            throw new SqlError(8117, 16, $"Operand data type {SqlTypes.Name(SqlTypes.OfValue(Collation.IsNumber(a!) ? b : a).Kind)} is invalid for {OperatorName(op)} operator.", ErrorScope.Batch);
        if (a is double or float || b is double or float)
        {
            var x = SqlTypes.ToDouble(a!);
            var y = SqlTypes.ToDouble(b!);
            if (op is BinaryExpressionType.Divide or BinaryExpressionType.Modulo && y == 0) throw SqlError.DivideByZero();
            double r = op switch
            {
                BinaryExpressionType.Add => x + y,
                BinaryExpressionType.Subtract => x - y,
                BinaryExpressionType.Multiply => x * y,
                BinaryExpressionType.Divide => x / y,
                BinaryExpressionType.Modulo => x % y,
                _ => throw new SqlError(402, 16, $"The data types float and float are incompatible in the {OperatorName(op)} operator.", ErrorScope.Batch),
            };
            if (double.IsInfinity(r)) throw SqlError.Overflow("float");
            return a is float && b is float ? (float)r : r;
        }
        if (a is decimal || b is decimal)
        {
            // The arithmetic below is done in .NET decimal, which does not round the result to the
            // precision and scale that ArithmeticType derives. SQL Server returns 1.0/3 as
            // 0.333333, while this stub gives 0.3333333333333333333333333333.
            var x = Convert.ToDecimal(a is bool ba ? (ba ? 1 : 0) : a, CultureInfo.InvariantCulture);
            var y = Convert.ToDecimal(b is bool bb ? (bb ? 1 : 0) : b, CultureInfo.InvariantCulture);
            if (op is BinaryExpressionType.Divide or BinaryExpressionType.Modulo && y == 0) throw SqlError.DivideByZero();
            try
            {
                return op switch
                {
                    BinaryExpressionType.Add => x + y,
                    BinaryExpressionType.Subtract => x - y,
                    BinaryExpressionType.Multiply => x * y,
                    BinaryExpressionType.Divide => x / y,
                    BinaryExpressionType.Modulo => x % y,
                    _ => throw new SqlError(402, 16, $"The data types numeric and numeric are incompatible in the {OperatorName(op)} operator.", ErrorScope.Batch),
                };
            }
            catch (OverflowException)
            {
                // .NET decimal overflows just above 7.9e28, so this error fires for results that
                // SQL Server's decimal(38) still holds, since it goes up to 38 digits.
                throw SqlError.Overflow("numeric");
            }
        }
        var kind = SqlTypes.Precedence(SqlTypes.OfValue(a).Kind) >= SqlTypes.Precedence(SqlTypes.OfValue(b).Kind) ? SqlTypes.OfValue(a).Kind : SqlTypes.OfValue(b).Kind;
        long p = a is bool x1 ? (x1 ? 1 : 0) : Convert.ToInt64(a, CultureInfo.InvariantCulture);
        long q = b is bool y1 ? (y1 ? 1 : 0) : Convert.ToInt64(b, CultureInfo.InvariantCulture);
        if (op is BinaryExpressionType.Divide or BinaryExpressionType.Modulo && q == 0) throw SqlError.DivideByZero();
        long result;
        try
        {
            result = op switch
            {
                BinaryExpressionType.Add => checked(p + q),
                BinaryExpressionType.Subtract => checked(p - q),
                BinaryExpressionType.Multiply => checked(p * q),
                BinaryExpressionType.Divide => p / q,
                BinaryExpressionType.Modulo => p % q,
                BinaryExpressionType.BitwiseAnd => p & q,
                BinaryExpressionType.BitwiseOr => p | q,
                BinaryExpressionType.BitwiseXor => p ^ q,
                _ => throw SqlError.NotSupported(op.ToString()),
            };
        }
        catch (OverflowException)
        {
            throw SqlError.Overflow(SqlTypes.Name(kind));
        }
        if (kind == SqlKind.Bit) kind = SqlKind.Int;
        return SqlTypes.Convert(result, new SqlType(kind));
    }

    private static string OperatorName(BinaryExpressionType op) => op switch
    {
        BinaryExpressionType.Add => "add",
        BinaryExpressionType.Subtract => "subtract",
        BinaryExpressionType.Multiply => "multiply",
        BinaryExpressionType.Divide => "divide",
        BinaryExpressionType.Modulo => "modulo",
        _ => op.ToString().ToLowerInvariant(),
    };

    // ---- Predicates

    public bool? Test(BooleanExpression expression, Ctx ctx)
    {
        switch (expression)
        {
            case BooleanComparisonExpression comparison:
                {
                    var a = Eval(comparison.FirstExpression, ctx);
                    var b = Eval(comparison.SecondExpression, ctx);
                    if (a is null || b is null) return null;
                    var c = Collation.Compare(a, b);
                    return comparison.ComparisonType switch
                    {
                        BooleanComparisonType.Equals => c == 0,
                        BooleanComparisonType.NotEqualToBrackets or BooleanComparisonType.NotEqualToExclamation => c != 0,
                        BooleanComparisonType.GreaterThan => c > 0,
                        BooleanComparisonType.LessThan => c < 0,
                        BooleanComparisonType.GreaterThanOrEqualTo or BooleanComparisonType.NotLessThan => c >= 0,
                        BooleanComparisonType.LessThanOrEqualTo or BooleanComparisonType.NotGreaterThan => c <= 0,
                        _ => throw SqlError.NotSupported(comparison.ComparisonType.ToString()),
                    };
                }
            case BooleanBinaryExpression binary:
                {
                    var a = Test(binary.FirstExpression, ctx);
                    if (binary.BinaryExpressionType == BooleanBinaryExpressionType.And)
                    {
                        if (a == false) return false;
                        var b = Test(binary.SecondExpression, ctx);
                        return b == false ? false : a == true && b == true ? true : null;
                    }
                    if (a == true) return true;
                    var second = Test(binary.SecondExpression, ctx);
                    return second == true ? true : a == false && second == false ? false : null;
                }
            case BooleanNotExpression not:
                return !Test(not.Expression, ctx);
            case BooleanParenthesisExpression parenthesis:
                return Test(parenthesis.Expression, ctx);
            case BooleanIsNullExpression isNull:
                return (Eval(isNull.Expression, ctx) is null) != isNull.IsNot;
            case InPredicate inPredicate:
                {
                    var value = Eval(inPredicate.Expression, ctx);
                    bool? result = false;
                    if (value is not null)
                    {
                        var candidates = inPredicate.Subquery is not null
                            ? RunQuery(inPredicate.Subquery.QueryExpression, ctx).Rows.Select(r => r[0])
                            : inPredicate.Values.Select(v => Eval(v, ctx));
                        foreach (var candidate in candidates)
                        {
                            if (candidate is null) result = null;
                            else if (Collation.Compare(value, candidate) == 0)
                            {
                                result = true;
                                break;
                            }
                        }
                    }
                    else
                    {
                        var empty = inPredicate.Subquery is not null ? RunQuery(inPredicate.Subquery.QueryExpression, ctx).Rows.Count == 0 : inPredicate.Values.Count == 0;
                        result = empty ? false : null;
                    }
                    return inPredicate.NotDefined ? !result : result;
                }
            case ExistsPredicate exists:
                return RunQuery(exists.Subquery.QueryExpression, ctx).Rows.Count > 0;
            case LikePredicate like:
                {
                    var text = Eval(like.FirstExpression, ctx);
                    var pattern = Eval(like.SecondExpression, ctx);
                    if (text is null || pattern is null) return null;
                    char? escape = like.EscapeExpression is null ? null : Text(Eval(like.EscapeExpression, ctx)) is { Length: > 0 } e ? e[0] : null;
                    var matched = Collation.Like(Text(text), Text(pattern), escape);
                    return like.NotDefined ? !matched : matched;
                }
            case BooleanTernaryExpression ternary:
                {
                    var value = Eval(ternary.FirstExpression, ctx);
                    var low = Eval(ternary.SecondExpression, ctx);
                    var high = Eval(ternary.ThirdExpression, ctx);
                    if (value is null || low is null || high is null) return null;
                    var between = Collation.Compare(value, low) >= 0 && Collation.Compare(value, high) <= 0;
                    return ternary.TernaryExpressionType == BooleanTernaryExpressionType.NotBetween ? !between : between;
                }
            default:
                throw SqlError.NotSupported(expression.GetType().Name);
        }
    }

    // ---- Static types

    /// <summary>The type SQL Server gives an expression, which result sets report and conversions follow.</summary>
    public SqlType TypeOf(ScalarExpression expression, Ctx ctx)
    {
        if (_types.TryGetValue(expression, out var known)) return known;
        var type = ComputeType(expression, ctx);
        _types[expression] = type;
        return type;
    }

    private SqlType ComputeType(ScalarExpression expression, Ctx ctx)
    {
        switch (expression)
        {
            case ColumnReferenceExpression column:
                {
                    var (depth, binding, index) = ResolveColumn(column, ctx);
                    return ScopeAt(ctx, depth).Scope!.Bindings[binding].Columns[index].Type;
                }
            case VariableReference variable:
                return FindVariable(variable.Name).Type;
            case GlobalVariableExpression global:
                return GlobalVariableType(global.Name);
            case IntegerLiteral:
            case NumericLiteral:
            case MoneyLiteral:
                {
                    var value = Eval(expression, ctx);
                    if (value is int) return SqlTypes.Int;
                    if (expression is MoneyLiteral) return new SqlType(SqlKind.Money, 0, 19, 4);
                    var d = (decimal)value!;
                    var digits = d.ToString(CultureInfo.InvariantCulture).TrimStart('-').Replace(".", "").TrimStart('0').Length;
                    return SqlTypes.Decimal(Math.Max(Math.Max(digits, d.Scale), 1), d.Scale);
                }
            case RealLiteral:
                return SqlTypes.Float;
            case StringLiteral text:
                return text.IsNational ? SqlTypes.StringOf(true, text.Value.Length) : SqlTypes.StringOf(false, text.Value.Length);
            case NullLiteral:
                return SqlTypes.Int;
            case BinaryLiteral binary:
                return new SqlType(SqlKind.VarBinary, Math.Max(1, (binary.Value.Length - 1) / 2));
            case ParenthesisExpression parenthesis:
                return TypeOf(parenthesis.Expression, ctx);
            case UnaryExpression unary:
                return TypeOf(unary.Expression, ctx);
            case BinaryExpression binary:
                {
                    // NULL takes the type of the other operand.
                    var first = TypeOf(binary.FirstExpression, ctx);
                    var second = TypeOf(binary.SecondExpression, ctx);
                    if (binary.FirstExpression is NullLiteral) first = second;
                    if (binary.SecondExpression is NullLiteral) second = first;
                    return ArithmeticType(binary.BinaryExpressionType, first, second);
                }
            case FunctionCall call:
                return FunctionType(call, ctx);
            case LeftFunctionCall left:
                return StringResultType(TypeOf(left.Parameters[0], ctx));
            case RightFunctionCall right:
                return StringResultType(TypeOf(right.Parameters[0], ctx));
            case CastCall cast:
                return SqlTypes.FromReference(cast.DataType, castDefaults: true);
            case ConvertCall convert:
                return SqlTypes.FromReference(convert.DataType, castDefaults: true);
            case SearchedCaseExpression searched:
                return CommonType(searched.WhenClauses.Select(w => w.ThenExpression).Append(searched.ElseExpression), ctx);
            case SimpleCaseExpression simple:
                return CommonType(simple.WhenClauses.Select(w => w.ThenExpression).Append(simple.ElseExpression), ctx);
            case CoalesceExpression coalesce:
                return CommonType(coalesce.Expressions, ctx);
            case NullIfExpression nullIf:
                return TypeOf(nullIf.FirstExpression, ctx);
            case ScalarSubquery subquery:
                return RunQuery(subquery.QueryExpression, ctx).Columns[0].Type;
            default:
                throw SqlError.NotSupported(expression.GetType().Name);
        }
    }

    private static SqlType StringResultType(SqlType argument) =>
        SqlTypes.IsString(argument.Kind) ? argument : SqlTypes.StringOf(false, SqlTypes.LengthOf(argument));

    /// <summary>The type of CASE and COALESCE: the highest precedence among the branches, strings as long as the longest.</summary>
    private SqlType CommonType(IEnumerable<ScalarExpression?> expressions, Ctx ctx) =>
        CommonType(expressions.Where(e => e is not null and not NullLiteral).Select(e => TypeOf(e!, ctx)).ToList());

    private static SqlType CommonType(List<SqlType> types)
    {
        if (types.Count == 0) return SqlTypes.Int;
        var top = types.Aggregate(SqlTypes.Higher);
        if (SqlTypes.IsString(top.Kind))
        {
            var unicode = types.Any(t => SqlTypes.IsUnicode(t.Kind));
            var length = types.Any(t => SqlTypes.LengthOf(t) == SqlType.Max) ? SqlType.Max : types.Max(SqlTypes.LengthOf);
            return SqlTypes.StringOf(unicode, length);
        }
        if (top.Kind == SqlKind.Decimal)
        {
            var decimals = types.Select(AsDecimal).ToList();
            var scale = decimals.Max(d => (int)d.Scale);
            var integral = decimals.Max(d => d.Precision - d.Scale);
            return SqlTypes.Decimal(Math.Min(38, integral + scale), Math.Min(scale, 38));
        }
        return top;
    }

    private static SqlType AsDecimal(SqlType t) => t.Kind switch
    {
        SqlKind.Decimal => t,
        SqlKind.BigInt => SqlTypes.Decimal(19, 0),
        SqlKind.Int => SqlTypes.Decimal(10, 0),
        SqlKind.SmallInt => SqlTypes.Decimal(5, 0),
        SqlKind.TinyInt => SqlTypes.Decimal(3, 0),
        SqlKind.Bit => SqlTypes.Decimal(1, 0),
        SqlKind.Money or SqlKind.SmallMoney => SqlTypes.Decimal(19, 4),
        _ => SqlTypes.Decimal(38, 10),
    };

    /// <summary>The result type of an arithmetic operator, with SQL Server's precision and scale rules for decimals.</summary>
    public static SqlType ArithmeticType(BinaryExpressionType op, SqlType a, SqlType b)
    {
        if (SqlTypes.IsString(a.Kind) && SqlTypes.IsString(b.Kind))
        {
            var length = a.Length == SqlType.Max || b.Length == SqlType.Max ? SqlType.Max : a.Length + b.Length;
            return SqlTypes.StringOf(SqlTypes.IsUnicode(a.Kind) || SqlTypes.IsUnicode(b.Kind), length);
        }
        if (SqlTypes.IsString(a.Kind)) a = b;
        if (SqlTypes.IsString(b.Kind)) b = a;
        var top = SqlTypes.Higher(a, b);
        if (top.Kind != SqlKind.Decimal) return top.Kind == SqlKind.Bit ? SqlTypes.Int : top;
        var x = AsDecimal(a);
        var y = AsDecimal(b);
        int p1 = x.Precision, s1 = x.Scale, p2 = y.Precision, s2 = y.Scale;
        int p, s;
        switch (op)
        {
            case BinaryExpressionType.Multiply:
                p = p1 + p2 + 1;
                s = s1 + s2;
                break;
            case BinaryExpressionType.Divide:
                s = Math.Max(6, s1 + p2 + 1);
                p = p1 - s1 + s2 + s;
                break;
            case BinaryExpressionType.Modulo:
                s = Math.Max(s1, s2);
                p = Math.Min(p1 - s1, p2 - s2) + s;
                break;
            default:
                s = Math.Max(s1, s2);
                p = Math.Max(p1 - s1, p2 - s2) + s + 1;
                break;
        }
        if (p > 38)
        {
            var integral = p - s;
            s = Math.Max(Math.Min(s, 38 - integral), Math.Min(s, 6));
            p = 38;
        }
        return SqlTypes.Decimal(p, s);
    }

    /// <summary>Resolves every column and variable an expression names (not inside subqueries), so a misspelt name fails
    /// with 207/137 as SQL Server's compile step does, even when no row reaches the expression.</summary>
    public void Bind(TSqlFragment? fragment, Ctx ctx)
    {
        fragment?.Accept(new Binder(this, ctx));
    }

    private sealed class Binder(Executor executor, Ctx ctx) : TSqlFragmentVisitor
    {
        public override void ExplicitVisit(ScalarSubquery node)
        {
        }

        public override void ExplicitVisit(ColumnReferenceExpression node)
        {
            if (node.ColumnType == ColumnType.Regular) executor.ResolveColumn(node, ctx);
        }

        public override void ExplicitVisit(VariableReference node) => executor.FindVariable(node.Name);

        public override void ExplicitVisit(FunctionCall node)
        {
            var name = node.FunctionName.Value.ToUpperInvariant();
            var skip = name is "DATEADD" or "DATEDIFF" or "DATEDIFF_BIG" ? 1 : 0;
            foreach (var parameter in node.Parameters.Skip(skip)) parameter.Accept(this);
            node.OverClause?.Accept(this);
        }
    }
}
