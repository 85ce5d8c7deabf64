#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;

namespace OblaLin.Core.Data;

/// <summary>One tracked tick's increase in reads/writes for a single index — fed into the usage log.</summary>
public sealed record IndexUsageDelta(string Database, string Schema, string Table, string Index, long Reads, long Writes);

public static class IndexUsageTracking
{
    /// <summary>
    /// Advances the snapshot-over-snapshot usage accumulators: diffs each index
    /// usage's cumulative Reads/UserUpdates against the previous snapshot,
    /// ADDs the elapsed tick's delta into TrackedReads/TrackedWrites, sets
    /// TrackedSince on first sight, and emits the ticks that produced activity
    /// as <see cref="IndexUsageDelta"/>s for the usage log. A discontinuity
    /// (previous = null, counter reset, or SQL Server restart) counts the
    /// current cumulative once as the tick without emitting a negative delta.
    /// </summary>
    public static IndexSnapshot Advance(IndexSnapshot? previous, IndexSnapshot current)
    {
        ArgumentNullException.ThrowIfNull(current);
        // Any change of server start time is treated as a restart, so every index's cumulative
        // counters are counted whole as this tick's delta.
        var restarted = previous is null || previous.SqlServerStartTime != current.SqlServerStartTime;
        // The start time is taken as UTC; it seeds TrackedSince only for indexes with no previous
        // entry.
        var start = new DateTimeOffset(DateTime.SpecifyKind(current.SqlServerStartTime, DateTimeKind.Utc));
        // Keys join database name and index key with a unit separator, case-insensitively;
        // duplicate keys keep the first index seen.
        var before = (previous?.Databases ?? Array.Empty<IndexDatabase>())
            .SelectMany(d => d.Indexes.Select(i => (Key: d.Name + "\x1F" + i.Key, I: i)))
            .GroupBy(x => x.Key, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().I, StringComparer.OrdinalIgnoreCase);
        var deltas = new List<IndexUsageDelta>();
        var databases = current.Databases.Select(d => d with
        {
            Indexes = d.Indexes.Select(i =>
            {
                before.TryGetValue(d.Name + "\x1F" + i.Key, out var prev);
                // A counter lower than before is read as a reset, so the whole current value
                // counts instead of a negative delta. Example: prev 500, now 120 gives 120.
                var dReads = restarted || prev is null || i.Reads < prev.Reads ? i.Reads : i.Reads - prev.Reads;
                var dWrites = restarted || prev is null || i.UserUpdates < prev.UserUpdates ? i.UserUpdates : i.UserUpdates - prev.UserUpdates;
                // Indexes with no activity this tick still get their totals carried forward but
                // log no delta.
                if (dReads > 0 || dWrites > 0)
                    deltas.Add(new IndexUsageDelta(d.Name, i.Schema, i.Table, i.Name, dReads, dWrites));
                return i with
                {
                    TrackedReads = (prev?.TrackedReads ?? 0) + dReads,
                    TrackedWrites = (prev?.TrackedWrites ?? 0) + dWrites,
                    TrackedSince = prev?.TrackedSince ?? start,
                };
            }).ToList(),
        }).ToList();
        // UsageDeltas holds only this tick's activity and is replaced on every call, never
        // accumulated.
        return current with { Databases = databases, UsageDeltas = deltas };
    }
}
