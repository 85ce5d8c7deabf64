using System.Data.Common;
using OblaLin.Core.Configuration;
using OblaLin.Core.DynamicsAx;
using OblaLin.Core.Instances;

namespace OblaLin.Collectors.Discovery;

/// <summary>
/// Finds the databases on an instance and asks Dynamics AX's own metadata table, in every one of them,
/// which AX/D365 database (if any) it is and which version. Detection is metadata, not a name convention:
/// databases are named however their owner likes, and renamed AX databases were common.
///
/// It runs one short query in each database, on the same connection the test already has open. Databases
/// that are offline, unreadable or uncontactable are left out rather than failing the whole test: this is
/// a helpful answer to "which AX databases do you want to watch", not something to block that question on.
/// </summary>
public static class DatabaseDiscovery
{
    /// <summary>
    /// Columns are read by position in DiscoverAsync, so this query and Databases2000Sql must keep
    /// the same nine columns in the same order. size counts 8 KB pages, so SUM / 128 gives MB:
    /// 25600 pages is 200 MB.
    /// </summary>
    internal const string Databases2005Sql = """
        SELECT d.name, d.database_id, d.state_desc, d.recovery_model_desc, d.compatibility_level, d.is_read_only,
               CASE WHEN d.source_database_id IS NULL THEN 0 ELSE 1 END,
               HAS_DBACCESS(d.name),
               (SELECT SUM(CAST(f.size AS bigint)) / 128 FROM sys.master_files f WHERE f.database_id = d.database_id)
        FROM sys.databases d
        ORDER BY d.name
        """;

    /// <summary>
    /// SQL Server 2000 has no source database, so column 6 is always 0 and IsSnapshot is never true
    /// there.
    /// </summary>
    internal const string Databases2000Sql = """
        SELECT d.name, d.dbid,
               CAST(DATABASEPROPERTYEX(d.name, 'Status') AS nvarchar(60)),
               CAST(DATABASEPROPERTYEX(d.name, 'Recovery') AS nvarchar(60)),
               d.cmptlevel,
               CASE WHEN DATABASEPROPERTYEX(d.name, 'Updateability') = 'READ_ONLY' THEN 1 ELSE 0 END,
               0,
               HAS_DBACCESS(d.name),
               (SELECT SUM(CAST(f.size AS bigint)) / 128 FROM master.dbo.sysaltfiles f WHERE f.dbid = d.dbid)
        FROM master.dbo.sysdatabases d
        ORDER BY d.name
        """;

    /// <summary>The AX detection query run inside one database, with the isolation its column holds needs on this instance.</summary>
    public static string DynamicsAxSql(string database, SqlServerVersion version)
    {
        // Only database is checked for null here; version is a value passed straight on.
        ArgumentNullException.ThrowIfNull(database);

        // SQL Server 2000 has no catalog views, so it gets its own detection query.
        if (version.Major < 9) return AxDetection.MetadataSql2000(database);

        // On 2005 and newer the table is guarded against dirty reads on purpose
        // (DataAreasMetadataAPI), so a READ UNCOMMITTED session skips its rows and
        // OblaLin never sees any of them.
        return AxSql.InDatabase(database, AxDetection.MetadataSql, AxReadIsolation.ReadCommitted);
    }

    /// <summary>
    /// Returns every database on the instance, with the AX flag set only on those whose metadata
    /// was recognised. All queries share the caller's open connection, so they run one after
    /// another, never in parallel.
    /// </summary>
    public static async Task<List<DiscoveredDatabase>> DiscoverAsync(DbConnection connection, InstanceInfo instance, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(instance);

        var databases = await Db.QueryAsync(connection,
                instance.Version.Major >= 9 ? Databases2005Sql : Databases2000Sql,
                r => new DiscoveredDatabase
                {
                    Name = r.String(0),
                    DatabaseId = r.Int(1),
                    State = r.NullableString(2) ?? "UNKNOWN",
                    RecoveryModel = r.NullableString(3),
                    CompatibilityLevel = r.NullableInt(4),
                    IsReadOnly = r.Bool(5),
                    IsSnapshot = r.Bool(6),
                    HasAccess = r.Bool(7),
                    SizeMb = r.NullableLong(8),
                    IsSystem = DatabaseSelection.IsSystemDatabase(r.String(0)),
                }, cancellationToken).ConfigureAwait(false);

        // Every name, including system and skipped databases, is passed to recognition, so it can
        // relate one database to the others on the instance.
        var names = databases.Select(d => d.Name).ToList();

        for (var i = 0; i < databases.Count; i++)
        {
            var database = databases[i];
            // System databases, databases the login cannot use and any state other than ONLINE
            // (RESTORING, OFFLINE, and "UNKNOWN" when the state was null) are not queried.
            if (database.IsSystem || !database.HasAccess || database.State != "ONLINE") continue;

            try
            {
                // The short timeout keeps one slow database from holding up the whole list. Null
                // columns become "?" or 0 so a half-filled metadata row still reaches recognition.
                var rows = await Db.QueryAsync(connection,
                        DynamicsAxSql(database.Name, instance.Version),
                        r => new AxDetectionRow(r.String(0), r.String(1), r.String(2), r.NullableString(3) ?? "?",
                            r.NullableInt(4) ?? 0, r.NullableInt(5) ?? 0, r.Bool(6), r.NullableString(7)),
                        timeoutSeconds: AxSql.CommandTimeoutSeconds, cancellationToken: cancellationToken).ConfigureAwait(false);

                var answer = AxDetection.Recognise(database.Name, rows, names);
                // Records are replaced with a copy, so the list keeps its ORDER BY name order and
                // its size.
                if (answer is not null) databases[i] = database with { IsDynamicsAx = true, DynamicsAxVersion = AxVersions.ShortText(answer.Version) };
            }
            catch (DbException)
            {
                // No AX metadata view for this database, or it cannot be read. Not an AX database as far as the test can tell.
            }
        }

        return databases;
    }
}
