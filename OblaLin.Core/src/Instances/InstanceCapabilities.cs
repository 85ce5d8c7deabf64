using OblaLin.Core.Instances;

namespace OblaLin.Core.Instances;

/// <summary>
/// Computes which <see cref="Capability"/> values are actually available against a given
/// <see cref="InstanceInfo"/> instance, based on version-driven minimum-version table.
/// </summary>
public sealed class InstanceCapabilities
{
    /// <summary>
    /// Keys are capabilities settled purely by version; a capability absent here is either
    /// probe-based or handled by its own rule below. Comparison uses the full four-part order, so
    /// 13.0.5026.0 admits 13.0.5026.0 and 14.x but not 13.0.5025.9.
    /// </summary>
    private static readonly Dictionary<Capability, SqlServerVersion> MinimumVersion = new()
    {
        [Capability.DynamicManagementViews] = new SqlServerVersion(9, 0, 0, 0),
        [Capability.DefaultTrace] = new SqlServerVersion(9, 0, 0, 0),
        [Capability.ViewServerStatePermission] = new SqlServerVersion(9, 0, 0, 0),
        [Capability.TextQueryPlan] = new SqlServerVersion(9, 0, 3042, 0),
        [Capability.VolumeStats] = new SqlServerVersion(10, 50, 2500, 0),
        [Capability.ServerServices] = new SqlServerVersion(10, 50, 2500, 0),
        [Capability.ExtendedEvents] = new SqlServerVersion(10, 0, 0, 0),
        [Capability.SystemHealthSession] = new SqlServerVersion(10, 0, 0, 0),
        [Capability.SystemHealthFileTarget] = new SqlServerVersion(11, 0, 0, 0),
        [Capability.AvailabilityGroupDmvs] = new SqlServerVersion(11, 0, 0, 0),
        [Capability.ConnectAnyDatabasePermission] = new SqlServerVersion(12, 0, 0, 0),
        [Capability.QueryStore] = new SqlServerVersion(13, 0, 0, 0),
        [Capability.SessionWaitStats] = new SqlServerVersion(13, 0, 0, 0),
        [Capability.LastGoodCheckDbTime] = new SqlServerVersion(13, 0, 5026, 0),
        [Capability.LogInfoDmv] = new SqlServerVersion(13, 0, 5026, 0),
        [Capability.LastActualPlan] = new SqlServerVersion(15, 0, 0, 0),
        [Capability.GranularServerPermissions] = new SqlServerVersion(16, 0, 0, 0)
    };

    private readonly HashSet<Capability> _capabilities;

    private InstanceCapabilities(HashSet<Capability> capabilities)
    {
        _capabilities = capabilities;
    }

    /// <summary>All capabilities available against the instance.</summary>
    public IReadOnlySet<Capability> All => _capabilities;

    /// <summary>
    /// Derives the capability set from an already-probed instance. Version thresholds are taken from
    /// the table; capabilities the version table doesn't cover (inherent/probe-based) are left to
    /// evidence gathering. Azure SQL MI ignores versions as a general rule — it tracks the current
    /// engine release — and everything in the version table counts as available.
    /// </summary>
    public static InstanceCapabilities From(InstanceInfo instance)
    {
        ArgumentNullException.ThrowIfNull(instance);

        var capabilities = new HashSet<Capability>();

        // Managed Instance skips the version comparison entirely, so its reported version has no
        // effect on the result here.
        if (instance.IsManagedInstance)
        {
            // Every version-table capability counts as available on MI, including ones whose
            // boxed-release build would fail the check.
            capabilities.UnionWith(MinimumVersion.Keys);
            capabilities.Add(Capability.QueryStatsMemoryColumns);
            // MI returns before SelfManagedInfrastructure and HadrEnabled are considered, so
            // neither is ever present for a managed instance.
            return new InstanceCapabilities(capabilities);
        }

        // Every non-MI instance, including one with an Unknown release, counts as self-managed.
        capabilities.Add(Capability.SelfManagedInfrastructure);

        // The Major check alone would be too coarse; for example 10.0.x passes ExtendedEvents but
        // fails VolumeStats, which needs 10.50.2500.
        foreach (var (capability, minVersion) in MinimumVersion)
        {
            if (instance.Version >= minVersion)
            {
                capabilities.Add(capability);
            }
        }

        // QueryStatsMemoryColumns is version-dependent but isn't in the version table: the memory-grant
        // columns on sys.dm_exec_query_stats depend on a minimum build within 2016 and 2017, and are
        // present on every build from 2019 on.
        var version = instance.Version;

        // Each branch is gated on its own major version, so a 14.0 build below 3015 stays excluded
        // even though it is greater than 13.0.5026.
        if ((version.Major == 13 && version >= new SqlServerVersion(13, 0, 5026, 0)) ||
            (version.Major == 14 && version >= new SqlServerVersion(14, 0, 3015, 0)) ||
            (version.Major >= 15))
        {
            capabilities.Add(Capability.QueryStatsMemoryColumns);
        }

        // HadrEnabled requires both the DMVs and the server-side flag.
        if (instance.IsHadrEnabled == true && capabilities.Contains(Capability.AvailabilityGroupDmvs))
        {
            capabilities.Add(Capability.HadrEnabled);
        }

        return new InstanceCapabilities(capabilities);
    }

    /// <summary>True when <paramref name="capability"/> is available on this instance.</summary>
    public bool Has(Capability capability) => _capabilities.Contains(capability);

    /// <summary>
    /// The capabilities from <paramref name="required"/> that aren't available — used by the
    /// dependency-aware scoping to tell the operator why a rule or evidence source was skipped.
    /// Empty when everything required is available.
    /// </summary>
    public IReadOnlyList<Capability> Missing(IEnumerable<Capability> required)
    {
        ArgumentNullException.ThrowIfNull(required);
        // Distinct keeps the first occurrence order of the input, so duplicates in required
        // produce one entry each.
        return required.Where(c => !_capabilities.Contains(c)).Distinct().ToList();
    }

    /// <summary>Whether <paramref name="capability"/> is settled by this table (rather than a live probe).</summary>
    public static bool IsInherent(Capability capability) =>
        MinimumVersion.ContainsKey(capability) || capability is Capability.SelfManagedInfrastructure or Capability.QueryStatsMemoryColumns;

    /// <summary>
    /// True when the capability is a source of measured data (events, wait stats, plans, volume
    /// statistics and the like) rather than a permission or deployment trait.
    /// </summary>
    public static bool IsMeasurement(Capability capability) => capability switch
    {
        Capability.ExtendedEvents => true,
        Capability.SystemHealthSession => true,
        Capability.SystemHealthFileTarget => true,
        Capability.SessionWaitStats => true,
        Capability.LastGoodCheckDbTime => true,
        Capability.LogInfoDmv => true,
        Capability.QueryStatsMemoryColumns => true,
        Capability.LastActualPlan => true,
        Capability.TextQueryPlan => true,
        Capability.VolumeStats => true,
        _ => false
    };

    /// <summary>
    /// Renders a missing-capability set as one human sentence naming each capability and, where the
    /// version table knows it, the release that introduced it — for the scoping log line.
    /// </summary>
    public static string Describe(IEnumerable<Capability> missing)
    {
        ArgumentNullException.ThrowIfNull(missing);
        return string.Join(", ", missing.Select(c =>
        {
            // Only version-table capabilities get a release label; the label comes from the
            // minimum version's Release, so 10.50.2500 shows as 2008 R2.
            return MinimumVersionFor(c) is { } v ? $"{c} (fra {v.Release.DisplayName()})" : c.ToString();
        }));
    }

    /// <summary>The version-table minimum for a capability, or null if it isn't version-driven.</summary>
    public static SqlServerVersion? MinimumVersionFor(Capability capability) =>
        MinimumVersion.TryGetValue(capability, out var v) ? v : null;
}
