/*
 * Builds the fixed list of built-in collectors, handing each the thresholds it needs from a
 * settings record whose defaults apply when no settings are given. One Dynamics AX detector
 * instance is shared by the three AX collectors and the custom query collector. A custom query
 * collector is appended last, and only when a rule catalog is supplied. The result is a read-only
 * view over the list.
 */
namespace OblaLin.Collectors;

/// <summary>Creates the built-in collector set in a stable order.</summary>
public static class BuiltInCollectors
{
    public static IReadOnlyList<ICollector> Create(OblaLin.Core.CustomRules.CustomRuleCatalog? custom = null, CollectorSettings? settings = null)
    {
        // Every constructor argument below reads from settings, so a null value is replaced by a
        // record holding all defaults rather than failing on the first member access.
        settings ??= new CollectorSettings();
        // Created once and passed to several collectors, so they all consult the same detector
        // object.
        var axDetector = new OblaLin.Collectors.DynamicsAx.AxDatabaseDetector();
        // Entries are returned in exactly this order, 29 in all.
        var collectors = new List<ICollector>
        {
            new Instance.ServerCollector(),
            new Instance.ConfigurationCollector(),
            new Instance.TraceFlagCollector(),
            new Instance.InstanceConfigurationCollector(),
            new Instance.PrivilegeCollector(settings.Groups, settings.MaxSysadminAccounts),
            new Databases.DatabaseCollector(),
            new Instance.SuspectPageCollector(),
            new Instance.PlanCacheCollector(),
            new Performance.WaitStatsCollector(),
            new Performance.FileIoCollector(),
            new Performance.QueryStatsCollector(settings.ActivityThresholdPercent),
            new Performance.WaitSamplingCollector(),
            new Instance.LongOperationCollector(),
            new Instance.ErrorLogCollector(settings.LoginFailureBurst),
            new Instance.TempdbCollector(settings.VersionStoreMegabytes, settings.TempdbSessionMegabytes),
            new Instance.ReplicationCollector(),
            new Performance.PerformanceCounterCollector(),
            new Performance.CpuCollector(),
            new Concurrency.BlockingCollector(),
            new Concurrency.ActivityCollector(settings.TransactionMinutes, settings.TransactionLogMegabytes, settings.RequestMinutes),
            new Concurrency.DeadlockCollector(),
            new Performance.QueryStoreCollector(),
            new Performance.PlanAnalysisCollector(),
            new Databases.IndexCollector(),
            new Instance.AvailabilityGroupCollector(),
            new Instance.AgentJobCollector(),
            new OblaLin.Collectors.DynamicsAx.DynamicsAxCollector(axDetector),
            new OblaLin.Collectors.DynamicsAx.AxBatchCollector(axDetector, settings.DynamicsAx),
            new OblaLin.Collectors.DynamicsAx.AxSequenceCollector(axDetector, settings.DynamicsAx),
        };
        // With no catalog an empty array is added, so the result holds 29 collectors; with one,
        // the custom collector becomes the 30th.
        collectors.AddRange(custom is null
            ? Array.Empty<ICollector>()
            : [new OblaLin.Collectors.Custom.CustomQueryCollector(custom, axDetector)]);
        return collectors.AsReadOnly();
    }
}

/// <summary>
/// Being a record, callers can override a single threshold with a with-expression and keep the
/// other defaults; null Groups and DynamicsAx are passed to collectors unchanged.
/// </summary>
public sealed record CollectorSettings(OblaLin.Core.Data.IGroupMemberResolver? Groups = null, int MaxSysadminAccounts = OblaLin.Core.Data.SecurityConstants.DefaultMaxSysadmins,
    double ActivityThresholdPercent = 50, int LoginFailureBurst = 20, int TransactionMinutes = 10,
    int TransactionLogMegabytes = 1024, int RequestMinutes = 15, int VersionStoreMegabytes = 1024,
    int TempdbSessionMegabytes = 1024, OblaLin.Core.DynamicsAx.AxThresholds? DynamicsAx = null);
