/*
 * String constants for support case states, plus the outcomes a close request can report.
 */
namespace OblaLin.Repository;

public static class SupportCaseStatus
{
    public const string Pending = "Pending";
    public const string Open = "Open";
    public const string CloseRequested = "CloseRequested";
    public const string Closed = "Closed";
    public const string Failed = "Failed";
}

public enum SupportCloseOutcome { NotFound, AlreadyClosed, Requested, Failed }
