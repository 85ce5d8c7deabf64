/*
 * Loads instances and active findings once at page initialization, keeping non-removed instances,
 * the monitored subset, a paused count, and findings limited to monitored instances.
 */
using Microsoft.AspNetCore.Components;
using OblaLin.Repository;

namespace OblaLin.Web.Components.Pages;

public partial class Home
{
    [Inject] private Display Display { get; set; } = default!;
    [Inject] private InsightRepository Repository { get; set; } = default!;

    private IReadOnlyList<InstanceOverview> _instances = [];
    private IReadOnlyList<InstanceOverview> _monitored = [];
    private int _paused;
    private IReadOnlyList<StoredFinding> _active = [];
    private IReadOnlyList<StoredFinding> _urgent = [];

    protected override async Task OnInitializedAsync()
    {
        var raw = await Repository.GetInstancesAsync();
        _instances = [.. raw.Where(i => !i.Removed)];
        _monitored = [.. _instances.Where(i => i.IsMonitored)];
        // Paused is counted over all non-removed instances, not only monitored ones.
        _paused = _instances.Count(i => i.Paused);
        // Findings on removed or unmonitored instances are dropped by this set.
        var monitoredIds = _monitored.Select(i => i.InstanceId).ToHashSet();
        var active = await Repository.GetActiveFindingsAsync();
        _active = [.. active.Where(f => monitoredIds.Contains(f.InstanceId))];
        // High and every severity ranked above it count as urgent.
        _urgent = [.. _active.Where(f => f.Severity >= OblaLin.Core.Findings.Severity.High)];
    }
}
