using System;

namespace OblaLin.Core.DynamicsAx;

/// <summary>
/// One row of <c>dbo.BATCHHISTORY</c> — a per-execution record of a batch job. <see cref="JobRecId"/>
/// links back to the owning <c>dbo.BATCHJOB</c> RecId (may be null for orphaned history rows).
/// </summary>
public sealed record AxBatchHistoryRow(
    long RecId,
    long? JobRecId,
    string? Caption,
    string? Company,
    int Status,
    DateTime? StartDate,
    DateTime? EndDate,
    int ServerUtcOffsetMinutes);
