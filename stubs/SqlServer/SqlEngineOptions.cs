// Stand-in for SQL Server: the settings of the instance the engine plays: the version it reports and what it says of itself.
namespace SqlServerStandIn;

/// <summary>Who the stand-in says it is. The version decides the columns of the system views that changed between
/// releases, so a client takes the branch it would take against that release.</summary>
public sealed record SqlEngineOptions
{
    /// <summary>SERVERPROPERTY('ProductVersion'), four parts: 10.50.6000.34 is 2008 R2 SP3, 13.0.5026.0 2016 SP2.</summary>
    public string Version { get; init; } = "16.0.4135.4";

    /// <summary>SERVERPROPERTY('ProductLevel'): RTM, SP1, SP2 ...</summary>
    public string ProductLevel { get; init; } = "RTM";

    /// <summary>SERVERPROPERTY('ProductUpdateLevel'), such as CU14; null where the release has none.</summary>
    public string? ProductUpdateLevel { get; init; }

    public string Edition { get; init; } = "Developer Edition (64-bit)";

    /// <summary>SERVERPROPERTY('EngineEdition'): 2 Standard, 3 Enterprise/Developer, 4 Express, 8 Managed Instance.</summary>
    public int EngineEdition { get; init; } = 3;

    /// <summary>@@SERVERNAME and SERVERPROPERTY('ServerName'/'MachineName').</summary>
    public string ServerName { get; init; } = Environment.MachineName;

    /// <summary>Whether the logins that connect are members of sysadmin. A login that is not has every permission but the
    /// ones a DENY statement takes away, and no server role unless a script adds it to sys.server_role_members.</summary>
    public bool Sysadmin { get; init; } = true;

    /// <summary>SERVERPROPERTY('IsHadrEnabled') from SQL Server 2012 on.</summary>
    public bool HadrEnabled { get; init; }

    /// <summary>The folder of the database files (SERVERPROPERTY('InstanceDefaultDataPath') and the log path).</summary>
    public string DataPath { get; init; } = OperatingSystem.IsWindows() ? @"C:\Program Files\Microsoft SQL Server\MSSQL\DATA\" : "/var/opt/mssql/data/";
}
