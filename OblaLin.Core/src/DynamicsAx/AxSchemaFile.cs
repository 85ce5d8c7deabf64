using System.Globalization;

namespace OblaLin.Core.DynamicsAx;

/// <summary>
/// A schema shipped with the tool: which tables, which columns, what type.
///
/// <para>
/// A plain <c>.tsv</c> file is preferred; a <c>.documented.tsv</c> file is the fallback and is
/// flagged as <see cref="Documented"/>.
/// </para>
/// </summary>
public sealed record AxSchemaFile(string Path, bool Documented, IReadOnlyList<AxSchemaFile.Column> Columns)
{
    public IEnumerable<string> Tables =>
        Columns.Select(c => c.Table).Distinct(StringComparer.OrdinalIgnoreCase);

    public IEnumerable<Column> Of(string table) =>
        Columns.Where(c => string.Equals(c.Table, table, StringComparison.OrdinalIgnoreCase))
            .OrderBy(c => c.ColumnId);

    public bool Has(string table, string column) =>
        Of(table).Any(c => string.Equals(c.Name, column, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Null only when neither file exists; the plain .tsv always wins when both are present.
    /// </summary>
    public static AxSchemaFile? Find(string directory, string fileName)
    {
        var full = System.IO.Path.Combine(directory, fileName + ".tsv");
        if (File.Exists(full))
        {
            return Load(full, documented: false);
        }

        var documented = System.IO.Path.Combine(directory, fileName + ".documented.tsv");
        return File.Exists(documented) ? Load(documented, documented: true) : null;
    }

    public static AxSchemaFile Load(string path, bool documented)
    {
        var columns = new List<Column>();
        // The first line is skipped as a header whatever it holds.
        foreach (var line in File.ReadLines(path).Skip(1))
        {
            var parts = line.TrimEnd('\r').Split('\t');
            // Lines with fewer than six fields or a leading '#' are ignored silently, but an
            // unparsable length or id throws a FormatException.
            if (parts.Length < 6 || parts[0].StartsWith('#'))
            {
                continue;
            }

            columns.Add(new Column(
                Schema: parts[0].Trim(),
                Table: parts[1].Trim().ToUpperInvariant(),
                Name: parts[2].Trim().ToUpperInvariant(),
                Type: parts[3].Trim(),
                MaxLength: int.Parse(parts[4].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture),
                ColumnId: int.Parse(parts[5].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture)));
        }

        return new AxSchemaFile(path, documented, columns);
    }

    /// <summary>Detection rows for the known tables, taken from this schema file rather than a live database.</summary>
    public IReadOnlyList<AxDetectionRow> DetectionRows(bool readable = true, string? databaseUser = null) =>
        Columns.Where(c => AxDetection.KnownTables.Contains(c.Table, StringComparer.OrdinalIgnoreCase))
            .Select(c => new AxDetectionRow(
                c.Schema, c.Table, c.Name, c.Type, c.Precision, c.MaxLength, readable, databaseUser))
            .ToList();

    /// <summary>Rebuilds <c>CREATE TABLE</c> statements for a copy that only has the design, not the data.</summary>
    public IEnumerable<string> CreateTables(IEnumerable<string>? onlyTables = null)
    {
        var wanted = onlyTables?.ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var table in Tables.Where(t => wanted is null || wanted.Contains(t)))
        {
            var columns = Of(table).ToList();
            // The schema is taken from the first column by ColumnId, so a table is assumed to sit
            // in one schema.
            yield return $"CREATE TABLE [{columns[0].Schema}].[{table}] "
                       + $"({string.Join(", ", columns.Select(c => c.Definition))});";
        }
    }

    public sealed record Column(string Schema, string Table, string Name, string Type, int MaxLength, int ColumnId)
    {
        /// <summary>SQL Server precision of the column type; 0 where none applies.</summary>
        public int Precision => Type.ToLowerInvariant() switch
        {
            "int" => 10, "bigint" => 19, "smallint" => 5, "tinyint" => 3, "datetime" => 23,
            "numeric" or "decimal" => 28, "float" => 53, _ => 0,
        };

        public string Definition
        {
            get
            {
                var type = Type.ToLowerInvariant() switch
                {
                    "varchar" or "nvarchar" or "char" or "nchar" or "varbinary" or "binary" =>
                        $"{Type}({(MaxLength < 0 ? "max" : MaxLength.ToString(CultureInfo.InvariantCulture))})",
                    // The stored length of numeric/decimal is in bytes, not digits, so a fixed
                    // numeric(28,12) is used instead of deriving precision from it.
                    "numeric" or "decimal" => $"{Type}(28, 12)",
                    _ => Type,
                };
                return $"[{Name}] {type} NULL";
            }
        }
    }
}
