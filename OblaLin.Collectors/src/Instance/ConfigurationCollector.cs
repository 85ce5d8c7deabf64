using OblaLin.Core.Data;

namespace OblaLin.Collectors.Instance;

/// <summary>
/// Server configuration options with their configured and currently-running values.
/// Collected every 15 minutes.
/// </summary>
public sealed class ConfigurationCollector : Collector<ConfigurationSnapshot>
{
    /// <summary>
    /// The value columns are sql_variant, so they are cast to bigint to read them as longs.
    /// </summary>
    internal const string Sql2005 = "SELECT name, CAST(value AS bigint), CAST(value_in_use AS bigint) FROM sys.configurations";

    // sys.configurations doesn't exist before 2005: read the same data from the option
    // names in spt_values joined to the configured and running system tables.
    internal const string Sql2000 =
        """
        SELECT v.name, CAST(c.value AS bigint), CAST(r.value AS bigint)
        FROM master.dbo.spt_values v
        JOIN master.dbo.sysconfigures c ON c.config = v.number
        JOIN master.dbo.syscurconfigs r ON r.config = v.number
        WHERE v.type = 'C'
        """;

    public override string Name => "configuration";

    public override TimeSpan DefaultInterval => TimeSpan.FromMinutes(15);

    protected override async Task<ConfigurationSnapshot?> CollectAsync(CollectorContext context, ConfigurationSnapshot? previous)
    {
        // Major version 9 is the first to have sys.configurations; older versions use the
        // spt_values join.
        var sql = context.Instance.Version.Major >= 9 ? Sql2005 : Sql2000;
        var options = await Db.QueryAsync(context.Connection, sql,
            r => new ConfigurationOption(r.String(0), r.Long(1), r.Long(2)), context.CancellationToken).ConfigureAwait(false);
        return new ConfigurationSnapshot { CapturedAt = context.Now, Options = options };
    }
}
