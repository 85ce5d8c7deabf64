/*
 * Reads availability group state in three sequential queries on the same connection: replica
 * roles, per-database sync progress, then cluster membership. It combines them into one snapshot
 * stamped with the context time. Only the membership query is guarded, so a database error there
 * still yields a snapshot, while errors from the first two queries reach the caller. The previous
 * snapshot is not consulted; each run stands alone.
 */
using System.Data.Common;
using OblaLin.Core.Data;
using OblaLin.Core.Instances;

namespace OblaLin.Collectors.Instance;

/// <summary>
/// Always On availability group state: per-replica roles and per-database sync progress, plus
/// the cluster membership when it can be read.
/// </summary>
public sealed class AvailabilityGroupCollector : Collector<AvailabilityGroupSnapshot>
{
    // The LEFT JOIN keeps replicas for which this instance reports no state; their state
    // columns are NULL.
    internal const string ReplicasSql =
        """
        SELECT ag.name, ar.replica_server_name, ars.is_local, ars.role_desc, ars.connected_state_desc, ars.synchronization_health_desc,
               ar.availability_mode_desc, ar.failover_mode_desc
        FROM sys.availability_groups ag
        JOIN sys.availability_replicas ar ON ar.group_id = ag.group_id
        LEFT JOIN sys.dm_hadr_availability_replica_states ars ON ars.replica_id = ar.replica_id
        """;

    // Role = 1 is primary.
    internal const string DatabasesSql =
        """
        SELECT ag.name, DB_NAME(drs.database_id), ar.replica_server_name, drs.is_local,
               CASE WHEN ars.role = 1 THEN 1 ELSE 0 END,
               drs.synchronization_state_desc, drs.synchronization_health_desc, drs.is_suspended, drs.suspend_reason_desc,
               drs.log_send_queue_size, drs.log_send_rate, drs.redo_queue_size, drs.redo_rate, drs.last_commit_time
        FROM sys.dm_hadr_database_replica_states drs
        JOIN sys.availability_replicas ar ON ar.replica_id = drs.replica_id
        JOIN sys.availability_groups ag ON ag.group_id = drs.group_id
        LEFT JOIN sys.dm_hadr_availability_replica_states ars ON ars.replica_id = drs.replica_id
        """;

    /// <summary>
    /// Null member type and state text are read as "?", a null member state as 0, and the quorum
    /// vote count stays nullable.
    /// </summary>
    internal const string ClusterMembersSql =
        "SELECT member_name, member_type_desc, member_state, member_state_desc, number_of_quorum_votes FROM sys.dm_hadr_cluster_members";

    public override string Name => "availability-groups";

    public override TimeSpan DefaultInterval => TimeSpan.FromMinutes(1);

    public override IReadOnlyCollection<Capability> RequiredCapabilities => [Capability.HadrEnabled];

    protected override async Task<AvailabilityGroupSnapshot?> CollectAsync(CollectorContext context, AvailabilityGroupSnapshot? previous)
    {
        var ct = context.CancellationToken;
        // Column positions in this mapper follow the SELECT order in ReplicasSql, so a change to
        // either must be mirrored in the other.
        var replicas = await Db.QueryAsync(context.Connection, ReplicasSql, r => new ReplicaState
        {
            Group = r.String(0),
            Replica = r.String(1),
            IsLocal = r.Bool(2),
            Role = r.NullableString(3),
            ConnectedState = r.NullableString(4),
            SynchronizationHealth = r.NullableString(5),
            AvailabilityMode = r.NullableString(6),
            FailoverMode = r.NullableString(7),
        }, ct).ConfigureAwait(false);

        // DB_NAME returns NULL when the id can't be resolved, which is stored as "?".
        // IsPrimaryReplica comes from the CASE, so it reads 0 both for a secondary and for a row
        // whose replica-state join found nothing. The queue and rate values keep NULL as null
        // rather than 0.
        var databases = await Db.QueryAsync(context.Connection, DatabasesSql, r => new DatabaseReplicaState
        {
            Group = r.String(0),
            Database = r.NullableString(1) ?? "?",
            Replica = r.String(2),
            IsLocal = r.Bool(3),
            IsPrimaryReplica = r.Bool(4),
            SynchronizationState = r.NullableString(5),
            SynchronizationHealth = r.NullableString(6),
            IsSuspended = r.Bool(7),
            SuspendReason = r.NullableString(8),
            LogSendQueueKb = r.NullableLong(9),
            LogSendRateKbPerSecond = r.NullableLong(10),
            RedoQueueKb = r.NullableLong(11),
            RedoRateKbPerSecond = r.NullableLong(12),
            LastCommitTime = r.NullableDateTime(13),
        }, ct).ConfigureAwait(false);

        // The variable is declared outside the try so that both the query branch and the catch
        // branch can assign it before it is used in the snapshot.
        IReadOnlyList<ClusterMember> members;
        try
        {
            members = await Db.QueryAsync(context.Connection, ClusterMembersSql,
                r => new ClusterMember(r.String(0), r.NullableString(1) ?? "?", r.NullableInt(2) ?? 0,
                                       r.NullableString(3) ?? "?", r.NullableInt(4)),
                ct).ConfigureAwait(false);
        }
        catch (DbException)
        {
            // A failing membership query leaves the member list empty.
            members = Array.Empty<ClusterMember>();
        }

        // Replicas, databases and members are stored as three independent lists in query order.
        // They relate only through the group and replica name strings.
        return new AvailabilityGroupSnapshot
        {
            CapturedAt = context.Now,
            Replicas = replicas,
            Databases = databases,
            ClusterMembers = members,
        };
    }
}
