/*
 * Reply to a submission: its id, duplicate flag and active finding count.
 */
namespace OblaLin.Contracts;

public sealed record SubmissionReceipt(Guid SubmissionId, bool Duplicate, int ActiveFindings);
