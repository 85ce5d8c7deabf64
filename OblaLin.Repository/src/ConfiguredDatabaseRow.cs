namespace OblaLin.Repository;

/// <summary>
/// One row of <c>insight.ConfiguredDatabases</c>, as the web UI's per-database selection
/// checklist reads and writes it — which databases of a configured instance are being
/// monitored, plus the discovery metadata snapshotted there by the worker.
/// Not serialized itself — no API response is a single database row directly (it always
/// travels inside an <c>InstanceDetail<TDatabase></c>).
/// </summary>
public sealed record ConfiguredDatabaseRow
{
    public int ConfiguredInstanceId { get; init; }

    public string DatabaseName { get; init; } = string.Empty;

    /// <summary>
    /// Web-owned choice; discovery fills the metadata below but never this flag.
    /// </summary>
    public bool Monitored { get; init; }

    /// <summary>The named Dynamics-AX->Hub intent, separate from the discovered
    /// <see cref="IsDynamicsAx"/> flag.</summary>
    public bool SendDynamicsAxToHub { get; init; }

    /// <summary>
    /// Nullable because the row can exist before discovery has read the server's database id.
    /// </summary>
    public int? DatabaseId { get; init; }

    public string? State { get; init; }

    /// <summary>
    /// Null when discovery has not reported a size; whole megabytes.
    /// </summary>
    public long? SizeMb { get; init; }

    public string? RecoveryModel { get; init; }

    public int? CompatibilityLevel { get; init; }

    public bool IsReadOnly { get; init; }

    public bool IsSystem { get; init; }

    /// <summary>database_snapshot: independent of IsSystem.</summary>
    public bool IsSnapshot { get; init; }

    /// <summary>Discovery could connect to this database at all.</summary>
    public bool HasAccess { get; init; }

    /// <summary>Set by discovery, not by the web UI.</summary>
    public bool IsDynamicsAx { get; init; }

    public string? DynamicsAxVersion { get; init; }

    public DateTime FirstSeenAt { get; init; }

    /// <summary>
    /// Refreshed by each discovery pass that still sees the database, while FirstSeenAt stays
    /// fixed.
    /// </summary>
    public DateTime LastSeenAt { get; init; }

    /// <summary>Set by discovery, never by the web UI.</summary>
    public bool Gone { get; init; }

    /// <summary>When one of this database's web-owned booleans
    /// (<see cref="Monitored"/>, <see cref="SendDynamicsAxToHub"/>) was last changed;
    /// <c>null</c> while nobody has decided on them yet. Unrelated to discovery's
    /// <see cref="LastSeenAt"/>.</summary>
    public DateTime? SelectionChangedAt { get; init; }

    /// <summary>Who made the change stamped in <see cref="SelectionChangedAt"/>.</summary>
    public string? SelectionChangedBy { get; init; }
}
