/*
 * Lists the online user databases the agent login can reach on each call, skips any excluded by
 * the context or ending in "_model", and caches per name whether each is an AX database. A cached
 * entry is redone when force is set or its age reaches RefreshFor: one hour normally, five minutes
 * for an AX database missing read access to some table. Detection runs the metadata query inside
 * the database, then reads companies through AxReader when a schema adapter exists for the
 * version. Login and isolation are stamped on every call from the fresh database list, and cache
 * entries for names no longer listed are dropped.
 */
using OblaLin.Core.DynamicsAx;

namespace OblaLin.Collectors.DynamicsAx;

public sealed class AxDatabaseDetector
{
    /// <summary>
    /// Filled by the first call that gets a non-null result and reused after that; a null result is
    /// queried again on the next call.
    /// </summary>
    private string? _login;

    // Hvilke databaser der findes, og hvilken isolering de kører med, hentes ved hvert kald.
    // Selve genkendelsen per database caches og opfriskes efter Refresh.
    internal const string DatabasesSql =
        $"""
        SELECT name, snapshot_isolation_state, is_read_committed_snapshot_on
        FROM sys.databases
        WHERE database_id > 4 AND state = 0 AND source_database_id IS NULL AND HAS_DBACCESS(name) = 1
        ORDER BY name
        """;
    internal const string LoginSql = "SELECT SUSER_SNAME()";

    /// <summary>
    /// A null database (not AX, or detection failed) waits the full hour; an AX database with any
    /// table still lacking read access waits five minutes.
    /// </summary>
    private static TimeSpan RefreshFor(AxDatabase? database)
        => database is null || AxReadAccess.Missing(database).Count <= 0 ? Refresh : RefreshWithoutReadAccess;

    internal static string BuildDetectionSql(string database)
        => AxSql.InDatabase(database, AxDetection.MetadataSql);

    public static readonly TimeSpan Refresh = TimeSpan.FromHours(1);

    /// <summary>
    /// Opfriskning for en AX-database hvor læseadgangen til en eller flere tabeller mangler:
    /// bliver rettigheden givet, ses det inden for minutter i stedet for først efter en time.
    /// </summary>
    public static readonly TimeSpan RefreshWithoutReadAccess = TimeSpan.FromMinutes(5);

    // Genkendelsen per database: hvornår den blev lavet, resultatet og evt. grunden til at den
    // ikke kunne måles.
    private readonly Dictionary<string, (DateTimeOffset at, AxDatabase? database, string? notMeasurable)> _cache = new(StringComparer.OrdinalIgnoreCase);

    public async Task<AxDatabaseSnapshot> GetAsync(CollectorContext context, bool force = false)
    {
        ArgumentNullException.ThrowIfNull(context);
        var connection = context.Connection;
        var ct = context.CancellationToken;

        // In SQL Server, database_id above 4 skips the system databases, state 0 keeps online
        // ones, and a null source_database_id leaves out database snapshots.
        var databases = await Db.QueryAsync(connection, DatabasesSql,
            r => (Name: r.String(0), Snapshot: r.Int(1), Rcsi: r.Bool(2)), ct).ConfigureAwait(false);
        _login ??= (await Db.QueryAsync(connection, LoginSql, r => r.NullableString(0), ct).ConfigureAwait(false)).FirstOrDefault();

        // Holds every listed name, including excluded and model databases, for Recognise and for
        // pruning the cache.
        var names = databases.Select(d => d.Name).ToList();
        var found = new List<AxDatabase>();
        var problems = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (name, snapshotState, rcsi) in databases)
        {
            if (!context.IncludesDatabase(name) || name.EndsWith("_model", StringComparison.OrdinalIgnoreCase))
                continue;

            // Cancellation and other non-database exceptions from DetectAsync propagate and leave
            // the cache entry as it was.
            if (force
                || !_cache.TryGetValue(name, out var cached)
                || context.Now - cached.at >= RefreshFor(cached.database))
            {
                // The previous result is handed over so that a transient failure can keep it.
                var earlier = _cache.TryGetValue(name, out var stale) ? stale.database : null;
                cached = await DetectAsync(context, name, names, earlier).ConfigureAwait(false);
                _cache[name] = cached;
            }

            // A problem is reported on every call while it stays cached, not only when it is first
            // detected.
            if (cached.notMeasurable is not null)
                problems[name] = cached.notMeasurable;
            if (cached.database is null)
                continue;

            // Isoleringen er den SQL Server selv angiver for databasen.
            found.Add(cached.database with
            {
                AgentLogin = _login,
                Isolation = rcsi ? AxReadIsolation.ReadCommittedSnapshot
                    : snapshotState == 1 ? AxReadIsolation.Snapshot
                    : AxReadIsolation.ReadCommitted
            });
        }

        // Fjern cachen for databaser der er omdøbt eller slettet.
        foreach (var missing in _cache.Keys.Where(k => !names.Contains(k, StringComparer.OrdinalIgnoreCase)).ToList())
            _cache.Remove(missing);

        return new AxDatabaseSnapshot { CapturedAt = context.Now, Databases = found, AgentLogin = _login, Problems = problems };
    }

    private async Task<(DateTimeOffset at, AxDatabase? database, string? notMeasurable)> DetectAsync(
        CollectorContext context, string database, IReadOnlyList<string> names, AxDatabase? earlier)
    {
        // On a kept earlier result the timestamp is set 55 minutes back, so against the one-hour
        // window it expires five minutes later; if that database lacks read access its five-minute
        // window has already passed and the next call retries.
        try
        {
            var rows = await Db.QueryAsync(context.Connection, BuildDetectionSql(database),
                r => new AxDetectionRow(r.String(0), r.String(1), r.String(2), r.NullableString(3) ?? "?",
                    r.NullableInt(4) ?? 0, r.NullableInt(5) ?? 0, r.Bool(6), r.NullableString(7)),
                timeoutSeconds: AxSql.CommandTimeoutSeconds, context.CancellationToken).ConfigureAwait(false);

            // Null means not AX; that is cached with no problem and checked again after an hour.
            var ax = AxDetection.Recognise(database, rows, names);
            if (ax is null)
                return (context.Now, null, null);

            ax = ax with { AgentLogin = _login };

            // Without an adapter for the version, Companies and CompaniesReason stay as Recognise
            // set them.
            if (AxSchemaAdapter.For(ax.Version) is not null)
            {
                var (companies, companiesReason) = await AxReader.ReadAsync(context, ax, AxSchemaAdapter.Companies(ax), r => new AxCompany(
                    r.String(0), r.NullableString(1), r.Bool(2))).ConfigureAwait(false);
                ax = ax with { Companies = companies, CompaniesReason = companiesReason };
            }

            return (context.Now, ax, null);
        }
        catch (System.Data.Common.DbException ex) when (!context.CancellationToken.IsCancellationRequested)
        {
            // Ved deadlock, låse-timeout eller ukendt fejlnummer beholdes den tidligere genkendelse,
            // og der prøves igen efter RefreshWithoutReadAccess.
            if (earlier is not null && Db.ErrorNumber(ex) is null or 1205 or AxSql.LockTimeoutError)
                return (context.Now - Refresh + RefreshWithoutReadAccess, earlier, null);

            // Without an earlier result, or for other error numbers, the failure is cached as a
            // problem with no database, so it is retried after an hour.
            return (context.Now, null, $"AX-genkendelsen kunne ikke læse databasens metadata: {ex.Message}");
        }
    }
}
