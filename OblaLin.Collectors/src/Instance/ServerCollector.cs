/*
 * Reads the instance's last start time and the size of its host, choosing the query by server
 * version. Versions below 9 go through CollectSql2000Async, which combines Db.StartTimeAsync with
 * the name/value rows from xp_msver. Later versions run a single query that BuildSql assembles
 * against sys.dm_os_sys_info, whose columns vary by version, and the collection fails if that
 * query returns no row.
 */
using OblaLin.Core.Data;
using OblaLin.Core.Instances;

namespace OblaLin.Collectors.Instance;

/// <summary>
///     Serverens seneste start og værtens størrelse: logiske CPU'er, synlige schedulers, NUMA-noder,
///     fysisk hukommelse og virtualiseringstype fra <c>sys.dm_os_sys_info</c>. SQL Server 2000 læser i
///     stedet starttiden via <c>Db.StartTimeAsync</c> og CPU-antal og hukommelse fra <c>xp_msver</c>.
/// </summary>
public sealed class ServerCollector : Collector<ServerSnapshot>
{
    internal const string Sql2000 = "EXEC master.dbo.xp_msver";

    public override string Name => "server";
    public override TimeSpan DefaultInterval => TimeSpan.FromMinutes(15);

    protected override async Task<ServerSnapshot> CollectAsync(CollectorContext context, ServerSnapshot? previous)
    {
        var version = context.Instance.Version;
        var ct = context.CancellationToken;

        if (version.Major < 9)
        {
            return await CollectSql2000Async(context);
        }

        // NUMA node count is read only from version 10 on. For version 9 the column is still
        // queried, but the value is left null.
        ServerSnapshot? snapshot = await Db.QuerySingleAsync(context.Connection, BuildSql(version), r => new ServerSnapshot
        {
            CapturedAt = context.Now,
            SqlServerStartTime = r.DateTime(0),
            LogicalCpuCount = r.Int(1),
            VisibleOnlineSchedulers = r.Int(2),
            NumaNodeCount = version.Major < 10 ? null : r.Int(3),
            PhysicalMemoryMb = r.Long(4),
            VirtualMachineType = r.NullableString(5)
        }, ct);
        return snapshot ?? throw new InvalidOperationException("sys.dm_os_sys_info returned no rows.");
    }

    internal static string BuildSql(SqlServerVersion version)
    {
        // Version 11 and later expose memory in kilobytes and earlier versions in bytes. Both
        // expressions yield megabytes, e.g. 16777216 KB / 1024 = 16384 MB.
        string memory = version.Major >= 11 ? "physical_memory_kb / 1024" : "physical_memory_in_bytes / 1048576";
        // The virtual machine type column exists only from build 10.50.2500. Older builds select a
        // typed NULL, so the reader finds the same column count and positions.
        string vmType = version >= new SqlServerVersion(10, 50, 2500, 0)
            ? "virtual_machine_type_desc"
            : "CAST(NULL AS nvarchar(60))";
        return $"SELECT\n" +
               $"    {Db.StartTimeExpression(version)},\n" +
               $"    cpu_count,\n" +
               $"    (SELECT COUNT(*) FROM sys.dm_os_schedulers WHERE status = N'VISIBLE ONLINE'),\n" +
               $"    (SELECT COUNT(DISTINCT parent_node_id) FROM sys.dm_os_schedulers WHERE status = N'VISIBLE ONLINE'),\n" +
               $"    {memory},\n" +
               $"    {vmType}\n" +
               "FROM sys.dm_os_sys_info";
    }

    private static async Task<ServerSnapshot> CollectSql2000Async(CollectorContext context)
    {
        var ct = context.CancellationToken;
        DateTime startTime = await Db.StartTimeAsync(context.Connection, context.Instance.Version, ct);
        var msver = await Db.QueryAsync(context.Connection, Sql2000,
            r => (r.String(1), r.NullableLong(2)), ct);

        // FirstOrDefault on a tuple list yields a default tuple when no name matches, so a missing
        // entry gives null rather than an exception.
        long? Value(string name) => msver.FirstOrDefault(m => string.Equals(m.Item1, name, StringComparison.OrdinalIgnoreCase)).Item2;
        return new ServerSnapshot
        {
            CapturedAt = context.Now,
            SqlServerStartTime = startTime,
            LogicalCpuCount = (int)(Value("ProcessorCount") ?? 0),
            PhysicalMemoryMb = Value("PhysicalMemory")
        };
    }
}
