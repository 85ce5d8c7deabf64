/*
 * Records a session's long-running operation as last observed, with its progress and estimated
 * end.
 */
namespace OblaLin.Repository;

public sealed record StoredLongOperation(
    int SessionId,
    DateTime StartedAt,
    string Command,
    string DatabaseName,
    string LoginName,
    double PercentComplete,
    DateTime? EstimatedEnd,
    DateTime LastSeenAt)
{
    /// <summary>
    /// Running means seen less than two minutes before utcNow; a gap of exactly two minutes counts
    /// as stopped.
    /// </summary>
    public bool IsRunning(DateTime utcNow) => utcNow - LastSeenAt < TimeSpan.FromMinutes(2);

    /// <summary>
    /// Measured up to the last sighting, not up to the current time.
    /// </summary>
    public TimeSpan Duration => LastSeenAt - StartedAt;
}
