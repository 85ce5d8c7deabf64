namespace OblaLin.Core.Data;

/// <summary>
/// One sample of <c>tempdb</c> activity on a given SQL Server instance: the space taken by
/// version stores and temporary objects, together with the sessions currently occupying
/// the most space.
/// </summary>
/// <remarks>
/// The snapshot is a plain value with no knowledge of SQL Server. Gathering the numbers is
/// the collector's job; deciding whether they matter is <see cref="TempdbAnalysis"/>'s.
/// </remarks>
public sealed record TempdbSnapshot
{
    /// <summary>Moment the collector populated the snapshot.</summary>
    public required DateTimeOffset CapturedAt { get; init; }

    /// <summary>Total data size of <c>tempdb</c>, in megabytes.</summary>
    public double SizeMegabytes { get; init; }

    /// <summary>
    /// Unallocated space inside the files, in megabytes.
    /// </summary>
    public double FreeMegabytes { get; init; }

    /// <summary>Space held by the version store, in megabytes.</summary>
    public double VersionStoreMegabytes { get; init; }

    /// <summary>Space held by user objects (tables, indexes, table variables), in megabytes.</summary>
    public double UserObjectsMegabytes { get; init; }

    /// <summary>Space held by internal objects (work and sort tables), in megabytes.</summary>
    public double InternalObjectsMegabytes { get; init; }

    /// <summary><c>true</c> if the files can still grow.</summary>
    public bool CanGrow { get; init; } = true;

    /// <summary>The sessions using the most space, largest first.</summary>
    public IReadOnlyList<TempdbSession> TopSessions { get; init; } = [];

    /// <summary>The oldest snapshot transaction currently active, if any.</summary>
    public SnapshotTransaction? OldestSnapshotTransaction { get; init; }

    /// <summary>Per-database version generators; present only when the collector was granted access.</summary>
    public IReadOnlyList<VersionGenerator> VersionGenerators { get; init; } = [];

    /// <summary>Moment <see cref="VersionGenerators"/> was sampled.</summary>
    public DateTimeOffset? VersionGeneratorsAt { get; init; }

    /// <summary>
    /// The most recent <see cref="TempdbAnalysis.HistoryLength"/> version store sizes, oldest first.
    /// </summary>
    /// <remarks>
    /// Recorded in the snapshot rather than in analyzer state so that the same inputs always give the
    /// same decision.
    /// </remarks>
    public IReadOnlyList<double> VersionStoreHistory { get; init; } = [];

    /// <summary>
    /// <see cref="TempdbSession.Key"/> → the first moment that session was seen using at least
    /// <see cref="SessionThresholdMegabytes"/>, for as long as it has been seen continuously.
    /// </summary>
    public IReadOnlyDictionary<string, DateTimeOffset> HeavySessionsSince { get; init; }
        = new Dictionary<string, DateTimeOffset>();

    /// <summary>The version-store size above which pressure is declared.</summary>
    public int VersionStoreThresholdMegabytes { get; init; } = 1024;

    /// <summary>The per-session size from which persistence is tracked.</summary>
    public int SessionThresholdMegabytes { get; init; } = 1024;

    /// <summary>Free space as a percentage of the file size, guarded against a zero-size file.</summary>
    public double FreePercent => SizeMegabytes <= 0 ? 100 : 100 * FreeMegabytes / SizeMegabytes;
}
