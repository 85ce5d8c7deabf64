using System;
using System.Collections.Generic;

namespace OblaLin.Core.Data;

/// <summary>
/// Delta between two cumulative <see cref="FileIoSnapshot"/> captures — the per-file read/write
/// rate for one refresh interval. Because <c>sys.dm_io_virtual_file_stats</c> counters are
/// cumulative since instance start, a single snapshot answers "how much I/O has SQL Server done
/// ever", but a delta answers "what is it doing right now".
///
/// <para><b>Restart detection:</b> when the instance restarted between the two captures the
/// counters reset to zero and a subtraction would go negative. <see cref="Compute"/> returns
/// <c>null</c> in that case (or when the later capture is not strictly after the earlier one),
/// so the caller can say "no reliable delta — instance restarted" instead of reporting nonsense.
/// A per-file <c>Reads</c>/<c>Writes</c> decrease drops that file from the delta; files that
/// appear in only one snapshot (a database attached or detached between captures) are omitted
/// rather than reported with a bogus full-cumulative rate.</para>
/// </summary>
public sealed record FileIoDelta
{
    /// <summary>When the earlier (<i>from</i>) snapshot was captured.</summary>
    public required DateTimeOffset From { get; init; }

    /// <summary>When the later (<i>to</i>) snapshot was captured.</summary>
    public required DateTimeOffset To { get; init; }

    /// <summary>
    /// One entry per file present in both snapshots, in the later capture's order, carrying the
    /// counter increase over the interval. <c>ReadStallMs</c>/<c>WriteStallMs</c> in each
    /// entry are the interval's stall milliseconds, so a caller can derive a per-interval
    /// average-latency figure.
    /// </summary>
    public required IReadOnlyList<FileIoStat> Files { get; init; }

    /// <summary>
    /// Computes the delta from <paramref name="previous"/> to <paramref name="current"/>, or
    /// <c>null</c> when the two captures are not comparable — no previous capture, different
    /// <c>SqlServerStartTime</c> (instance restarted), or <c>current.CapturedAt</c> not strictly
    /// after <c>previous.CapturedAt</c>. Files whose cumulative Reads/Writes decreased are left out.
    /// </summary>
    public static FileIoDelta? Compute(FileIoSnapshot previous, FileIoSnapshot current)
    {
        // Only the later capture is required. A missing earlier one is the normal first-refresh
        // case and returns null below instead of throwing.
        ArgumentNullException.ThrowIfNull(current);

        if (previous is null)
            return null;
        // A changed start time means the instance restarted and every counter began again from
        // zero, so no file can be compared.
        if (previous.SqlServerStartTime != current.SqlServerStartTime)
            return null;
        // An equal or earlier capture time would give a zero or negative interval, and any rate
        // derived from it would be meaningless.
        if (current.CapturedAt <= previous.CapturedAt)
            return null;

        // The key is the database name plus file id, since file ids repeat across databases.
        var priorByFile = new Dictionary<(string Database, int FileId), FileIoStat>();
        // If the earlier capture lists the same database and file id twice, the last row wins,
        // because the indexer overwrites rather than throws.
        foreach (var file in previous.Files)
            priorByFile[(file.DatabaseName, file.FileId)] = file;

        var deltas = new List<FileIoStat>();
        // Walking the later capture keeps its file order in the result.
        foreach (var file in current.Files)
        {
            // A file with no earlier row was attached or created between captures. Its cumulative
            // totals would be reported as one interval's activity, so it is skipped.
            if (!priorByFile.TryGetValue((file.DatabaseName, file.FileId), out var prior))
                continue;
            // Only Reads and Writes are checked for a decrease; if either dropped, the file is
            // skipped as a whole, so no partial entry is emitted for it.
            if (file.Reads < prior.Reads || file.Writes < prior.Writes)
                continue;

            // Each counter is the later value minus the earlier one. For example, Reads of 1200
            // then 1500 and ReadStallMs of 3000 then 3600 give 300 reads and 600 ms, which is a 2
            // ms average stall per read for the interval.
            deltas.Add(file with
            {
                Reads = file.Reads - prior.Reads,
                BytesRead = file.BytesRead - prior.BytesRead,
                ReadStallMs = file.ReadStallMs - prior.ReadStallMs,
                Writes = file.Writes - prior.Writes,
                BytesWritten = file.BytesWritten - prior.BytesWritten,
                WriteStallMs = file.WriteStallMs - prior.WriteStallMs
            });
        }

        // The result can have an empty Files list when no file matched in both captures. This is
        // still a valid delta, unlike null.
        return new FileIoDelta
        {
            From = previous.CapturedAt,
            To = current.CapturedAt,
            Files = deltas
        };
    }
}

/// <summary>
/// One availability group's topology for the HA dashboard:
/// <c>sys.dm_hadr_availability_replica_states</c> — Primary/Secondary role and sync health per
/// replica — plus <c>sys.dm_hadr_database_replica_states</c> — synchronization state/health and
/// log-send/redo queue per database — for one named group.
/// </summary>
/// <remarks>
/// One snapshot = one group's topology.
/// </remarks>
public sealed record AvailabilityGroupSnapshot
{
    /// <summary>
    /// This is the time the group's replica and database views were read.
    /// </summary>
    public required DateTimeOffset CapturedAt { get; init; }
    public required IReadOnlyList<ReplicaState> Replicas { get; init; }
    public required IReadOnlyList<DatabaseReplicaState> Databases { get; init; }

    /// <summary>
    /// Cluster peers from <c>sys.dm_hadr_cluster_members</c> — every node, not just
    /// those holding an availability replica. Empty (not null) by default; see
    /// <see cref="ClusterMember"/>.
    /// </summary>
    public IReadOnlyList<ClusterMember> ClusterMembers { get; init; } = Array.Empty<ClusterMember>();
}

/// <summary>
/// One <c>sys.dm_hadr_availability_replica_states</c> row — one replica of an availability
/// group and the local instance's role/sync view of it.
/// </summary>
public sealed record ReplicaState
{
    public required string Group { get; init; }
    public required string Replica { get; init; }

    /// <summary>
    /// True when <i>this</i> instance is that replica.
    /// </summary>
    public bool IsLocal { get; init; }

    /// <summary><c>PRIMARY</c> or <c>SECONDARY</c>.</summary>
    public string Role { get; init; }
    public string ConnectedState { get; init; }
    public string SynchronizationHealth { get; init; }
    public string AvailabilityMode { get; init; }
    public string FailoverMode { get; init; }
}

/// <summary>
/// One <c>sys.dm_hadr_database_replica_states</c> row — one database's synchronization state on
/// one replica.
/// </summary>
public sealed record DatabaseReplicaState
{
    public required string Group { get; init; }
    public required string Database { get; init; }
    public required string Replica { get; init; }

    /// <summary>
    /// True when <c>is_local = 1</c> — the replica this instance <i>hosts</i>.
    /// </summary>
    public bool IsLocal { get; init; }

    /// <summary>
    /// This is the row's own primary flag, separate from IsLocal, which only says whether this
    /// instance hosts the replica.
    /// </summary>
    public bool IsPrimaryReplica { get; init; }
    public string SynchronizationState { get; init; }
    public string SynchronizationHealth { get; init; }
    public bool IsSuspended { get; init; }
    public string? SuspendReason { get; init; }
    /// <summary>
    /// These queue and rate values stay null when the view reports no value for the row.
    /// </summary>
    public long? LogSendQueueKb { get; init; }
    public long? LogSendRateKbPerSecond { get; init; }
    public long? RedoQueueKb { get; init; }
    public long? RedoRateKbPerSecond { get; init; }
    public DateTime? LastCommitTime { get; init; }
}

/// <summary>
/// SQL Agent jobs from <c>msdb.dbo.sysjobs</c> with their latest outcome and schedule.
/// </summary>
public sealed record AgentJobSnapshot
{
    /// <summary>
    /// This is the time the job tables were read, not the time any job ran.
    /// </summary>
    public required DateTimeOffset CapturedAt { get; init; }

    /// <summary>
    /// False means the Agent job tables could not be read — <see cref="Jobs"/> will then be empty.
    /// </summary>
    public required bool IsAgentRunning { get; init; }

    /// <summary>
    /// This list is empty whenever IsAgentRunning is false.
    /// </summary>
    public required IReadOnlyList<AgentJob> Jobs { get; init; }
}
