namespace OblaLin.Core.Instances;

/// <summary>
/// The release families of SQL Server that SQL-INSIGHT can meaningfully distinguish. Release is coarser than
/// <see cref="SqlServerVersion"/> by design: most rules don't care about the patch level, only about
/// what the major version enables — and most of those are additive ("since 2016", ...) rather than
/// exclusive.
/// </summary>
public enum SqlServerRelease
{
    /// <summary>A version outside the supported range (older than 2000 or newer than 2025).</summary>
    Unknown = 0,

    /// <summary>
    /// Values equal the major version number, except where two families share a major or where the
    /// family isn't version-based.
    /// </summary>
    SqlServer2000 = 8,
    SqlServer2005 = 9,
    SqlServer2008 = 10,

    /// <summary>10.50.0.0 — the Microsoft-marketed name for what is otherwise major version 10.</summary>
    SqlServer2008R2 = 51,
    SqlServer2012 = 11,
    SqlServer2014 = 12,
    SqlServer2016 = 13,
    SqlServer2017 = 14,
    SqlServer2019 = 15,
    SqlServer2022 = 16,
    SqlServer2025 = 17,

    /// <summary>
    /// Azure SQL Managed Instance, identified by <c>EngineEdition = 8</c> rather than by version —
    /// MI tracks a current engine build that doesn't map to any of the boxed releases, and its
    /// feature surface (Query Store on by default, XE session DDL, etc.) differs from every one of
    /// them.
    /// </summary>
    AzureSqlManagedInstance = 2022_5
}

/// <summary>Human-readable labels for <see cref="SqlServerRelease"/>, kept out of the enum itself.</summary>
public static class SqlServerReleaseExtensions
{
    /// <summary>English display name (also used in the report header), e.g. "SQL Server 2019".</summary>
    public static string DisplayName(this SqlServerRelease release) => release switch
    {
        SqlServerRelease.SqlServer2000 => "SQL Server 2000",
        SqlServerRelease.SqlServer2005 => "SQL Server 2005",
        SqlServerRelease.SqlServer2008 => "SQL Server 2008",
        SqlServerRelease.SqlServer2008R2 => "SQL Server 2008 R2",
        SqlServerRelease.SqlServer2012 => "SQL Server 2012",
        SqlServerRelease.SqlServer2014 => "SQL Server 2014",
        SqlServerRelease.SqlServer2016 => "SQL Server 2016",
        SqlServerRelease.SqlServer2017 => "SQL Server 2017",
        SqlServerRelease.SqlServer2019 => "SQL Server 2019",
        SqlServerRelease.SqlServer2022 => "SQL Server 2022",
        SqlServerRelease.SqlServer2025 => "SQL Server 2025",
        SqlServerRelease.AzureSqlManagedInstance => "Azure SQL Managed Instance",
        _ => "Ukendt SQL Server-version"
    };
}
