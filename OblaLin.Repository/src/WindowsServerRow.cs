using System.Text.Json;
using OblaLin.Core.Servers;

namespace OblaLin.Repository;

/// <summary>One row of <c>insight.WindowsServers</c>: a machine and what to watch on it.</summary>
public sealed record WindowsServerRow
{
    /// <summary>Identity of the server (0 for a SQL host being enriched in place).</summary>
    public int ServerId { get; init; }

    /// <summary>Friendly name.</summary>
    public string Name { get; init; } = string.Empty;

    /// <summary>Host that answers WMI, may be domain-qualified.</summary>
    public string Host { get; init; } = string.Empty;

    /// <summary>Role of the machine ("Database", "Application", "Web", "Other").</summary>
    public string Role { get; init; } = "Other";

    /// <summary>"Web" for a server added by hand, "SqlHost" for one derived from a connection.</summary>
    public string Source { get; init; } = "Web";

    /// <summary>True while polling is paused for this machine.</summary>
    public bool Paused { get; init; }

    /// <summary>The comma-separated watch list, as stored.</summary>
    public string? WatchedServices { get; init; }

    /// <summary>The comma-separated ignore list, as stored.</summary>
    public string? IgnoredServices { get; init; }

    /// <summary>When the row was created.</summary>
    public DateTime CreatedAt { get; init; }

    /// <summary>Who created it, "" if not recorded.</summary>
    public string CreatedBy { get; init; } = string.Empty;

    /// <summary>When the row was last edited.</summary>
    public DateTime UpdatedAt { get; init; }

    /// <summary>Who last edited it.</summary>
    public string UpdatedBy { get; init; } = string.Empty;

    /// <summary>When the row was removed from the estate, or null if it is still active.</summary>
    public DateTime? RemovedAt { get; init; }

    /// <summary>The last time the server answered, or null if it never has.</summary>
    public DateTime? LastContactAt { get; init; }

    /// <summary>The last time the server failed to answer, or null. A failure more recent
    /// than the last contact means the server is currently unreachable.</summary>
    public DateTime? LastErrorAt { get; init; }

    /// <summary>The last collection error message, null when the last attempt succeeded.</summary>
    public string? LastError { get; init; }

    /// <summary>WS-Management ("WinRM") for an endpoint reached that way, else null (WMI).</summary>
    public string? Protocol { get; init; }

    /// <summary>Caption of the operating system, eg "Microsoft Windows Server 2022 Standard".</summary>
    public string? OperatingSystem { get; init; }

    /// <summary>Version number of the operating system, eg "10.0.20348".</summary>
    public string? OsVersion { get; init; }

    /// <summary>The time the operating system last started, null when not yet collected.</summary>
    public DateTime? LastBootUpTime { get; init; }

    /// <summary>Physical memory of the machine, in MB; null when not yet collected.</summary>
    public double? TotalMemoryMb { get; init; }

    /// <summary>Number of logical processors on the machine; null when not yet collected.</summary>
    public int? LogicalProcessors { get; init; }

    /// <summary>The collection status of each area, serialised. Null when not yet collected.</summary>
    public string? AreasJson { get; init; }

    /// <summary>True when this machine hosts a SQL Server instance.</summary>
    public bool IsSqlHost => Source == "SqlHost";

    /// <summary>The watch list as a list.</summary>
    public IReadOnlyList<string> Watched => InsightRepository.ReadList(WatchedServices);

    /// <summary>The ignore list as a list.</summary>
    public IReadOnlyList<string> Ignored => InsightRepository.ReadList(IgnoredServices);

    /// <summary>The collection status of each area. Empty until a collection has run.</summary>
    public IReadOnlyList<ServerAreaStatus> Areas =>
        string.IsNullOrWhiteSpace(AreasJson)
            ? []
            : JsonSerializer.Deserialize<List<ServerAreaStatus>>(AreasJson, InsightRepository.Json) ?? [];

    /// <summary>True when the last attempt reached the server and the latest result wasn't a failure.</summary>
    public bool Reachable => LastContactAt is { } contact
                             && (LastErrorAt is null || LastErrorAt <= contact);

    /// <summary>This server as an identity for the collector.</summary>
    public ServerIdentity ToIdentity() => new(ServerId, Name, Host, Role)
    {
        WatchedServices = Watched,
        IgnoredServices = Ignored
    };
}
