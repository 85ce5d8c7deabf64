/*
 * Immutable records describe a captured snapshot of server events, where each group totals events
 * sharing one log, source and event ID, and the snapshot holds those groups, the recent ones and
 * per-log read times.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace OblaLin.Core.Servers;

/// <summary>One grouped server event family.</summary>
public sealed record ServerEventGroup(
    string Log,
    string Source,
    long EventId,
    int Level,
    ServerEventCategory Category,
    int Count,
    DateTimeOffset FirstAt,
    DateTimeOffset LastAt,
    string Sample)
{
    /// <summary>
    /// Invariant culture keeps the ID digits the same on every machine, so log "System", source
    /// "Disk" and ID 7 give "System/Disk/7".
    /// </summary>
    public string Key => Log + "/" + Source + "/" + EventId.ToString(CultureInfo.InvariantCulture);

    public IReadOnlyList<ServerEventBucket> Buckets { get; init; } = Array.Empty<ServerEventBucket>();
}

/// <summary>A grouped snapshot of server events.</summary>
public sealed record ServerEventSnapshot
{
    public required DateTimeOffset CapturedAt { get; init; }
    public required DateTimeOffset ReadUntil { get; init; }
    /// <summary>
    /// The default dictionary matches log names without regard to case, but a dictionary passed at
    /// init keeps its own comparer.
    /// </summary>
    public IReadOnlyDictionary<string, DateTimeOffset> LogReadUntil { get; init; } = new Dictionary<string, DateTimeOffset>(StringComparer.OrdinalIgnoreCase);
    public string Method { get; init; }

    public IReadOnlyList<ServerEventGroup> Groups { get; init; } = Array.Empty<ServerEventGroup>();

    public IReadOnlyList<ServerEventGroup> Recent { get; init; } = Array.Empty<ServerEventGroup>();

    public int Ignored { get; init; }
    public string Coverage { get; init; } = "catalog+suspicion-sweep";
}
