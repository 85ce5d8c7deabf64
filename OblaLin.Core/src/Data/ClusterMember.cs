namespace OblaLin.Core.Data;

/// <summary>A Windows Server Failover Cluster node as visible to SQL Server.</summary>
public sealed record ClusterMember(string Name, string Type, int State, string StateText, int? QuorumVotes)
{
    /// <summary>True when the node is reported as UP.</summary>
    public bool IsUp => this.State == 1;
}
