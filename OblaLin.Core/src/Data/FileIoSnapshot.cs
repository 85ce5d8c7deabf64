using System;
using System.Collections.Generic;

namespace OblaLin.Core.Data;

/// <summary>
/// One reading of the instance's per-file IO counters, from
/// <c>sys.dm_io_virtual_file_stats</c>. These counters accumulate from <see cref="SqlServerStartTime"/>
/// and only reset when the instance restarts, so a reading is turned into rates by diffing two of
/// them.
/// </summary>
public sealed record FileIoSnapshot
{
    /// <summary>
    /// Used as one end of the time span; the seconds passed to DiskActivity.ByVolume come from the
    /// gap between two of these.
    /// </summary>
    public required DateTimeOffset CapturedAt { get; init; }

    /// <summary>
    /// <c>sqlserver_start_time</c> as reported in this reading. Two readings are only comparable if
    /// this matches, because a changed value means the counters reset in between.
    /// </summary>
    public required DateTime SqlServerStartTime { get; init; }

    /// <summary>
    /// Holds cumulative totals, not deltas; subtract the matching file in an earlier reading to get
    /// activity for the span.
    /// </summary>
    public required IReadOnlyList<FileIoStat> Files { get; init; }
}
