/*
 * Holds the state captured by one collection pass; History, FirstSeenExecuting and RecentRunKeys
 * are skipped by JSON serialization and default to empty, so a deserialized snapshot carries none
 * of them.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace OblaLin.Core.DynamicsAx;

/// <summary>Immutable collection-time state of server AX batch execution.</summary>
public sealed record AxBatchSnapshot
{
    public required DateTimeOffset CapturedAt { get; init; }

    public required AxThresholds Thresholds { get; init; }

    public required IReadOnlyList<AxBatchDatabase> Databases { get; init; }

    /// <summary>
    /// AxBatchHistory can be changed through Add even though the record is init-only, so call Clone
    /// before adding runs if this snapshot must stay unchanged.
    /// </summary>
    [JsonIgnore]
    public AxBatchHistory History { get; init; } = new();

    [JsonIgnore]
    public IReadOnlyDictionary<string, DateTime> FirstSeenExecuting { get; init; }= new Dictionary<string, DateTime>();

    [JsonIgnore]
    public IReadOnlySet<string> RecentRunKeys { get; init; } = new HashSet<string>();
}
