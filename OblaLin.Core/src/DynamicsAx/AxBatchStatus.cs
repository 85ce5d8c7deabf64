namespace OblaLin.Core.DynamicsAx;

/// <summary>Batchkøstatus i Dynamics AX (enumgruppen BatchStatus); den interne værdi er det samme som i tabellen.</summary>
public enum AxBatchStatus
{
    /// <summary>
    /// Order sets the numeric values, which must match the table.
    /// </summary>
    Unknown, Hold, Waiting, Executing, Error, Finished, Ready, NotRun, Cancelling, Canceled
}
