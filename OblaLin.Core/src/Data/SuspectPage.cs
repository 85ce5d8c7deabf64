namespace OblaLin.Core.Data;

/// <summary>
/// One row from <c>msdb.dbo.suspect_pages</c>.
/// </summary>
public sealed record SuspectPage(
    string DatabaseName,
    int FileId,
    long PageId,
    int EventType,
    int ErrorCount,
    DateTime LastUpdate)
{
    /// <summary>
    /// True for event types 1 through 3. These are the failure event types that still
    /// indicate unresolved corruption.
    /// </summary>
    public bool IsUnresolved => EventType is 1 or 2 or 3;
}
