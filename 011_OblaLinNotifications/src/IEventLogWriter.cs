namespace OblaLin.Notifications;

/// <summary>
/// Kept to three levels so each maps directly to a Windows Event Log entry type.
/// </summary>
public enum EventLevel { Information, Warning, Error }

/// <summary>
/// Thin seam over the Windows Event Log so the log format is unit-testable without a Windows host.
/// </summary>
public interface IEventLogWriter
{
    /// <summary>
    /// The source and eventId are passed through unchanged, so callers choose them per event.
    /// </summary>
    void Write(string source, string message, EventLevel level, int eventId);
}

/// <summary>
/// Kind of event a notification reports.
/// </summary>
public enum NotificationKind
{
    FindingOpened,
    FindingResolved,
    InstanceUnreachable,
    InstanceRecovered,
}
