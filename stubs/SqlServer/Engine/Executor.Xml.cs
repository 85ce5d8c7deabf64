// Stand-in for SQL Server: the xml the monitoring queries use: the value() method with an XPath over System.Xml,
// FOR XML PATH, and the functions called through the sys schema (sys.fn_varbintohexstr).
using System.Runtime.CompilerServices;
using System.Text;
using System.Xml.Linq;
using System.Xml.XPath;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn.Engine;

internal sealed partial class Executor
{
    private static readonly ConditionalWeakTable<FunctionCall, ColumnReferenceExpression> MethodTargets = new();

    /// <summary>sys.fn_x(...) or the method of an xml value (column.value(...), (subquery).value(...)).</summary>
    private object? CallMethod(FunctionCall call, Ctx ctx)
    {
        var name = call.FunctionName.Value.ToLowerInvariant();
        if (IsSysCall(call))
        {
            return name switch
            {
                "fn_varbintohexstr" => Eval(call.Parameters[0], ctx) is byte[] bytes ? "0x" + Convert.ToHexString(bytes).ToLowerInvariant() : null,
                _ => throw SqlError.UnknownFunction("sys." + call.FunctionName.Value),
            };
        }
        var xml = call.CallTarget switch
        {
            MultiPartIdentifierCallTarget column => Eval(MethodTargets.GetValue(call, _ => new ColumnReferenceExpression { MultiPartIdentifier = column.MultiPartIdentifier }), ctx),
            ExpressionCallTarget expression => Eval(expression.Expression, ctx),
            _ => throw SqlError.NotSupported(call.CallTarget.GetType().Name),
        };
        if (name != "value") throw SqlError.NotSupported("xml " + name + "()");
        if (xml is null) return null;
        var path = Eval(call.Parameters[0], ctx) as string ?? "";
        return SqlTypes.Convert(XmlValue(Text(xml), path), MethodType(call, ctx));
    }

    private SqlType MethodType(FunctionCall call, Ctx ctx)
    {
        if (IsSysCall(call)) return SqlTypes.NVarCharMax;
        var type = call.Parameters.Count > 1 && call.Parameters[1] is StringLiteral literal ? literal.Value : "nvarchar(max)";
        var declaration = (DeclareVariableStatement)Engine.Parse("DECLARE @v " + type).Batches[0].Statements[0];
        return SqlTypes.FromReference(declaration.Declarations[0].DataType);
    }

    private static bool IsSysCall(FunctionCall call) => call.CallTarget is MultiPartIdentifierCallTarget { MultiPartIdentifier.Identifiers: var parts }
        && parts[^1].Value.Equals("sys", StringComparison.OrdinalIgnoreCase) && parts.Count <= 2;

    /// <summary>The string value of the first node an XPath selects in an xml value (a document or a fragment); the context
    /// node is the document, so ./Record and //Error and . read as in SQL Server.</summary>
    private static string? XmlValue(string xml, string path)
    {
        var text = xml.TrimStart();
        if (text.StartsWith("<?xml", StringComparison.Ordinal)) text = text[(text.IndexOf("?>", StringComparison.Ordinal) + 2)..];
        var root = XElement.Parse("<xml-fragment>" + text + "</xml-fragment>", LoadOptions.PreserveWhitespace);
        return root.XPathEvaluate(path) switch
        {
            IEnumerable<object> nodes => nodes.FirstOrDefault() switch
            {
                XElement element => element.Value,
                XAttribute attribute => attribute.Value,
                XText node => node.Value,
                _ => null,
            },
            bool flag => flag ? "1" : "0",
            var value => Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture),
        };
    }

    /// <summary>FOR XML PATH: one element per row (none for PATH('')), a column without a name as text, a named column as an
    /// element of its name; with TYPE the value is xml. No rows give NULL.</summary>
    private static QueryResult ForXml(QueryResult result, ForClause clause)
    {
        if (clause is not XmlForClause xml || xml.Options.FirstOrDefault(o => o.OptionKind == XmlForClauseOptions.Path) is not { } pathOption
            || xml.Options.Any(o => o.OptionKind is not (XmlForClauseOptions.Path or XmlForClauseOptions.Type)))
            throw SqlError.NotSupported("FOR " + clause.GetType().Name.Replace("ForClause", "").ToUpperInvariant());
        var element = pathOption.Value?.Value ?? "row";
        var text = new StringBuilder();
        foreach (var row in result.Rows)
        {
            if (element.Length > 0) text.Append('<').Append(element).Append('>');
            for (var i = 0; i < row.Length; i++)
            {
                if (row[i] is not { } value) continue;
                var content = Escape(value is string s ? s : SqlTypes.Format(value, result.Columns[i].Type));
                var name = result.Columns[i].Name;
                text.Append(name.Length == 0 ? content : $"<{name}>{content}</{name}>");
            }
            if (element.Length > 0) text.Append("</").Append(element).Append('>');
        }
        var type = xml.Options.Any(o => o.OptionKind == XmlForClauseOptions.Type) ? new SqlType(SqlKind.Xml, SqlType.Max) : SqlTypes.NVarCharMax;
        return new QueryResult([new Column("XML_F52E2B61-18A1-11d1-B105-00805F49916B", type)], [[result.Rows.Count == 0 ? null : text.ToString()]]);
    }

    private static string Escape(string text) => text.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
}
