namespace OblaLin.Core.Configuration;

/// <summary>What an agent found when it looked for SQL Server instances on its host.</summary>
public sealed record InstanceDiscoveryResult
{
    /// <summary>The host that was looked at.</summary>
    public string Host { get; init; } = string.Empty;

    /// <summary>The instances found there.</summary>
    public IReadOnlyList<DiscoveredInstance> Instances { get; init; } = [];

    /// <summary>Why something that looked like an instance could not be included (stopped, no network, …).</summary>
    public IReadOnlyList<string> Notes { get; init; } = [];
}
