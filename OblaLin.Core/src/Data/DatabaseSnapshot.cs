/*
 * Immutable records describing one capture of database metadata: a capture time, one DatabaseInfo
 * per database, and the tempdb files. DatabaseInfo holds each database's state, settings, backup
 * and integrity-check times, file list and optional Query Store state, and marks system databases
 * by id. List properties default to empty lists, so only an explicit null assignment leaves them
 * null.
 */
namespace OblaLin.Core.Data;

/// <summary>
/// Database-level metadata from sys.databases, DATABASEPROPERTYEX, and per-DB DMVs.
/// </summary>
public sealed record DatabaseSnapshot
{
    public required DateTimeOffset CapturedAt { get; init; }
    public required IReadOnlyList<DatabaseInfo> Databases { get; init; }
    public IReadOnlyList<DatabaseFileInfo> TempdbFiles { get; init; } = [];
}

public sealed record DatabaseInfo
{
    public required string Name { get; init; }
    public required int DatabaseId { get; init; }
    public required string State { get; init; }
    public required string RecoveryModel { get; init; }
    public required int CompatibilityLevel { get; init; }
    public string? PageVerify { get; init; }
    public bool IsAutoClose { get; init; }
    /// <summary>
    /// Unlike the other flags, which default to false, both statistics flags default to true when
    /// an initializer leaves them unset.
    /// </summary>
    public bool IsAutoCreateStatistics { get; init; } = true;
    public bool IsAutoUpdateStatistics { get; init; } = true;
    public bool IsAutoShrink { get; init; }
    public bool IsReadOnly { get; init; }
    public bool IsTrustworthy { get; init; }
    public bool IsReplicaOrMirror { get; init; }
    public bool IsInAvailabilityGroup { get; init; }
    public DateTime? CreateDate { get; init; }
    public DateTime? LastFullBackup { get; init; }
    public DateTime? LastDifferentialBackup { get; init; }
    public DateTime? LastLogBackup { get; init; }
    public DateTime? LastGoodCheckDb { get; init; }
    /// <summary>
    /// Nullable, so an absent count stays distinct from a real count of zero.
    /// </summary>
    public int? VirtualLogFileCount { get; init; }
    public QueryStoreState? QueryStore { get; init; }
    public IReadOnlyList<DatabaseFileInfo> Files { get; init; } = [];

    /// <summary>Database ID &lt;= 4 are system databases (master, tempdb, model, msdb).</summary>
    public bool IsSystemDatabase => DatabaseId <= 4;
}

/// <summary>
/// Positional record with value equality: two instances with the same five values compare equal.
/// </summary>
public sealed record QueryStoreState(
    string DesiredState,
    string ActualState,
    int ReadOnlyReason,
    long CurrentStorageMb,
    long MaxStorageMb);
