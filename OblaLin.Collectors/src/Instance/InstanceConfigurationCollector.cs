/*
 * Reads server configuration: product properties, tempdb files, services with instant file
 * initialization and memory model, configuration options and global trace flags. Queries run one
 * after another on the context's connection, and each optional part is added to an immutable
 * snapshot with a with-expression. Version checks choose or skip queries for older servers, and
 * the ServerServices capability gates the service queries. The finished snapshot, options and
 * flags are turned into a configuration fingerprint. Comparing it with the previous snapshot's
 * items yields new changes, and a window of recent changes is kept across runs.
 */
using System.Globalization;
using OblaLin.Core.Data;
using OblaLin.Core.Instances;

namespace OblaLin.Collectors.Instance;

/// <summary>
/// Hvordan serveren er konfigureret: audit-kandidaterne samt konfigurationens fingeraftryk
/// og ændringshistorik. Berører ikke brugerdata.
/// </summary>
public sealed class InstanceConfigurationCollector : Collector<InstanceConfigurationSnapshot>
{
    /// <summary>
    /// All properties are cast to nvarchar so they read as nullable strings; a property the server
    /// does not know comes back as NULL.
    /// </summary>
    internal const string PropertiesSql =
        """
        SELECT CAST(SERVERPROPERTY('ProductVersion') AS nvarchar(128)), CAST(SERVERPROPERTY('ProductLevel') AS nvarchar(128)),
               CAST(SERVERPROPERTY('Edition') AS nvarchar(128)), CAST(SERVERPROPERTY('Collation') AS nvarchar(128)),
               CAST(SERVERPROPERTY('InstanceDefaultDataPath') AS nvarchar(260)), CAST(SERVERPROPERTY('InstanceDefaultLogPath') AS nvarchar(260))
        """;

    /// <summary>
    /// COL_LENGTH returns NULL for a missing column, so each value tells whether that optional
    /// column exists on this server.
    /// </summary>
    internal const string ColumnsSql =
        "SELECT COL_LENGTH('sys.dm_server_services', 'instant_file_initialization_enabled'), COL_LENGTH('sys.dm_os_sys_info', 'sql_memory_model_desc')";

    /// <summary>
    /// database_id 2 is tempdb; size is stored in 8 KB pages, so dividing by 128 gives whole
    /// megabytes, e.g. 65536 pages is 512 MB.
    /// </summary>
    internal const string TempdbSql =
        """
        SELECT name, type_desc, CAST(size AS bigint) / 128, growth, is_percent_growth, max_size
        FROM sys.master_files WHERE database_id = 2 ORDER BY file_id
        """;

    internal const string MemoryModelSql = "SELECT sql_memory_model_desc FROM sys.dm_os_sys_info";

    /// <summary>
    /// IFI læses med felttest og ikke direkte: kolonnen findes først i SQL 2016 SP1.
    /// </summary>
    internal static string BuildServicesSql(bool instantFileInitialization)
    {
        // When the column is absent a typed NULL keeps five columns, so the reader's column 4
        // always exists and becomes null through YesNo.
        var ifiColumn = instantFileInitialization ? "instant_file_initialization_enabled" : "CAST(NULL AS nvarchar(1))";
        return $"SELECT servicename, service_account, startup_type_desc, status_desc, {ifiColumn} FROM sys.dm_server_services";
    }

    public override string Name => "instance-config";

    public override TimeSpan DefaultInterval => TimeSpan.FromMinutes(15);

    protected override async Task<InstanceConfigurationSnapshot> CollectAsync(CollectorContext context, InstanceConfigurationSnapshot? previous)
    {
        {
            var cancellationToken = context.CancellationToken;
            var connection = context.Connection;

            // FirstOrDefault on a value tuple yields a tuple of nulls if no row comes back, so the
            // property reads below do not throw.
            var properties = (await Db.QueryAsync(
                connection,
                PropertiesSql,
                r => (ProductVersion: r.NullableString(0), ProductLevel: r.NullableString(1), Edition: r.NullableString(2), Collation: r.NullableString(3), DefaultDataPath: r.NullableString(4), DefaultLogPath: r.NullableString(5)),
                cancellationToken).ConfigureAwait(false)).FirstOrDefault();
            var snapshot = new InstanceConfigurationSnapshot
            {
                CapturedAt = context.Now,
                ProductVersion = properties.ProductVersion,
                ProductLevel = properties.ProductLevel,
                Edition = properties.Edition,
                Collation = properties.Collation,
                DefaultDataPath = properties.DefaultDataPath,
                DefaultLogPath = properties.DefaultLogPath,
            };

            // sys.master_files is only queried on major version 9 or later; older servers get a
            // snapshot without tempdb files.
            if (context.Instance.Version.Major >= 9)
            {
                var tempdb = await Db.QueryAsync(
                    connection,
                    TempdbSql,
                    r =>
                    {
                        return new TempdbFile(r.String(0), r.String(1), r.Long(2), Growth(r.Long(3), r.Bool(4)), MaxSize(r.Long(5)));
                    },
                    cancellationToken).ConfigureAwait(false);
                snapshot = snapshot with { TempdbFiles = tempdb };
            }

            IReadOnlyList<int> flags;

            if (context.Capabilities.Has(Capability.ServerServices))
            {
                // Column presence is checked first because a query naming a missing column would
                // fail outright.
                var columns = (await Db.QueryAsync(
                    connection,
                    ColumnsSql,
                    r => (InstantFileInitialization: r.NullableInt(0) is not null, MemoryModel: r.NullableInt(1) is not null),
                    cancellationToken).ConfigureAwait(false)).FirstOrDefault();

                var services = await Db.QueryAsync(
                    connection,
                    BuildServicesSql(columns.InstantFileInitialization),
                    r =>
                    {
                        return new ServiceInfo(r.String(0), r.NullableString(1), r.NullableString(2), r.NullableString(3), InstantFileInitialization: YesNo(r.NullableString(4)));
                    },
                    cancellationToken).ConfigureAwait(false);
                var memoryModel = columns.MemoryModel
                    ? (await Db.QueryAsync(connection, MemoryModelSql, r => r.NullableString(0), cancellationToken).ConfigureAwait(false)).FirstOrDefault()
                    : null;

                snapshot = snapshot with
                {
                    Services = services,
                    ServicesAvailable = true,
                    InstantFileInitialization = services.FirstOrDefault(s => s.Name.StartsWith("SQL Server (", StringComparison.OrdinalIgnoreCase))?.InstantFileInitialization,
                    MemoryModel = memoryModel,
                };
            }

            var options = await Db.QueryAsync(
                connection,
                // sys.configurations findes fra SQL Server 2005; ældre versioner læses fra sysconfigures/syscurconfigs.
                context.Instance.Version.Major >= 9
                    ? "SELECT name, CAST(value AS bigint), CAST(value_in_use AS bigint) FROM sys.configurations"
                    : """
                      SELECT v.name, CAST(c.value AS bigint), CAST(r.value AS bigint)
                      FROM master.dbo.spt_values v
                      JOIN master.dbo.sysconfigures c ON c.config = v.number
                      JOIN master.dbo.syscurconfigs r ON r.config = v.number
                      WHERE v.type = 'C'
                      """,
                r => new ConfigurationOption(r.String(0), r.Long(1), r.Long(2)),
                cancellationToken).ConfigureAwait(false);
            // The snapshot must already hold tempdb and service data here, since the fingerprint
            // is built from the snapshot together with the options and flags.
            flags = await TraceFlagCollector.ReadGlobalFlagsAsync(connection, cancellationToken).ConfigureAwait(false);

            var items = ConfigurationFingerprint.Items(snapshot, options, flags);
            // A first run has no earlier items to compare, so it reports no changes.
            var changes = previous is null
                ? Array.Empty<ConfigurationChange>()
                : ConfigurationFingerprint.Diff(previous.Items, items, context.Now);
            // Earlier changes stay only while younger than RecentWindow, measured from this run's
            // time, and the new changes are appended after them.
            var recent = (previous?.RecentChanges ?? Array.Empty<ConfigurationChange>())
                .Where(c => context.Now - c.DetectedAt < ConfigurationFingerprint.RecentWindow)
                .Concat(changes)
                .ToList();

            return snapshot with
            {
                Items = items,
                Changes = changes,
                RecentChanges = recent,
            };
        }
    }


    /// <summary>
    /// growth is a percentage when the flag is set and otherwise a page count, e.g. 8192 pages
    /// gives "64 MB"; zero means no autogrowth.
    /// </summary>
    private static string Growth(long growth, bool percent)
    {
        if (growth == 0)
        {
            return "ingen";
        }

        return percent
            ? $"{growth} %"
            : (growth / 128).ToString(CultureInfo.InvariantCulture) + " MB";
    }

    /// <summary>
    /// -1 and 268435456 both show as unlimited; any other page count is converted to whole MB.
    /// </summary>
    private static string MaxSize(long maxSize) =>
        maxSize is -1 or 268435456
            ? "ubegrænset"
            : (maxSize / 128).ToString(CultureInfo.InvariantCulture) + " MB";

    /// <summary>
    /// Only single-letter Y/N values in either case are recognised; anything else, including null,
    /// gives null.
    /// </summary>
    private static bool? YesNo(string? value) => value switch
    {
        "Y" or "y" => true,
        "N" or "n" => false,
        _ => null,
    };
}
