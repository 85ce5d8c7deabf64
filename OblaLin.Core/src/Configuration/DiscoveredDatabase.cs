namespace OblaLin.Core.Configuration;

/// <summary>
/// A database on the connected instance, for the init wizard to offer as
/// a pickable list. Per sys.databases — can't tell us which application
/// owns it, only that it's a candidate.
/// </summary>
public sealed record DiscoveredDatabase
{
    /// <summary>
    /// Required, so every discovered entry carries a name even when the other columns could not be
    /// read.
    /// </summary>
    public required string Name { get; init; }
    public int DatabaseId { get; init; }
    /// <summary>
    /// Defaults to "ONLINE" when the state column is not set, so a missing value reads as
    /// available.
    /// </summary>
    public string State { get; init; } = "ONLINE";

    // Null when sys.master_files wasn't readable — the wizard shows the
    // database regardless, just without a size to go on.
    public long? SizeMb { get; init; }

    /// <summary>
    /// Null when the server did not report it, distinct from a known setting.
    /// </summary>
    public string? RecoveryModel { get; init; }
    public int? CompatibilityLevel { get; init; }
    public bool IsReadOnly { get; init; }
    /// <summary>
    /// System databases stay in the list; filter on IsSystem and IsSnapshot before offering
    /// candidates to monitor.
    /// </summary>
    public bool IsSystem { get; init; }

    /// <summary>True for database snapshots. Never something to monitor.</summary>
    public bool IsSnapshot { get; init; }

    // Distinguishes "I can't see this" from databases that really are
    // missing. Without VIEW ANY DATABASE the server returns only what the
    // login can access, so a minimal login otherwise sees nearly nothing
    // and reads like a connection failure.
    public bool HasAccess { get; init; }

    // Best-effort marker only. A name pattern or a present sysappinfo;
    // never sufficient to auto-monitor.
    public bool IsDynamicsAx { get; init; }

    /// <summary>Populated only when the sysappinfo probe explicitly proved AX (null
    /// otherwise).</summary>
    public string? DynamicsAxVersion { get; init; }

}
