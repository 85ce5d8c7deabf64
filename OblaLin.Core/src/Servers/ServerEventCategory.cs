namespace OblaLin.Core.Servers;

/// <summary>
/// Kategori på en serverhændelse.  <br/>
/// </summary>
public enum ServerEventCategory
{
    /// <summary>
    /// Order sets numeric values; append new ones at the end.
    /// </summary>
    Error,
    ApplicationCrash,
    DynamicsAx,
    ServiceFailure,
    Critical,
    Resources,
    Disk,
    UnexpectedShutdown,
}
