// Stand-in for SQL Server: the built-in scalar functions the project's T-SQL calls, with SQL Server's result types.
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn.Engine;

internal sealed partial class Executor
{
    private object? CallFunction(FunctionCall call, Ctx ctx)
    {
        if (call.OverClause is not null)
        {
            if (ctx.Windows is null || !ctx.Windows.TryGetValue(call, out var values))
                throw new SqlError(4108, 15, "Windowed functions can only appear in the SELECT or ORDER BY clauses.", ErrorScope.Batch);
            return values[ctx.Item];
        }
        if (IsAggregate(call)) return EvalAggregate(call, ctx);
        if (call.CallTarget is not null) return CallMethod(call, ctx);
        var name = call.FunctionName.Value.ToUpperInvariant();
        var args = call.Parameters;
        switch (name)
        {
            case "SYSUTCDATETIME": return DateTime.UtcNow;
            case "SYSDATETIME": return DateTime.Now;
            case "GETUTCDATE": return SqlTypes.Convert(DateTime.UtcNow, SqlTypes.DateTime);
            case "GETDATE": return SqlTypes.Convert(DateTime.Now, SqlTypes.DateTime);
            case "SYSDATETIMEOFFSET": return DateTimeOffset.Now;
            case "NEWID": return Guid.NewGuid();
            case "SCOPE_IDENTITY": return Scope.ScopeIdentity;
            case "DATEADD": return DateAdd(DatePart(args[0]), Eval(args[1], ctx), Eval(args[2], ctx), TypeOf(args[2], ctx));
            case "DATEDIFF":
            case "DATEDIFF_BIG":
                {
                    var start = Eval(args[1], ctx);
                    var end = Eval(args[2], ctx);
                    if (start is null || end is null) return null;
                    var diff = DateDiff(DatePart(args[0]), AsDate(start), AsDate(end));
                    if (name == "DATEDIFF_BIG") return diff;
                    if (diff is < int.MinValue or > int.MaxValue)
                        throw new SqlError(535, 16, "The datediff function resulted in an overflow. The number of dateparts separating two date/time instances is too large. Try to use datediff with a less precise datepart.");
                    return (int)diff;
                }
            case "ISNULL":
                {
                    if (Eval(args[0], ctx) is { } value) return value;
                    var fallback = Eval(args[1], ctx);
                    return args[0] is NullLiteral ? fallback : SqlTypes.Convert(fallback, TypeOf(args[0], ctx));
                }
            case "OBJECT_ID":
                // Any second argument is ignored here. SQL Server uses that argument to limit the
                // lookup to one object type.
                return Eval(args[0], ctx) is string objectName ? FindTableByText(objectName)?.ObjectId : null;
            case "SCHEMA_ID":
                // With no argument this always gives 1. SQL Server gives the ID of the caller's
                // default schema, which need not be dbo.
                return args.Count == 0 ? 1 : Eval(args[0], ctx) is string schemaName ? CurrentDatabase.FindSchema(schemaName)?.Id : null;
            case "JSON_MODIFY":
                {
                    var json = Eval(args[0], ctx);
                    var path = Eval(args[1], ctx) as string ?? throw new SqlError(13607, 16, "JSON path is not properly formatted.");
                    return Json.Modify(json is null ? null : Text(json), path, Eval(args[2], ctx));
                }
            default:
                return SystemFunction(call, ctx);
        }
    }

    private SqlType FunctionType(FunctionCall call, Ctx ctx)
    {
        if (call.CallTarget is not null) return MethodType(call, ctx);
        var name = call.FunctionName.Value.ToUpperInvariant();
        var args = call.Parameters;
        return name switch
        {
            "COUNT" => SqlTypes.Int,
            "COUNT_BIG" or "ROW_NUMBER" or "RANK" or "DENSE_RANK" or "DATEDIFF_BIG" => SqlTypes.BigInt,
            "SUM" or "AVG" => AggregateType(name, TypeOf(args[0], ctx)),
            "MIN" or "MAX" => TypeOf(args[0], ctx),
            "SYSUTCDATETIME" or "SYSDATETIME" => SqlTypes.DateTime2,
            "GETUTCDATE" or "GETDATE" => SqlTypes.DateTime,
            "SYSDATETIMEOFFSET" => SqlTypes.DateTimeOffset,
            "NEWID" => SqlTypes.UniqueIdentifier,
            "SCOPE_IDENTITY" => SqlTypes.Decimal(38, 0),
            "DATEADD" => TypeOf(args[2], ctx) is var t && SqlTypes.IsDateTime(t.Kind) ? t : SqlTypes.DateTime,
            "DATEDIFF" or "OBJECT_ID" or "SCHEMA_ID" => SqlTypes.Int,
            "ISNULL" => args[0] is NullLiteral ? TypeOf(args[1], ctx) : TypeOf(args[0], ctx),
            "JSON_MODIFY" => SqlTypes.NVarCharMax,
            _ => SystemFunctionType(call, ctx),
        };
    }

    /// <summary>LEFT and RIGHT.</summary>
    private object? Substring(IList<ScalarExpression> args, Ctx ctx, string function)
    {
        var value = Eval(args[0], ctx);
        var length = Eval(args[1], ctx);
        if (value is null || length is null) return null;
        var text = Text(value);
        var n = (long)SqlTypes.Convert(length, SqlTypes.BigInt)!;
        if (n < 0) throw new SqlError(536, 16, $"Invalid length parameter passed to the {function} function.");
        if (n >= text.Length) return text;
        return function == "left" ? text[..(int)n] : text[^(int)n..];
    }

    private static string DatePart(ScalarExpression part)
    {
        var name = part switch
        {
            IdentifierLiteral identifier => identifier.Value,
            ColumnReferenceExpression column => column.MultiPartIdentifier.Identifiers[^1].Value,
            _ => throw new SqlError(1023, 15, "Invalid parameter 1 specified for dateadd.", ErrorScope.Batch),
        };
        return name.ToLowerInvariant() switch
        {
            "year" or "yy" or "yyyy" => "year",
            "quarter" or "qq" or "q" => "quarter",
            "month" or "mm" or "m" => "month",
            "dayofyear" or "dy" or "y" or "day" or "dd" or "d" or "weekday" or "dw" or "w" => "day",
            "week" or "wk" or "ww" => "week",
            "hour" or "hh" => "hour",
            "minute" or "mi" or "n" => "minute",
            "second" or "ss" or "s" => "second",
            "millisecond" or "ms" => "millisecond",
            "microsecond" or "mcs" => "microsecond",
            "nanosecond" or "ns" => "nanosecond",
            _ => throw new SqlError(155, 15, $"'{name}' is not a recognized dateadd option.", ErrorScope.Batch),
        };
    }

    /// <summary>A date argument as DATEADD/DATEDIFF read it: numbers count days from 1900-01-01, strings are parsed.</summary>
    private static DateTime AsDate(object value) => value switch
    {
        DateTime d => d,
        DateTimeOffset o => o.UtcDateTime,
        string s => SqlTypes.ParseDate(s) ?? throw SqlError.DateConversion(),
        _ => (DateTime)SqlTypes.Convert(value, SqlTypes.DateTime)!,
    };

    /// <summary>
    /// Every date part is applied to every date type here, so hour on a date or microsecond on a
    /// datetime simply adds time and then converts. SQL Server instead rejects a date part the type
    /// cannot hold, with error 9810.
    /// </summary>
    private static object? DateAdd(string part, object? number, object? date, SqlType dateType)
    {
        if (number is null || date is null) return null;
        var n = (long)SqlTypes.Convert(number, SqlTypes.BigInt)!;
        DateTime Add(DateTime d) => part switch
        {
            "year" => d.AddYears((int)n),
            "quarter" => d.AddMonths((int)n * 3),
            "month" => d.AddMonths((int)n),
            "day" => d.AddDays(n),
            "week" => d.AddDays(n * 7),
            "hour" => d.AddHours(n),
            "minute" => d.AddMinutes(n),
            "second" => d.AddSeconds(n),
            "millisecond" => d.AddMilliseconds(n),
            "microsecond" => d.AddTicks(n * 10),
            _ => d.AddTicks(n / 100),
        };
        try
        {
            if (date is DateTimeOffset offset) return new DateTimeOffset(Add(offset.DateTime), offset.Offset);
            var result = Add(AsDate(date));
            return SqlTypes.IsDateTime(dateType.Kind) ? SqlTypes.Convert(result, dateType) : SqlTypes.Convert(result, SqlTypes.DateTime);
        }
        catch (ArgumentOutOfRangeException)
        {
            throw new SqlError(517, 16, $"Adding a value to a '{SqlTypes.Name(dateType.Kind)}' column caused an overflow.");
        }
    }

    /// <summary>DATEDIFF counts the boundaries of the date part crossed between the two values.</summary>
    private static long DateDiff(string part, DateTime start, DateTime end)
    {
        long Floor(long ticks, long unit) => ticks >= 0 ? ticks / unit : (ticks - unit + 1) / unit;
        long Boundaries(long unit) => Floor(end.Ticks, unit) - Floor(start.Ticks, unit);
        return part switch
        {
            "year" => end.Year - start.Year,
            "quarter" => (end.Year * 4L + (end.Month - 1) / 3) - (start.Year * 4L + (start.Month - 1) / 3),
            "month" => (end.Year * 12L + end.Month) - (start.Year * 12L + start.Month),
            "day" => Boundaries(TimeSpan.TicksPerDay),
            // Weeks start on Sunday; 0001-01-07 was a Sunday.
            "week" => Floor(end.Ticks - TimeSpan.TicksPerDay * 6, TimeSpan.TicksPerDay * 7) - Floor(start.Ticks - TimeSpan.TicksPerDay * 6, TimeSpan.TicksPerDay * 7),
            "hour" => Boundaries(TimeSpan.TicksPerHour),
            "minute" => Boundaries(TimeSpan.TicksPerMinute),
            "second" => Boundaries(TimeSpan.TicksPerSecond),
            "millisecond" => Boundaries(TimeSpan.TicksPerMillisecond),
            "microsecond" => Boundaries(10),
            _ => (end.Ticks - start.Ticks) * 100,
        };
    }
}
