using System.Linq;

namespace OblaLin.Core.Data;

/// <summary>
/// SQL Server instance options at capture time. Used by intelligence rules to
/// spot misconfiguration that's invisible from SQL alone (MAXDOP set to 0
/// for an NUMA box, optimize.for.ad-hoc.workloads off, etc.).
/// </summary>
public sealed record ConfigurationSnapshot
{
    public required System.DateTimeOffset CapturedAt { get; init; }
    public required System.Collections.Generic.IReadOnlyList<ConfigurationOption> Options { get; init; }

    /// <summary>
    /// Names match case-insensitively; if Options holds the same name twice, the first one wins,
    /// and an unknown name gives null.
    /// </summary>
    public ConfigurationOption? Find(string name) =>
        Options.FirstOrDefault(o => string.Equals(o.Name, name, System.StringComparison.OrdinalIgnoreCase));
}

/// <summary>
/// Value and ValueInUse can differ while a change waits for a reconfigure or restart.
/// </summary>
public sealed record ConfigurationOption(string Name, long Value, long ValueInUse);
