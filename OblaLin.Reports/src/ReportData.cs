using System.Reflection;
using OblaLin.Core.Findings;
using OblaLin.Repository;

namespace OblaLin.Reports;

/// <summary>
/// Everything a fleet report renders, pulled out of the repository once.
///
/// A report is a snapshot: the estate as the inventory sees it, every finding still
/// open, how each rule state is doing, what the period's checks cost, and the
/// configuration changes seen in the window. <see cref="Count"/> reads from
/// <see cref="Active"/>, so the per-severity numbers and the findings table agree.
/// </summary>
public sealed record ReportData
{
    /// <summary>The organization the report describes.</summary>
    public required string Organization { get; init; }

    /// <summary>The start of the window.</summary>
    public required DateTimeOffset From { get; init; }

    /// <summary>The end of the window.</summary>
    public required DateTimeOffset To { get; init; }

    /// <summary>When the report was cut - the "Generated" line.</summary>
    public required DateTimeOffset GeneratedAt { get; init; }

    /// <summary>The zone instants are rendered in.</summary>
    public required TimeZoneInfo TimeZone { get; init; }

    /// <summary>The agent inventory.</summary>
    public required IReadOnlyList<InstanceOverview> Instances { get; init; }

    /// <summary>Every finding that is still open.</summary>
    public required IReadOnlyList<StoredFinding> Active { get; init; }

    /// <summary>The current state recorded against every rule on every instance.</summary>
    public required IReadOnlyList<InstanceRuleState> RuleStates { get; init; }

    /// <summary>What the window cost: runs, rules executed, durations, and checks that went unevaluated.</summary>
    public required PeriodStats Period { get; init; }

    /// <summary>The rule-pack version the estate's results were produced with, if one is known.</summary>
    public string? RulePack { get; init; }

    /// <summary>Configuration changes observed in the window, up to 500 rows.</summary>
    public IReadOnlyList<StoredConfigurationChange> ConfigurationChanges { get; init; } = [];

    /// <summary>The release the report was produced by.</summary>
    public string Version { get; init; } =
        typeof(ReportData).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?
            .InformationalVersion.Split('+')[0] ?? "0.0.0";

    /// <summary>
    /// How many active findings are at <paramref name="severity"/>.
    ///
    /// Read from <see cref="Active"/> so the number beside a label is, by construction,
    /// the number of rows about to be tabulated under it.
    /// </summary>
    public int Count(Severity severity) =>
        Active.Count(f => f.Severity == severity);

    /// <summary>
    /// Agents the report cannot vouch for: failing, never seen, or last contact older
    /// than <paramref name="window"/>.
    /// </summary>
    public IEnumerable<InstanceOverview> Unreachable(TimeSpan window) =>
        Instances.Where(i => i.IsFailing || i.LastSeenAt is not { } seen || GeneratedAt.UtcDateTime - seen > window);

    /// <summary>
    /// Every number the bundle renders, gathered in one read.
    ///
    /// The reads are sequential, not parallel.
    /// </summary>
    public static async Task<ReportData> LoadAsync(
        InsightRepository repository,
        string organization,
        DateTimeOffset from,
        DateTimeOffset to,
        TimeZoneInfo timeZone,
        TimeProvider time,
        CancellationToken cancellationToken)
    {
        // Only the repository and the clock are checked here because they are the two arguments
        // dereferenced in this method; a null one would otherwise fail partway through the reads.
        ArgumentNullException.ThrowIfNull(repository);
        ArgumentNullException.ThrowIfNull(time);

        // Initializer expressions run in the order written, so the awaits below run one after
        // another on the same repository, never overlapping. GeneratedAt is read from the clock
        // before any data is fetched. Unreachable measures silence against that instant, so an
        // agent reporting in during the reads still counts by its earlier contact. Instances,
        // findings and rule states are read without the window and show current state. Only the
        // period statistics and configuration changes are bounded by from and to. A missing update
        // status leaves RulePack null rather than failing. The limit of 500 caps the changes list,
        // so a busy window shows at most 500 rows. If a read is cancelled or throws, nothing is
        // returned and no partial report escapes.
        // Every required member has been set at this point, so the record is complete and Count
        // and Unreachable can be called on it immediately.
        return new ReportData
        {
            Organization = organization,
            From = from,
            To = to,
            GeneratedAt = time.GetUtcNow(),
            TimeZone = timeZone,
            Instances = await repository.GetInstancesAsync(cancellationToken).ConfigureAwait(false),
            Active = await repository.GetActiveFindingsAsync(cancellationToken: cancellationToken).ConfigureAwait(false),
            RuleStates = await repository.GetAllRuleStatesAsync(cancellationToken).ConfigureAwait(false),
            Period = await repository.GetPeriodStatsAsync(from, to, cancellationToken).ConfigureAwait(false),
            RulePack = (await repository.GetUpdateStatusAsync(cancellationToken).ConfigureAwait(false))?.RulePackVersion,
            ConfigurationChanges = await repository.GetConfigurationChangesAsync(
                instanceId: null, from: from, to: to, top: 500, cancellationToken: cancellationToken).ConfigureAwait(false)
        };
    }
}
