namespace OblaLin.Core.DynamicsAx;

/// <summary>
/// Isolationsniveau for Dynamics AX-læsningen.  <br/>
/// </summary>
public enum AxReadIsolation { ReadCommitted, ReadCommittedSnapshot, Snapshot }
