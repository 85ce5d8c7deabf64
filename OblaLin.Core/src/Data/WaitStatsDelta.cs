using OblaLin.Core.Instances;
using System.Diagnostics.CodeAnalysis;

namespace OblaLin.Core.Data;

/// <summary>
/// Forskellen på to <see cref="WaitStatsSnapshot">optællinger</see> af samme server — det der er ventet i
/// <see cref="Interval"/>.
/// </summary>
public sealed record WaitStatsDelta
{
    /// <summary>Forskellen på to optællinger, eller <c>null</c> når den ikke er defineret: forskellige serveropstarter (regnskabet genstartet) eller
    /// tiden der aldrig er gået.</summary>
    public static WaitStatsDelta? Compute(WaitStatsSnapshot previous, WaitStatsSnapshot current)
    {
        ArgumentNullException.ThrowIfNull(current);
        // A missing earlier sample, a server restart or a non-advancing clock all yield null, so
        // callers must treat null as "no usable interval" rather than as zero waits.
        if (previous is null || previous.SqlServerStartTime != current.SqlServerStartTime || current.CapturedAt <= previous.CapturedAt)
            return null;

        // ToDictionary throws if the earlier sample holds the same wait type twice, ignoring case.
        var before = previous.Waits.ToDictionary(w => w.WaitType, StringComparer.OrdinalIgnoreCase);
        var waits = new List<WaitStat>();
        foreach (var wait in current.Waits)
        {
            if (WaitCatalog.IsBenign(wait.WaitType)) continue;
            // A wait type absent from the earlier sample counts from zero, so its whole current
            // total lands in the delta.
            before.TryGetValue(wait.WaitType, out var earlier);
            var tasks = wait.WaitingTasks - (earlier?.WaitingTasks ?? 0);
            var ms = wait.WaitTimeMs - (earlier?.WaitTimeMs ?? 0);
            var signal = wait.SignalWaitTimeMs - (earlier?.SignalWaitTimeMs ?? 0);
            // One shrinking counter discards the whole delta instead of just that wait type.
            if (tasks < 0 || ms < 0 || signal < 0) return null;     // tællerne kan kun vokse inden for samme opstart
            // Types that did not wait in the interval are dropped, even if their task count rose.
            if (ms > 0) waits.Add(new WaitStat(wait.WaitType, tasks, ms, signal));
        }
        return new WaitStatsDelta { From = previous.CapturedAt, To = current.CapturedAt, Waits = waits.OrderByDescending(w => w.WaitTimeMs).ToList() };
    }

    public required DateTimeOffset From { get; init; }
    public required DateTimeOffset To { get; init; }

    /// <summary>Kun det der er ventet i mellemregnes, og kun fra wait types der betyder noget.</summary>
    public required IReadOnlyList<WaitStat> Waits { get; init; }

    /// <summary>Hvor lang tid der er målt over.</summary>
    public TimeSpan Interval => To - From;

    public long TotalWaitTimeMs => Waits.Sum(w => w.WaitTimeMs);
    public long TotalSignalWaitTimeMs => Waits.Sum(w => w.SignalWaitTimeMs);
}
