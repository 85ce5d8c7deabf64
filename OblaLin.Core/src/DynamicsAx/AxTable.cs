using System.Linq;

namespace OblaLin.Core.DynamicsAx;

/// <summary>
/// A column of a table: name, storage type, precision and maximum length.
/// </summary>
public sealed record AxColumn(string Name, string Type, int Precision, int MaxLength);

/// <summary>A physical table: its name, whether it is readable, and its columns.</summary>
public sealed record AxTable(
    string Name,
    bool Readable,
    System.Collections.Generic.IReadOnlyList<AxColumn> Columns)
{
    /// <summary>True when the table defines a column named <paramref name="column"/>.</summary>
    public bool HasColumn(string column)
    {
        // Names match ignoring case, so "RecId" and "RECID" are the same column.
        return Columns.Any(c => string.Equals(c.Name, column, System.StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>The column named <paramref name="column"/>, or null when absent.</summary>
    public AxColumn? Column(string column)
    {
        // If several columns match ignoring case, the first in list order is returned.
        return Columns.FirstOrDefault(c => string.Equals(c.Name, column, System.StringComparison.OrdinalIgnoreCase));
    }
}
