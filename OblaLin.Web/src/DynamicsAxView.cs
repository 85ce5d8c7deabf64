using OblaLin.Core.Data;
using OblaLin.Core.DynamicsAx;
using OblaLin.Repository;

namespace OblaLin.Web;

/// <summary>
/// One Dynamics AX instance as the dashboard sees it: the instance metadata plus its databases, batch-server
/// health and number-sequence state, read from the latest stored snapshots.
/// </summary>
/// <param name="Instance">The SQL instance.</param>
/// <param name="Databases">The databases on it that carry the AX schema.</param>
/// <param name="Batch">The batch-server health; null when no snapshot has been stored yet.</param>
/// <param name="Sequences">The number sequences; null when no snapshot has been stored yet.</param>
public sealed record AxInstanceView(
    InstanceOverview Instance,
    AxDatabaseSnapshot Databases,
    AxBatchSnapshot Batch,
    AxSequenceSnapshot Sequences);

/// <summary>One blocking incident on an AX database, parsed for the dashboard.</summary>
/// <param name="Instance">The SQL instance.</param>
/// <param name="Database">The AX database the head was blocking in.</param>
/// <param name="Version">The version of that AX database.</param>
/// <param name="SampledAt">When the incident was observed; UTC.</param>
/// <param name="Head">The head of the blocking tree.</param>
/// <param name="Identity">Who the head is in AX terms.</param>
/// <param name="BlockedCount">How many sessions were blocked.</param>
/// <param name="MaxWaitMs">The longest blocked wait in milliseconds.</param>
public sealed record AxBlockingRow(
    string Instance,
    string Database,
    AxVersion Version,
    DateTime SampledAt,
    SessionInfo Head,
    AxSessionIdentity Identity,
    int BlockedCount,
    long MaxWaitMs);

/// <summary>
/// Loads the Dynamics AX dashboard view: for each collected SQL instance, the AX databases, batch-server health,
/// number-sequence state and recent blocking. Everything is read from the latest stored snapshots.
/// </summary>
public static class DynamicsAxView
{
    /// <summary>The snapshot kind for collected AX databases.</summary>
    public const string DatabasesKind = "dynamics-ax";

    /// <summary>The snapshot kind for the batch-server health rollup.</summary>
    public const string BatchKind = "dynamics-ax-batch";

    /// <summary>The snapshot kind for the number-sequence rollup.</summary>
    public const string SequencesKind = "dynamics-ax-sequences";

    /// <summary>The most recent blocking incidents the view loads per instance.</summary>
    public const int MaxBlockingEvents = 1000;

    /// <summary>
    /// Loads every instance that has AX databases, with its AX snapshots.
    /// </summary>
    /// <param name="repository">The SQL Insight repository.</param>
    /// <param name="instance">Only this instance; null for all.</param>
    /// <param name="withProblems">Include instances that gave a problem but found no AX databases.</param>
    public static async Task<IReadOnlyList<AxInstanceView>> LoadAsync(InsightRepository repository, string? instance, bool withProblems = false, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(repository);

        IReadOnlyList<InstanceOverview> instances;
        if (string.IsNullOrEmpty(instance))
        {
            instances = await repository.GetInstancesAsync(cancellationToken).ConfigureAwait(false);
        }
        else
        {
            var one = await repository.GetInstanceAsync(instance, cancellationToken).ConfigureAwait(false);
            instances = one is null ? [] : [one];
        }
        // Instances marked removed are dropped after the lookup, so naming a removed instance
        // yields an empty list just as an unknown name does.
        instances = instances.Where(i => !i.Removed).ToList();

        var result = new List<AxInstanceView>();
        foreach (var i in instances)
        {
            var databases = await repository.GetSnapshotAsync<AxDatabaseSnapshot>(i.InstanceId, DatabasesKind, cancellationToken).ConfigureAwait(false);
            // An instance is skipped when it has no databases snapshot, or when the snapshot lists
            // no AX databases; with withProblems set, an empty list still passes if the snapshot
            // recorded problems, so collection failures stay visible.
            if (databases is null || (databases.Databases.Count == 0 && !(withProblems && databases.Problems.Count > 0)))
            {
                continue;
            }
            // Batch and sequence snapshots are read independently and may each be null; the view
            // is still added so the databases show even before those rollups exist.
            var batch = await repository.GetSnapshotAsync<AxBatchSnapshot>(i.InstanceId, BatchKind, cancellationToken).ConfigureAwait(false);
            var sequences = await repository.GetSnapshotAsync<AxSequenceSnapshot>(i.InstanceId, SequencesKind, cancellationToken).ConfigureAwait(false);
            result.Add(new AxInstanceView(i, databases, batch, sequences));
        }
        return result;
    }

    /// <summary>
    /// Recent blocking incidents on the AX databases, newest first, parsed and mapped to AX names.
    /// </summary>
    /// <param name="repository">The SQL Insight repository.</param>
    /// <param name="instances">The AX instances to load.</param>
    /// <param name="from">Only incidents sampled at or after this instant.</param>
    public static async Task<IReadOnlyList<AxBlockingRow>> BlockingAsync(InsightRepository repository, IReadOnlyList<AxInstanceView> instances, DateTimeOffset from, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(repository);
        ArgumentNullException.ThrowIfNull(instances);

        var rows = new List<AxBlockingRow>();
        foreach (var view in instances)
        {
            var databaseNames = view.Databases.Databases.Select(d => d.Database).ToList();
            // At most MaxBlockingEvents incidents are loaded per instance, so a busy instance over
            // a long window can lose older incidents before the merge below.
            var events = await repository.GetBlockingInDatabasesAsync(view.Instance.InstanceId, databaseNames, from, MaxBlockingEvents, cancellationToken).ConfigureAwait(false);
            foreach (var e in events)
            {
                // The head is looked up among the incident's own sessions; when it is not among
                // them the incident is skipped, since there is no session to name.
                var head = e.Sessions.FirstOrDefault(s => s.SessionId == e.HeadSessionId);
                // The head's database is preferred; if the head sat in a non-AX database, the
                // first session found in an AX database supplies the database and version instead.
                var database = view.Databases.Find(head?.DatabaseName)
                    ?? e.Sessions.Select(s => view.Databases.Find(s.DatabaseName)).FirstOrDefault(d => d is not null);
                // Incidents that touch no known AX database are dropped rather than shown without
                // a version to map names against.
                if (head is null || database is null)
                {
                    continue;
                }
                rows.Add(new AxBlockingRow(
                    view.Instance.Name,
                    database.Database,
                    database.Version,
                    DateTime.SpecifyKind(e.SampledAt, DateTimeKind.Utc),
                    head,
                    AxSessionMapper.Map(head, database.Version),
                    e.BlockedCount,
                    e.MaxWaitMs));
            }
        }
        // Rows from all instances are merged and sorted once at the end, so newest-first holds
        // across instances, not just within each one.
        return rows.OrderByDescending(r => r.SampledAt).ToList();
    }

    /// <summary>One batch status as text for the view.</summary>
    public static string StatusText(AxBatchStatus status) => Rules.DynamicsAx.DynamicsAxBatchRule.StatusText(status);

    /// <summary>One isolation level as text for the view.</summary>
    public static string IsolationText(AxReadIsolation isolation) => isolation switch
    {
        AxReadIsolation.ReadCommittedSnapshot => "read committed snapshot",
        AxReadIsolation.Snapshot => "snapshot isolation",
        _ => "read committed med 2 s lock timeout"
    };
}
