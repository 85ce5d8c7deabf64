/*
 * Runs user-defined rules from the catalog, keeping only those whose minimum SQL version the
 * instance meets, and stores each result under the rule id, ignoring case. Server-scope rules run
 * once in master. Other rules run in each monitored user database, and DynamicsAx rules only in
 * databases the AxDatabaseDetector recognizes. Each run prefixes the query with USE, which changes
 * the connection's current database, so the starting database is recorded first and restored in a
 * finally block. Rows become string dictionaries capped at MaxRowsPerRule, and database errors are
 * returned inside results rather than thrown.
 */
using System.Data.Common;
using System.Globalization;
using OblaLin.Collectors.DynamicsAx;
using OblaLin.Core.CustomRules;

namespace OblaLin.Collectors.Custom;

/// <summary>
/// Kører brugerdefinerede regler. Master-regler kører i master. Per-database-regler kører i hver
/// overvåget database via USE. DynamicsAx-regler kører kun i databaser, der er genkendt som Dynamics AX.
/// </summary>
public sealed class CustomQueryCollector : Collector<CustomQueryResults>
{
    /// <summary>
    /// Ids 1 to 4 are the system databases. state = 0 keeps online databases, a NULL
    /// source_database_id excludes snapshots, and HAS_DBACCESS keeps only databases the login can
    /// enter.
    /// </summary>
    internal const string DatabasesSql =
        "SELECT name FROM sys.databases WHERE database_id > 4 AND state = 0 AND source_database_id IS NULL "
      + "AND HAS_DBACCESS(name) = 1 ORDER BY name";

    private readonly CustomRuleCatalog _catalog;
    private readonly AxDatabaseDetector _ax;

    public CustomQueryCollector(CustomRuleCatalog catalog, AxDatabaseDetector? ax = null)
    {
        _catalog = catalog;
        _ax = ax ?? new();
    }

    /// <summary>
    /// The rule query runs in the same batch right after USE, so it executes in the named database.
    /// </summary>
    internal static string BuildRuleSql(string database, string query) =>
        "USE " + Db.Identifier(database) + ";\n" + query;

    public override string Name => "custom-rules";

    public override TimeSpan DefaultInterval => TimeSpan.FromMinutes(15);

    protected override async Task<CustomQueryResults> CollectAsync(
        CollectorContext context, CustomQueryResults? previous)
    {
        ArgumentNullException.ThrowIfNull(context);

        var rules = _catalog.Rules
            .Where(r => context.Instance.Version >= r.MinimumSqlVersion)
            .ToList();
        var results = new Dictionary<string, CustomQueryResult>(StringComparer.OrdinalIgnoreCase);
        // With no applicable rules the method returns before any query, including the DB_NAME
        // lookup.
        if (rules.Count == 0) return new(results);

        // The current database must be read before any rule issues USE, because the finally block
        // switches back to it.
        var original = (await Db.QueryAsync(
            context.Connection,
            "SELECT DB_NAME()",
            r => r.String(0),
            context.CancellationToken).ConfigureAwait(false))[0];
        try
        {
            // Both lists load lazily, at most once per collection, and only when a rule needs
            // them; later rules reuse them.
            List<string>? databases = null;
            HashSet<string>? axDatabases = null;
            foreach (var rule in rules)
            {
            if (rule.Scope == CustomRuleScope.Server)
            {
                results[rule.Id] = await RunAsync(context, rule, "master", addDatabase: false).ConfigureAwait(false);
                continue;
            }

            // The online, accessible user databases are further narrowed by
            // context.IncludesDatabase.
            databases ??= (await Db.QueryAsync(
                context.Connection,
                DatabasesSql,
                r => r.String(0),
                context.CancellationToken).ConfigureAwait(false)).Where(context.IncludesDatabase).ToList();

            if (rule.DynamicsAx)
            {
                // Below major version 9 the AX set is empty, so every DynamicsAx rule gets the
                // not-relevant result.
                axDatabases ??= context.Instance.Version.Major >= 9
                    ? (await _ax.GetAsync(context).ConfigureAwait(false)).Databases.Select(d => d.Database)
                        .ToHashSet(StringComparer.OrdinalIgnoreCase)
                    : [];
                var axTargets = databases.Where(axDatabases.Contains).ToList();
                results[rule.Id] = axTargets.Count == 0
                    ? new([], null, false, false, "Ikke relevant: ingen af de overvågede databaser på instansen er genkendt som Dynamics AX.")
                    : await RunPerDatabaseAsync(context, rule, axTargets).ConfigureAwait(false);
            }
            else results[rule.Id] = await RunPerDatabaseAsync(context, rule, databases).ConfigureAwait(false);
            }
        }
        finally
        {
            // Running in finally puts the connection back in its original database even when a
            // rule throws something other than a DbException or is cancelled.
            await ExecuteAsync(context.Connection, "USE " + Db.Identifier(original), context.CancellationToken).ConfigureAwait(false);
        }

        return new(results);
    }

    /// <summary>
    /// Merges rows from all databases and skips failing ones. An error is reported only if every
    /// database failed. In that case the first three messages are joined, and the result is flagged
    /// permission-denied only when all failures were permission errors. With three databases and
    /// one failure, the rows from the other two are returned without an error. An empty list
    /// returns no rows and no error.
    /// </summary>
    private static async Task<CustomQueryResult> RunPerDatabaseAsync(
        CollectorContext context, CustomRuleDefinition rule, List<string> databases)
    {
        var rows = new List<IReadOnlyDictionary<string, string?>>();
        var errors = new List<string>();
        var denied = 0;
        var truncated = false;
        foreach (var database in databases)
        {
            var one = await RunAsync(context, rule, database, addDatabase: true).ConfigureAwait(false);
            if (one.Error is { } error)
            {
                errors.Add($"{database}: {error}");
                if (one.PermissionDenied) denied++;
                continue;
            }
            truncated |= one.Truncated;
            // Only the room left under MaxRowsPerRule is taken, and reaching the cap stops the
            // loop and marks the result truncated.
            rows.AddRange(one.Rows.Take(CustomRuleDefinition.MaxRowsPerRule - rows.Count));
            if (rows.Count >= CustomRuleDefinition.MaxRowsPerRule) { truncated = true; break; }
        }

        return errors.Count > 0 && errors.Count == databases.Count
            ? new([], string.Join("; ", errors.Take(3)), denied == errors.Count, false)
            : new(rows, null, false, truncated);
    }

    /// <summary>
    /// At most MaxRowsPerRule rows are kept, and truncated is set only when a further row actually
    /// exists. Only DbException is caught; other exceptions propagate to the caller.
    /// </summary>
    private static async Task<CustomQueryResult> RunAsync(
        CollectorContext context, CustomRuleDefinition rule, string database, bool addDatabase)
    {
        try
        {
            await using var command = context.Connection.CreateCommand();
            command.CommandText = BuildRuleSql(database, rule.Query);
            command.CommandTimeout = Db.CommandTimeoutSeconds;
            await using var reader = await command.ExecuteReaderAsync(context.CancellationToken).ConfigureAwait(false);

            var rows = new List<IReadOnlyDictionary<string, string?>>();
            var truncated = false;
            while (await reader.ReadAsync(context.CancellationToken).ConfigureAwait(false))
            {
                if (rows.Count == CustomRuleDefinition.MaxRowsPerRule) { truncated = true; break; }
                var row = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
                // The database column is set first, so a query column named database, in any case,
                // overwrites it, and with duplicate column names the later one wins.
                if (addDatabase) row["database"] = database;
                for (var i = 0; i < reader.FieldCount; i++)
                {
                    var name = reader.GetName(i);
                    // Unnamed columns are numbered from 1, so an unnamed third column becomes
                    // column3.
                    var column = name is { Length: > 0 } ? name : $"column{i + 1}";
                    row[column] = reader.IsDBNull(i) ? null : Text(reader.GetValue(i));
                }
                rows.Add(row);
            }
            return new(rows, null, false, truncated);
        }
        catch (DbException ex)
        {
            return new([], ex.Message, IsPermissionError(ex), false);
        }
    }

    /// <summary>
    /// Bytes become 0x-prefixed hex, dates use a fixed invariant format, booleans become 1 or 0,
    /// and everything else uses invariant culture.
    /// </summary>
    private static string Text(object value) => value switch
    {
        byte[] bytes => "0x" + Convert.ToHexString(bytes),
        DateTime date => date.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
        bool flag => flag ? "1" : "0",
        _ => Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty
    };

    private static readonly HashSet<int> PermissionErrors = [229, 230, 262, 297, 300, 916, 4060, 15247, 15151];

    /// <summary>
    /// Reads the provider's error number by reflection (<c>Number</c>, or <c>NativeError</c> of each entry
    /// in <c>Errors</c>) and checks it against the known permission errors.
    /// </summary>
    private static bool IsPermissionError(DbException ex)
    {
        // An int Number property decides on its own; the Errors collection is consulted only when
        // no such property exists.
        if (ex.GetType().GetProperty("Number")?.GetValue(ex) is int number)
            return PermissionErrors.Contains(number);
        if (ex.GetType().GetProperty("Errors")?.GetValue(ex) is System.Collections.IEnumerable errors)
            foreach (var error in errors)
                if (error.GetType().GetProperty("NativeError")?.GetValue(error) is int native
                    && PermissionErrors.Contains(native))
                    return true;
        return false;
    }

    private static async Task ExecuteAsync(
        System.Data.Common.DbConnection connection, string sql, CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }
}
