using System.Data.Common;
using OblaLin.Core.Instances;

namespace OblaLin.Collectors;

/// <summary>
/// Who the instance is, read from SERVERPROPERTY on an open connection at the start of each full
/// cycle: the version every collector branches on and the capabilities are derived from.
/// </summary>
public static class InstanceProbe
{
    /// <summary>
    /// One row on every release; a property the release does not know (ProductUpdateLevel,
    /// IsHadrEnabled before 2012) comes back NULL.
    /// </summary>
    internal const string Sql = """
        SELECT CAST(SERVERPROPERTY('ServerName') AS nvarchar(128)),
               CAST(SERVERPROPERTY('ProductVersion') AS nvarchar(128)),
               CAST(SERVERPROPERTY('Edition') AS nvarchar(128)),
               CAST(SERVERPROPERTY('EngineEdition') AS int),
               CAST(SERVERPROPERTY('ProductLevel') AS nvarchar(128)),
               CAST(SERVERPROPERTY('ProductUpdateLevel') AS nvarchar(128)),
               CAST(SERVERPROPERTY('IsClustered') AS int),
               CAST(SERVERPROPERTY('IsHadrEnabled') AS int)
        """;

    public static async Task<InstanceInfo> DetectAsync(DbConnection connection, CancellationToken cancellationToken)
        => (await Db.QueryAsync(connection, Sql, r => new InstanceInfo
        {
            ServerName = r.String(0),
            Version = SqlServerVersion.Parse(r.String(1)),
            Edition = r.String(2),
            EngineEdition = (EngineEdition)r.Int(3),
            ProductLevel = r.NullableString(4),
            ProductUpdateLevel = r.NullableString(5),
            IsClustered = r.IsNull(6) ? null : r.Bool(6),
            IsHadrEnabled = r.IsNull(7) ? null : r.Bool(7),
        }, cancellationToken).ConfigureAwait(false))[0];
}
