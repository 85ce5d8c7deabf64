namespace OblaLin.Core.Data;

/// A command currently running on the instance.
public sealed record LongOperation(int SessionId, string Command, string DatabaseName, string LoginName,
    DateTimeOffset StartedAt, double PercentComplete, DateTimeOffset? EstimatedEnd, DateTimeOffset LastSeenAt)
{
    /// One running operation. SPIDs are reused, so the instant the operation began is part of its identity.
    public string Key => $"{SessionId}|{StartedAt.UtcTicks}|{Command}";

    /// What kind of job this is, independent of the session that ran it.
    public string Kind => Command + "|" + DatabaseName;

    public TimeSpan Elapsed(DateTimeOffset now) => now - StartedAt;
}

/// One operation that has finished, kept beside the others of its kind to learn from.
public sealed record CompletedOperation(string Command, string DatabaseName, DateTimeOffset StartedAt,
    TimeSpan Duration, double LastPercentComplete);

/// What the instance is doing at one moment, with what it has done before.
public sealed record LongOperationSnapshot
{
    public required DateTimeOffset CapturedAt { get; init; }
    public required IReadOnlyList<LongOperation> Running { get; init; }
    public IReadOnlyList<CompletedOperation> Completed { get; init; } = [];
    public IReadOnlyDictionary<string, IReadOnlyList<CompletedOperation>> History { get; init; } = new Dictionary<string, IReadOnlyList<CompletedOperation>>();
}

/// Joins each reading of running operations to the one before it; one that has gone from the instance is finished, and its length added to what is known of its kind.
public static class LongOperationHistory
{
    /// <summary>
    /// The most runs remembered for each command and database.
    /// </summary>
    public const int Kept = 10;

    /// Only operations that ran long enough to be of interest are kept.
    public static readonly TimeSpan MinimumDuration = TimeSpan.FromMinutes(1);

    public static bool IsBackupOrRestore(string command)
    {
        ArgumentNullException.ThrowIfNull(command);
        return command.StartsWith("BACKUP", StringComparison.OrdinalIgnoreCase) || command.StartsWith("RESTORE", StringComparison.OrdinalIgnoreCase);
    }

    public static LongOperationSnapshot Advance(LongOperationSnapshot? previous, IReadOnlyList<LongOperation> running, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(running);
        var still = running.Select(r => r.Key).ToHashSet(StringComparer.Ordinal);
        // A running operation whose key is absent from this reading has finished; with no previous
        // snapshot nothing is reported as finished.
        var completed = (previous?.Running ?? []).Where(p => !still.Contains(p.Key))
            .Select(p => new CompletedOperation(p.Command, p.DatabaseName, p.StartedAt, p.LastSeenAt - p.StartedAt, p.PercentComplete)).ToList();
        // The earlier history is copied so that a previous snapshot never sees later changes.
        var history = (previous?.History ?? new Dictionary<string, IReadOnlyList<CompletedOperation>>()).ToDictionary(h => h.Key, h => h.Value, StringComparer.Ordinal);
        foreach (var r in completed.Where(c => c.Duration >= MinimumDuration))
        {
            // This builds the same string as Kind on the running operation, which is what lets
            // Median find this history.
            var kind = r.Command + "|" + r.DatabaseName;
            // The newest run goes first and only the latest Kept are retained, so older runs drop
            // off the end.
            history[kind] = new[] { r }.Concat(history.GetValueOrDefault(kind) ?? []).Take(Kept).ToList();
        }

        return new LongOperationSnapshot { CapturedAt = now, Running = running, Completed = completed, History = history };
    }

    /// How long this kind of operation has taken, once there are enough of them to speak of.
    public static TimeSpan? Median(LongOperationSnapshot snapshot, LongOperation operation)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(operation);
        // Fewer than three runs give no estimate.
        if (!snapshot.History.TryGetValue(operation.Kind, out var past) || past.Count < 3)
        {
            return null;
        }

        var ticks = past.Select(r => r.Duration.Ticks).Order().ToList();
        var mid = ticks.Count / 2;
        // With an even count the two middle values are averaged: 60 s and 90 s give 75 s.
        return TimeSpan.FromTicks(ticks.Count % 2 == 1 ? ticks[mid] : (ticks[mid - 1] + ticks[mid]) / 2);
    }
}
