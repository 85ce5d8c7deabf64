/*
 * Derives blocking chains from one captured list of sessions, using each session's
 * BlockingSessionId link. HeadBlockers finds the roots of the chains, and BlockedBy lists a
 * session's direct waiters. Both rescan Sessions on every call.
 */
using System.Linq;

namespace OblaLin.Core.Data;

/// <summary>
/// One capture of blocking state at a point in time.
/// </summary>
public sealed record BlockingSnapshot
{
    public required System.DateTimeOffset CapturedAt { get; init; }
    public required System.Collections.Generic.IReadOnlyList<SessionInfo> Sessions { get; init; }

    /// <summary>Every session that's the head of a chain — i.e.
    /// nothing is blocking it but it is blocking someone else.</summary>
    public System.Collections.Generic.IEnumerable<SessionInfo> HeadBlockers
    {
        get
        {
            // Only a BlockingSessionId above zero counts as waiting, so null and zero both mean
            // not blocked. A session that names itself lands in both sets and is never a head.
            var blocked = Sessions.Where(s => s.BlockingSessionId > 0)
                                  .Select(s => s.SessionId)
                                  .ToHashSet();
            var blockers = Sessions.Where(s => s.BlockingSessionId > 0)
                                   .Select(s => s.BlockingSessionId!.Value)
                                   .ToHashSet();
            // Example: 5 blocks 7 and 7 blocks 9, so blocked = {7,9} and blockers = {5,7}. Only
            // session 5 is returned.
            return Sessions.Where(s => blockers.Contains(s.SessionId) && !blocked.Contains(s.SessionId));
        }
    }

    /// <summary>
    /// Returns direct waiters only. Call it again on each result to walk further down a chain.
    /// </summary>
    public System.Collections.Generic.IEnumerable<SessionInfo> BlockedBy(int sessionId) =>
        Sessions.Where(s => s.BlockingSessionId == sessionId);
}

public sealed record SessionInfo
{
    public required int SessionId { get; init; }
    public int? BlockingSessionId { get; init; }
    public string? Status { get; init; }
    public string? WaitType { get; init; }
    public long? WaitTimeMs { get; init; }
    public string? WaitResource { get; init; }
    public string? DatabaseName { get; init; }
    public string? LoginName { get; init; }
    public string? HostName { get; init; }
    public string? ProgramName { get; init; }
    public int OpenTransactionCount { get; init; }
    public string? SqlText { get; init; }
    public System.DateTime? LastRequestEndTime { get; init; }
    public string? ContextInfo { get; init; }
}
