using OblaLin.Core.Data;
using OblaLin.Rules.Engine;

namespace OblaLin.Repository;

/// <summary>Per-file I/O stall counts plus an averaged read/write latency.</summary>
public sealed record FileLatency(
    string DatabaseName,
    int FileId,
    string FileType,
    long Reads,
    long ReadStallMs,
    long Writes,
    long WriteStallMs)
{
    /// <summary>
    /// Null rather than zero when no reads occurred, so an idle file is not reported as zero
    /// latency. Example: 2,000 ms of read stall over 400 reads gives 5.0 ms.
    /// </summary>
    public double? AverageReadMs => Reads == 0 ? null : (double)ReadStallMs / Reads;
    /// <summary>
    /// The cast to double keeps the fraction: 750 ms over 300 writes is 2.5 ms, where integer
    /// division would give 2. Zero writes yields null.
    /// </summary>
    public double? AverageWriteMs => Writes == 0 ? null : (double)WriteStallMs / Writes;
}

/// <summary>A captured deadlock graph with its participating processes.</summary>
public sealed record StoredDeadlock(
    long DeadlockId,
    DateTime OccurredAt,
    IReadOnlyList<DeadlockProcess> Processes,
    string GraphXml);

/// <summary>One blocking sample: head blocker, counts, and the sessions involved.</summary>
public sealed record StoredBlocking(
    DateTime SampledAt,
    int HeadSessionId,
    int BlockedCount,
    long MaxWaitMs,
    IReadOnlyList<SessionInfo> Sessions);

/// <summary>The last rule outcome recorded for one instance+rule.</summary>
public sealed record InstanceRuleState(
    string Instance,
    string RuleId,
    RuleOutcome Outcome,
    string Reason);

/// <summary>Incident rollup for a reporting window.</summary>
public sealed record PeriodStats(
    int Opened,
    int OpenedCriticalOrHigh,
    int Resolved,
    double? AverageDaysToResolve);
