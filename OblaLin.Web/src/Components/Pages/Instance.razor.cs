/*
 * Loads everything shown for one named instance when the page initializes, and gives the markup
 * small formatting helpers. OnInitializedAsync first looks up the instance by Name and fills the
 * other fields only if it is found. Most series start 24 hours back, resolved findings 30 days
 * back and deadlocks 7 days back. Rule states are fetched once and split by outcome into three
 * lists. AnalysisUrl reads the loaded instance, so it only works after a lookup that succeeded.
 */
using OblaLin.Core.Data;
using OblaLin.Reports;
using OblaLin.Repository;
using OblaLin.Rules.Engine;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace OblaLin.Web.Components.Pages;

/// <summary>
/// One instance: active and recently resolved findings, the load metrics over the last 24 hours,
/// waits, disks and files, long operations, tempdb, replication, open transactions, blocking,
/// deadlocks and the rules that could not be evaluated.
/// </summary>
public partial class Instance
{
    [Inject] private Display Display { get; set; } = null!;
    [Inject] private InsightRepository Repository { get; set; } = null!;
    [Parameter] public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Collections start empty and snapshots start null, so the markup can render while loading is
    /// still awaiting and when no instance matches Name.
    /// </summary>
    private IReadOnlyList<StoredFinding> _findings = [];
    private IReadOnlyList<StoredFinding> _resolved = [];
    private IReadOnlyList<StoredRuleState> _notMeasurable = [];
    private IReadOnlyList<StoredRuleState> _notApplicable = [];
    private IReadOnlyList<StoredRuleState> _manual = [];
    private readonly Dictionary<string, IReadOnlyList<MetricPoint>> _metrics = new();
    /// <summary>
    /// All-null context so the markup has a value before the metrics have been loaded.
    /// </summary>
    private MetricContext _context = new(null, null, null, null, null);
    private IReadOnlyList<WaitTotal> _waits = [];
    private IReadOnlyList<FileLatency> _files = [];
    private IReadOnlyList<DiskComparison> _disks = [];
    private IReadOnlyList<DiskSeries> _diskSeries = [];
    private IReadOnlyList<StoredBlocking> _blocking = [];
    private IReadOnlyList<StoredLongOperation> _operations = [];
    private IReadOnlyList<StoredDeadlock> _deadlocks = [];
    private ActivitySnapshot? _activity;
    private TempdbSnapshot? _tempdb;
    private ReplicationSnapshot? _replication;
    private InstanceOverview? _instance;

    protected override async Task OnInitializedAsync()
    {
        _instance = await Repository.GetInstanceAsync(Name);
        // With no match the method returns early, leaving every field at its initial empty or null
        // value.
        if (_instance is null)
        {
            return;
        }

        var id = _instance.InstanceId;
        // One shared 24-hour start keeps the metrics, waits, files, disks, blocking and operations
        // on the same window.
        var day = DateTimeOffset.UtcNow.AddDays(-1);
        _findings = await Repository.GetActiveFindingsAsync(id);
        _resolved = await Repository.GetRecentlyResolvedAsync(id, days: 30);

        var states = await Repository.GetRuleStatesAsync(id);
        _notMeasurable = states.Where(r => r.Outcome is RuleOutcome.NotMeasurable).ToList();
        _notApplicable = states.Where(r => r.Outcome == RuleOutcome.NotApplicable).ToList();
        _manual = states.Where(r => r.Outcome == RuleOutcome.ManualCheck).ToList();

        // Only the metric name is taken from each definition tuple; each series is awaited in turn
        // and stored under that name.
        foreach (var (metric, _, _, _, _, _) in TimeWindowAnalysis.MetricDefinitions)
        {
            _metrics[metric] = await Repository.GetMetricAsync(id, metric, day);
        }

        var configuration = await Repository.GetSnapshotAsync<ConfigurationSnapshot>(id, "configuration");
        var server = await Repository.GetSnapshotAsync<ServerSnapshot>(id, "server");
        // Indexes three metric names directly, so these names must be among MetricDefinitions or
        // the indexer throws.
        _context = MetricContext.From(configuration, server, _metrics["workload.batch_requests"], _metrics["cpu.sqlserver"], _metrics["cpu.other"]);
        _waits = await Repository.GetTopWaitsAsync(id, day);
        _files = await Repository.GetFileLatencyAsync(id, day);
        _disks = (await Repository.GetDiskActivityAsync(id, day, DateTimeOffset.UtcNow))
            .Select(d => new DiskComparison(d, null)).ToList();
        _diskSeries = await Repository.GetDiskSeriesAsync(id, day);
        _blocking = await Repository.GetBlockingAsync(id, day);
        _operations = await Repository.GetLongOperationsAsync(id, day, DateTimeOffset.UtcNow);
        _activity = await Repository.GetSnapshotAsync<ActivitySnapshot>(id, "activity");
        _tempdb = await Repository.GetSnapshotAsync<TempdbSnapshot>(id, "tempdb");
        _replication = await Repository.GetSnapshotAsync<ReplicationSnapshot>(id, "replication");
        _deadlocks = await Repository.GetDeadlocksAsync(id, DateTimeOffset.UtcNow.AddDays(-7));
    }

    /// <summary>
    /// A null value shows as a dash; otherwise it gets one decimal and an " ms" suffix.
    /// </summary>
    private static string Ms(double? value) => value is null ? "–" : Display.Number(value.Value, 1) + " ms";

    /// <summary>
    /// The window-analysis link, optionally for the time window around a specific event, so a
    /// deadlock or a blocker can be looked at together with what happened around it.
    /// </summary>
    private string AnalysisUrl(DateTime? around)
    {
        var url = $"/instanser/{Uri.EscapeDataString(_instance!.Name)}/analyse";
        if (around is null)
        {
            return url;
        }

        var (from, to) = TimeWindow.Around(around.Value);
        return url + "?fra=" + Uri.EscapeDataString(TimeWindow.ToInput(from, Display.Zone))
                   + "&til=" + Uri.EscapeDataString(TimeWindow.ToInput(to, Display.Zone));
    }

    /// <summary>
    /// Returns "bad" at or above the threshold, so 20 with a threshold of 20 is "bad". Null or
    /// lower values give an empty class.
    /// </summary>
    private static string LatencyClass(double? value, double threshold) =>
        value is null ? string.Empty : value.Value >= threshold ? "bad" : string.Empty;
}
