using OblaLin.Core.Data;

namespace OblaLin.Repository;

/// <summary>Wait time of one wait type summed over a range; times in milliseconds.</summary>
public sealed record WaitTotal(string WaitType, long WaitingTasks, long WaitTimeMs, long SignalWaitTimeMs)
{
    /// <summary>The wait type's group, as the wait catalog files it.</summary>
    public WaitCategory Category => WaitCatalog.Categorize(WaitType);
}
