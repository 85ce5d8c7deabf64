using System.Data.Common;
using OblaLin.Core.Data;

namespace OblaLin.Collectors.Instance;

/// <summary>
/// Global trace flags via <c>DBCC TRACESTATUS(-1) WITH NO_INFOMSGS</c>.
/// </summary>
public sealed class TraceFlagCollector : Collector<TraceFlagSnapshot>
{
    /// <summary>The probe statement.</summary>
    internal const string Sql = "DBCC TRACESTATUS(-1) WITH NO_INFOMSGS";

    public override string Name => "trace-flags";
    public override TimeSpan DefaultInterval => TimeSpan.FromMinutes(15);

    protected override async Task<TraceFlagSnapshot> CollectAsync(
        CollectorContext context, TraceFlagSnapshot? previous)
    {
        // Taking the time before the query stamps the snapshot with when the probe started.
        var now = context.Now;
        var flags = await ReadGlobalFlagsAsync(context.Connection, context.CancellationToken)
            .ConfigureAwait(false);

        return new TraceFlagSnapshot(now, flags);
    }

    /// <summary>
    /// Reads each row by ordinal as flag, status and, when a third column is
    /// present, its global indicator; a result without that column counts as
    /// global. Only flags that are on and globally scoped are returned, sorted
    /// and without duplicates.
    /// </summary>
    internal static async Task<IReadOnlyList<int>> ReadGlobalFlagsAsync(
        DbConnection connection, CancellationToken cancellationToken)
    {
        var statuses = await Db.QueryAsync(connection, Sql,
            r => (Flag: r.Int(0), On: r.Bool(1),
                  Global: r.FieldCount < 3 || r.Bool(2)),
            cancellationToken).ConfigureAwait(false);

        // Distinct guards against a flag reported in more than one row; the order makes lists from
        // runs comparable, so [3226, 1117, 3226] becomes [1117, 3226].
        return statuses.Where(r => r.On && r.Global)
                       .Select(r => r.Flag).Distinct().Order().ToList();
    }
}
