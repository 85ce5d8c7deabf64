using System;

namespace OblaLin.Repository;

/// <summary>
/// One support case plus the state of its outbound mail. The finding id is the
/// case's soft reference: nullable, because a request can name a finding the
/// system never stored and a finding can be deleted on a case that outlives it.
/// Either side resolves or reports its absence; there is no CASCADE to lose or
/// break rows.
/// </summary>
public sealed record SupportCaseRow
{
    public long CaseId { get; init; }
    /// <summary>Client-generated request id: the idempotency key. Null for rows that predate it.</summary>
    public Guid? ClientRequestId { get; init; }
    /// <summary>SC-&lt;0000001&gt;: what the customer quotes and what the subject line carries.</summary>
    public string? Reference { get; init; }
    public string Title { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    /// <summary>
    /// Every contact field may be null, so mail composition has to handle a case with no way to
    /// reach the customer.
    /// </summary>
    public string? ContactName { get; init; }
    public string? ContactEmail { get; init; }
    public string? ContactPhone { get; init; }
    /// <summary>
    /// Kept as a plain nullable value with no cascade, so a case can keep pointing at a finding
    /// that no longer exists.
    /// </summary>
    public long? FindingId { get; init; }
    public string? InstanceName { get; init; }
    public string? RuleId { get; init; }
    public string? Subject { get; init; }
    public string? RequestedBy { get; init; }
    /// <summary>Where the case was opened from.</summary>
    public string Source { get; init; } = "Customer";
    /// <summary>Pending | Sent | Failed. Pending includes a claimed delivery still in flight.</summary>
    public string Status { get; init; } = "Pending";
    public string? LastError { get; init; }
    /// <summary>
    /// Starts at zero on a new record; the close workflow keeps its own CloseAttempts count.
    /// </summary>
    public int Attempts { get; init; }
    /// <summary>UTC, to match the CreatedAt the support email prints.</summary>
    public DateTime CreatedAt { get; init; }
    public DateTime? SentAt { get; init; }
    /// <summary>
    /// ClosedAt is separate from CloseRequestedAt, so a close can be requested and recorded before
    /// it completes.
    /// </summary>
    public DateTime? ClosedAt { get; init; }
    public DateTime? CloseRequestedAt { get; init; }
    public string? CloseRequestedBy { get; init; }
    public string? CloseComment { get; init; }
    public int CloseAttempts { get; init; }
    public string? ClosedBy { get; init; }
}
