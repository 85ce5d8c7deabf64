using OblaLin.Rules.Servers;
using OblaLin.Servers;

namespace OblaLin.Agent.Servers;

/// <summary>Overvågning af Windows-servere (<c>OblaLin:Servers</c>) og reglernes grænser for dem.</summary>
public sealed class ServerOptions : ServerRuleSettings
{
    public bool Enabled { get; set; } = true;

    public int MaxParallelServers { get; set; } = 4;

    /// <summary>Overvåg også værterne bag de overvågede SQL Server-instanser.</summary>
    public bool IncludeSqlHosts { get; set; }

    public int SampleDays { get; set; } = 14;

    public int DiskHistoryDays { get; set; } = 35;

    public int EventDays { get; set; } = 90;

    /// <summary>Forbindelsen til serverne (WS-Man, DCOM).</summary>
    public ServerConnectionOptions Connection { get; set; } = new();
}
