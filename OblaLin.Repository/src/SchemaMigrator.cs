/*
 * Applies SQL scripts embedded in this assembly to a database in version order, recording each one
 * in insight.SchemaVersions so it runs only once. MigrateAsync opens one transaction and takes an
 * exclusive app lock on it. It then creates the insight schema and version table if they are
 * absent. Next it runs each unapplied script from Scripts, split into GO batches, and returns how
 * many scripts it applied. An exception before the commit leaves every change in the transaction
 * uncommitted.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Dapper;
using Microsoft.Data.SqlClient;

namespace OblaLin.Repository;

public static partial class SchemaMigrator
{
    public static async Task<int> MigrateAsync(string connectionString, CancellationToken cancellationToken = default)
    {
        await using var connection = new SqlConnection(connectionString);
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);

        await using var transaction = await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        // The lock belongs to the transaction, so a concurrent migrator waits up to 60000 ms, and
        // the lock is released at commit or rollback.
        await connection.ExecuteAsync("EXEC sys.sp_getapplock @Resource = N'OblaLin.SchemaMigration', @LockMode = N'Exclusive', @LockOwner = N'Transaction', @LockTimeout = 60000;", transaction: transaction).ConfigureAwait(false);
        await connection.ExecuteAsync("IF SCHEMA_ID(N'insight') IS NULL EXEC (N'CREATE SCHEMA insight AUTHORIZATION dbo;');" + "\nIF OBJECT_ID(N'insight.SchemaVersions') IS NULL" + "\n    CREATE TABLE insight.SchemaVersions (Version int NOT NULL PRIMARY KEY, Name nvarchar(200) NOT NULL, AppliedAt datetime2(0) NOT NULL);", transaction: transaction).ConfigureAwait(false);
        // These are the versions already recorded, and the loop below skips any script whose
        // version is in this set.
        var applied = (await connection.QueryAsync<int>("SELECT Version FROM insight.SchemaVersions", transaction: transaction).ConfigureAwait(false)).ToHashSet();

        var count = 0;
        foreach (var (version, name, sql) in Scripts().Where(s => !applied.Contains(s.Version)))
        {
            foreach (var batch in SplitBatches(sql))
            {
                // Each batch may run for up to 600 seconds.
                await connection.ExecuteAsync(batch, transaction: transaction, commandTimeout: 600).ConfigureAwait(false);
            }

            await connection.ExecuteAsync(
                    "INSERT insight.SchemaVersions (Version, Name, AppliedAt) VALUES (@version, @name, SYSUTCDATETIME());",
                    new { version, name },
                    transaction)
                .ConfigureAwait(false);
            count++;
        }

        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return count;
    }

    public static IReadOnlyList<(int Version, string Name, string Sql)> Scripts()
    {
        var assembly = typeof(SchemaMigrator).Assembly;
        // Only resources ending in a four-digit version, an underscore, a name and .sql count. For
        // example, a resource ending .0003_AddFindings.sql yields version 3 and name AddFindings.
        var entries = from resource in assembly.GetManifestResourceNames()
                      let match = ScriptName().Match(resource)
                      where match.Success
                      select (
                          Version: int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture),
                          Name: match.Groups[2].Value,
                          Sql: Read(assembly, resource));

        // Sorting by version makes scripts apply in ascending order, whatever order the resources
        // were listed in.
        return entries.OrderBy(e => e.Version).ToList();
    }

    private static string Read(System.Reflection.Assembly assembly, string resource)
    {
        using var stream = assembly.GetManifestResourceStream(resource)!;
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// GO must stand alone on its line, in any case, with only whitespace around it; blank pieces
    /// are dropped.
    /// </summary>
    private static IEnumerable<string> SplitBatches(string sql) =>
        GoSeparator().Split(sql).Where(b => !string.IsNullOrWhiteSpace(b));

    [GeneratedRegex(@"\.(\d{4})_([A-Za-z0-9_]+)\.sql$")]
    private static partial Regex ScriptName();

    [GeneratedRegex(@"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase)]
    private static partial Regex GoSeparator();
}
