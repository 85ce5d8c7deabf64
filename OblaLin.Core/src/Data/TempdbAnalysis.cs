namespace OblaLin.Core.Data;

/// <summary>
/// Decides whether a <see cref="TempdbSnapshot"/> describes pressure rather than ordinary
/// use: sustained growth in the version store and sessions holding onto a very large amount
/// of space for a long time.
/// </summary>
/// <remarks>
/// Stateless: the inputs that vary between two runs travel inside the snapshot
/// (<see cref="TempdbSnapshot.VersionStoreHistory"/>, <see cref="TempdbSnapshot.HeavySessionsSince"/>)
/// rather than in state the analyser keeps between invocations, so identical inputs always give
/// identical verdicts.
/// </remarks>
public static class TempdbAnalysis
{
    /// <summary>How many version store sizes are kept in a snapshot's history.</summary>
    public const int HistoryLength = 12;

    /// <summary>How long a session must use at least <see cref="TempdbSnapshot.SessionThresholdMegabytes"/> continuously before it is named.</summary>
    public const int HeavySessionMinutes = 15;

    // ------------------------------------------------------------------
    // Change detection

    /// <summary>
    /// <c>true</c> if <paramref name="history"/> shows <i>sustained</i> growth over its last six samples:
    /// the newest version store size is at least 256 MB larger than the oldest of them, and every
    /// intermediate step increased.
    /// </summary>
    public static bool IsGrowing(IReadOnlyList<double> history)
    {
        ArgumentNullException.ThrowIfNull(history);

        // With fewer than six samples there is no window to judge, so growth is never reported; an
        // empty history returns false.
        if (history.Count < 6) return false;

        var recent = history.Skip(history.Count - 6).ToList();

        // Strictly increasing steps plus a net rise of at least 256 MB: sizes 100, 150, 200, 250,
        // 300, 356 qualify, while a single flat step anywhere in the window does not.
        return recent.Zip(recent.Skip(1)).All(p => p.Second > p.First) &&
               recent[^1] - recent[0] >= 256;
    }

    // ------------------------------------------------------------------
    // Advancement

    /// <summary>
    /// <paramref name="current"/> advanced by one sample: the new version store size appended to the
    /// history of <paramref name="previous"/> (dropping the oldest beyond <see cref="HistoryLength"/>) and
    /// every session currently over the line, carrying forward the moment each was first seen continuously.
    /// </summary>
    /// <remarks>
    /// Sessions without an entry in <paramref name="previous"/> are stamped with the current capture
    /// time; sessions that dropped below the line are simply absent from the result, so a session only
    /// qualifies if it is over the line in <i>every</i> sample from some point until now.
    /// </remarks>
    public static TempdbSnapshot Advance(TempdbSnapshot? previous, TempdbSnapshot current)
    {
        ArgumentNullException.ThrowIfNull(current);

        // A null previous snapshot starts the history with just the current size; beyond twelve
        // entries the oldest is dropped.
        var history = (previous?.VersionStoreHistory ?? [])
            .Append(current.VersionStoreMegabytes)
            .TakeLast(HistoryLength)
            .ToList();

        // Rebuilt from scratch each sample, so a session that falls below the threshold loses its
        // start time and restarts the clock if it returns.
        var heavy = new Dictionary<string, DateTimeOffset>(StringComparer.Ordinal);
        foreach (var s in current.TopSessions.Where(s => s.UsedMegabytes >= current.SessionThresholdMegabytes))
        {
            // The earlier timestamp is carried forward only when the same key was already heavy in
            // the previous snapshot.
            heavy[s.Key] = previous is not null && previous.HeavySessionsSince.TryGetValue(s.Key, out var since)
                ? since
                : current.CapturedAt;
        }

        // Only the history and heavy-session map are replaced; every measured value of the current
        // snapshot is kept.
        return current with { VersionStoreHistory = history, HeavySessionsSince = heavy };
    }
}
