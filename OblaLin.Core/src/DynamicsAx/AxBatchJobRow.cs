using System;

namespace OblaLin.Core.DynamicsAx;

/// <summary>
/// One row of <c>dbo.BATCHJOB</c>, normalized for health assessment.
/// </summary>
/// <param name="RecId">Primary key.</param>
/// <param name="ClassNumber">Task / class the job runs (resolved against <c>SysClassRun</c>).</param>
/// <param name="Caption">Human-readable batch caption.</param>
/// <param name="Company">Legal entity (DataAreaId) the job runs in; null for global jobs.</param>
/// <param name="Group">Batch group / server affinity.</param>
/// <param name="Status">Batch job status value.</param>
/// <param name="PlannedDate">
/// Planned execution date in DB-server local time. Combine with
/// <see cref="PlannedSeconds"/>; convert to UTC via <see cref="ServerUtcOffsetMinutes"/>.
/// </param>
/// <param name="PlannedSeconds">Seconds from midnight for <see cref="PlannedDate"/>.</param>
/// <param name="StartDate">Set when the batch actually starts.</param>
/// <param name="StartSeconds">Seconds from midnight for <see cref="StartDate"/>.</param>
/// <param name="EndDate">Set when the batch finishes (any terminal status).</param>
/// <param name="EndSeconds">Seconds from midnight for <see cref="EndDate"/>.</param>
/// <param name="ServerUtcOffsetMinutes">
/// <c>DATEDIFF(MINUTE, GETUTCDATE(), GETDATE())</c> captured at the same instant as the
/// BATCHJOB read. Lets the analyzer convert the server-local datetimes to UTC without
/// assuming UTC clocks.
/// </param>
public sealed record AxBatchJobRow(
    long RecId,
    int? ClassNumber,
    string? Caption,
    string? Company,
    string? Group,
    int Status,
    DateTime? PlannedDate,
    int? PlannedSeconds,
    DateTime? StartDate,
    int? StartSeconds,
    DateTime? EndDate,
    int? EndSeconds,
    int ServerUtcOffsetMinutes);
