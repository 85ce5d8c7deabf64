namespace OblaLin.Core.Data;

/// <summary>
/// Historical query execution statistics collected by Query Store across a database.
/// Query Store retains this across sql server restarts and plan evictions.
/// </summary>
public sealed record QueryStoreSnapshot
{
    /// <summary>
    /// Unlike QueryStatsSnapshot, no server start time is kept because these statistics survive
    /// restarts and need no restart check.
    /// </summary>
    private readonly DateTimeOffset _capturedAt;
    private readonly IReadOnlyList<QueryStoreDatabase> _databases = default!;

    public required DateTimeOffset CapturedAt { get => _capturedAt; init => _capturedAt = value; }
    public required IReadOnlyList<QueryStoreDatabase> Databases { get => _databases; init => _databases = value; }
}
