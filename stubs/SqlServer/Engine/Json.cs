// Stand-in for SQL Server: the JSON functions the project's T-SQL uses: OPENJSON (default schema and WITH) and JSON_MODIFY.
using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn.Engine;

internal static class Json
{
    private static readonly JsonSerializerOptions Output = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>A column of OPENJSON ... WITH: its name and type, the path that feeds it, and AS JSON.</summary>
    public sealed record ColumnShape(Column Column, string Path, bool AsJson);

    public static List<ColumnShape>? Shapes(IList<SchemaDeclarationItemOpenjson> items)
    {
        if (items.Count == 0) return null;
        return items.Select(i =>
        {
            var name = i.ColumnDefinition.ColumnIdentifier.Value;
            var type = SqlTypes.FromReference(i.ColumnDefinition.DataType);
            var path = i.Mapping is StringLiteral s ? s.Value : "$." + name;
            return new ColumnShape(new Column(name, type), path, i.AsJson);
        }).ToList();
    }

    /// <summary>OPENJSON over <paramref name="json"/> (optionally at <paramref name="path"/>): the key/value/type rows of the
    /// default schema, or one row per array element (or for the object) shaped by the WITH columns.</summary>
    public static (List<Column> Columns, List<object?[]> Rows) OpenJson(string? json, string? path, List<ColumnShape>? shapes)
    {
        var columns = shapes?.Select(s => s.Column).ToList()
            ?? [new Column("key", SqlTypes.NVarChar(4000), false), new Column("value", SqlTypes.NVarCharMax), new Column("type", SqlTypes.Int, false)];
        var rows = new List<object?[]>();
        if (json is null) return (columns, rows);
        using var document = Parse(json);
        JsonElement? root = document.RootElement;
        if (path is not null) root = Navigate(document.RootElement, path);
        if (root is not { } start) return (columns, rows);
        if (shapes is null)
        {
            if (start.ValueKind == JsonValueKind.Array)
            {
                var i = 0;
                foreach (var element in start.EnumerateArray()) rows.Add([(i++).ToString(CultureInfo.InvariantCulture), ValueText(element), TypeCode(element)]);
            }
            else if (start.ValueKind == JsonValueKind.Object)
            {
                foreach (var property in start.EnumerateObject()) rows.Add([property.Name, ValueText(property.Value), TypeCode(property.Value)]);
            }
            return (columns, rows);
        }
        var elements = start.ValueKind == JsonValueKind.Array ? start.EnumerateArray().ToList() : [start];
        foreach (var element in elements)
        {
            var row = new object?[shapes.Count];
            for (var c = 0; c < shapes.Count; c++)
            {
                var shape = shapes[c];
                if (Navigate(element, shape.Path) is not { } found) continue;
                var structured = found.ValueKind is JsonValueKind.Object or JsonValueKind.Array;
                if (shape.AsJson) row[c] = structured ? found.GetRawText() : null;
                else if (!structured) row[c] = SqlTypes.Convert(ScalarOf(found), shape.Column.Type);
            }
            rows.Add(row);
        }
        return (columns, rows);
    }

    private static JsonDocument Parse(string json)
    {
        try
        {
            return JsonDocument.Parse(json);
        }
        catch (JsonException e)
        {
            var position = (int)(e.BytePositionInLine ?? 0);
            var character = position < json.Length ? json[position] : ' ';
            throw new SqlError(13609, 16, $"JSON text is not properly formatted. Unexpected character '{character}' is found at position {position}.", ErrorScope.Statement, 4);
        }
    }

    private static object? ValueText(JsonElement e) => e.ValueKind switch
    {
        JsonValueKind.Null => null,
        JsonValueKind.String => e.GetString(),
        JsonValueKind.True => "true",
        JsonValueKind.False => "false",
        _ => e.GetRawText(),
    };

    private static int TypeCode(JsonElement e) => e.ValueKind switch
    {
        JsonValueKind.String => 1,
        JsonValueKind.Number => 2,
        JsonValueKind.True or JsonValueKind.False => 3,
        JsonValueKind.Array => 4,
        JsonValueKind.Object => 5,
        _ => 0,
    };

    /// <summary>A JSON scalar as the value SQL Server converts from: text for strings and numbers, bit for true/false.</summary>
    private static object? ScalarOf(JsonElement e) => e.ValueKind switch
    {
        JsonValueKind.String => e.GetString(),
        JsonValueKind.Number => e.GetRawText(),
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        _ => null,
    };

    /// <summary>Follows a lax or strict path ($.a.b[0], $."quoted key"); keys are case-sensitive. Null when absent.</summary>
    private static JsonElement? Navigate(JsonElement root, string path)
    {
        JsonElement? current = root;
        // Only the steps of the path are used here. A strict prefix is read but ignored, so a
        // missing strict path gives NULL or no rows, where SQL Server raises error 13608.
        foreach (var step in Steps(path).Steps)
        {
            if (current is not { } c) return null;
            if (step is int index)
                current = c.ValueKind == JsonValueKind.Array && index < c.GetArrayLength() ? c[index] : null;
            else
                current = c.ValueKind == JsonValueKind.Object && c.TryGetProperty((string)step, out var p) ? p : null;
        }
        return current;
    }

    private static (bool Strict, bool Append, List<object> Steps) Steps(string path)
    {
        var text = path.Trim();
        bool strict = false, append = false;
        while (true)
        {
            if (text.StartsWith("lax ", StringComparison.OrdinalIgnoreCase)) text = text[4..].TrimStart();
            else if (text.StartsWith("strict ", StringComparison.OrdinalIgnoreCase)) { strict = true; text = text[7..].TrimStart(); }
            else if (text.StartsWith("append ", StringComparison.OrdinalIgnoreCase)) { append = true; text = text[7..].TrimStart(); }
            else break;
        }
        if (!text.StartsWith('$')) throw BadPath(path);
        var steps = new List<object>();
        var i = 1;
        while (i < text.Length)
        {
            if (text[i] == '.')
            {
                i++;
                if (i < text.Length && text[i] == '"')
                {
                    var end = text.IndexOf('"', i + 1);
                    if (end < 0) throw BadPath(path);
                    steps.Add(text[(i + 1)..end]);
                    i = end + 1;
                }
                else
                {
                    var start = i;
                    while (i < text.Length && text[i] != '.' && text[i] != '[') i++;
                    steps.Add(text[start..i]);
                }
            }
            else if (text[i] == '[')
            {
                var end = text.IndexOf(']', i);
                if (end < 0) throw BadPath(path);
                // A non-numeric index such as [x] fails in int.Parse with a .NET FormatException
                // here, where SQL Server reports a JSON path error.
                steps.Add(int.Parse(text[(i + 1)..end], CultureInfo.InvariantCulture));
                i = end + 1;
            }
            else throw BadPath(path);
        }
        return (strict, append, steps);
    }

    /// <summary>
    /// The message always names the path's first character and position 0, where SQL Server names
    /// the character and position where the path goes wrong.
    /// </summary>
    private static SqlError BadPath(string path) =>
        new(13607, 16, $"JSON path is not properly formatted. Unexpected character '{path.FirstOrDefault()}' is found at position 0.", ErrorScope.Statement, 3);

    /// <summary>JSON_MODIFY: sets the value at the path; in lax mode a NULL value removes the property.</summary>
    public static string? Modify(string? json, string path, object? value)
    {
        if (json is null) return null;
        using (Parse(json))
        {
        }
        var root = JsonNode.Parse(json);
        var (strict, append, steps) = Steps(path);
        if (steps.Count == 0) throw BadPath(path);
        JsonNode? parent = root;
        foreach (var step in steps.Take(steps.Count - 1))
        {
            parent = step is int index ? (parent is JsonArray a && index < a.Count ? a[index] : null) : (parent as JsonObject)?[(string)step];
            if (parent is null)
                return strict ? throw new SqlError(13608, 16, "Property cannot be found on the specified JSON path.", ErrorScope.Statement) : json;
        }
        var last = steps[^1];
        var node = value switch
        {
            null => null,
            string s => JsonValue.Create(s),
            bool b => JsonValue.Create(b),
            _ when Collation.IsNumber(value) => JsonNode.Parse(SqlTypes.Format(value, SqlTypes.OfValue(value))),
            _ => JsonValue.Create(SqlTypes.Format(value, SqlTypes.OfValue(value))),
        };
        if (last is int position)
        {
            // An index past the end leaves the text unchanged even in strict mode, where SQL
            // Server raises an error for a strict path that is not found.
            if (parent is not JsonArray array || position >= array.Count) return json;
            array[position] = node;
        }
        else if (parent is JsonObject obj)
        {
            var key = (string)last;
            if (append)
            {
                if (obj[key] is JsonArray target) target.Add(node);
            }
            else if (node is null && !strict) obj.Remove(key);
            else if (strict && !obj.ContainsKey(key)) throw new SqlError(13608, 16, "Property cannot be found on the specified JSON path.", ErrorScope.Statement);
            else obj[key] = node;
        }
        return root?.ToJsonString(Output);
    }
}
