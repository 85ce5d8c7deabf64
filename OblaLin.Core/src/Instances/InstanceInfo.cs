namespace OblaLin.Core.Instances;

/// <summary>
/// What an instance is: its name, version, edition and how it's deployed. Probed once at connect
/// and shared by every capability decision and every rule that asks "is this supported here?".
/// </summary>
public sealed record InstanceInfo
{
    /// <summary>SERVERPROPERTY('ServerName') — instance as addressed, possibly with a named-instance suffix.</summary>
    public required string ServerName { get; init; }

    /// <summary>Full four-part version from SERVERPROPERTY('ProductVersion').</summary>
    public required SqlServerVersion Version { get; init; }

    /// <summary>SERVERPROPERTY('Edition') — the edition as the engine reports it.</summary>
    public required string Edition { get; init; }

    /// <summary>SERVERPROPERTY('EngineEdition') — which deployment model the engine says we are in.</summary>
    public required EngineEdition EngineEdition { get; init; }

    /// <summary>SERVERPROPERTY('ProductLevel') — RTM / ServicePack N / CTP / RC. Null on Azure SQL DB/MI.</summary>
    public string? ProductLevel { get; init; }

    /// <summary>SERVERPROPERTY('ProductUpdateLevel') — the cumulative update, e.g. "CU12", or "GDR". Null on Azure.</summary>
    public string? ProductUpdateLevel { get; init; }

    /// <summary>SERVERPROPERTY('IsClustered') — null when it couldn't be determined.</summary>
    public bool? IsClustered { get; init; }

    /// <summary>SERVERPROPERTY('IsHadrEnabled') — null when it couldn't be determined.</summary>
    public bool? IsHadrEnabled { get; init; }

    /// <summary>EngineEdition 8 — some DMVs, most notably XE file targets, behave differently here.</summary>
    public bool IsManagedInstance => EngineEdition == EngineEdition.AzureSqlManagedInstance;

    /// <summary>The release family. Azure SQL MI is resolved by EngineEdition rather than by version.</summary>
    public SqlServerRelease Release => IsManagedInstance
        ? SqlServerRelease.AzureSqlManagedInstance
        : Version.Release;
}
