/*
 * Names the features and permissions an instance may or may not support; the members are plain
 * sequential values starting at zero, not bit flags, so they cannot be combined.
 */
namespace OblaLin.Core.Instances;

/// <summary>
/// Hvad instansen understøtter, ud fra systemkataloget.  <br/>
/// </summary>
public enum Capability
{
    SelfManagedInfrastructure,
    DynamicManagementViews,
    DefaultTrace,
    ViewServerStatePermission,
    ExtendedEvents,
    SystemHealthSession,
    SystemHealthFileTarget,
    AvailabilityGroupDmvs,
    HadrEnabled,
    ConnectAnyDatabasePermission,
    QueryStore,
    SessionWaitStats,
    LastGoodCheckDbTime,
    LogInfoDmv,
    QueryStatsMemoryColumns,
    LastActualPlan,
    GranularServerPermissions,
    TextQueryPlan,
    VolumeStats,
    ServerServices,
}
