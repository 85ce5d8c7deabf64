namespace OblaLin.Notifications;

/// <summary>
/// Kept to three levels so each maps directly to a Windows Event Log entry type.
/// </summary>
public enum EventLevel { Information, Warning, Error }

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
