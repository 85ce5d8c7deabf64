namespace OblaLin.Repository;

/// <summary>
/// The public key an agent publishes, so the web app can seal passwords only that agent can open,
/// and where the agent runs.
/// </summary>
public sealed record AgentKeyRow
{
    public string KeyId { get; init; } = string.Empty;
    public byte[] PublicKey { get; init; } = [];
    public string MachineName { get; init; } = string.Empty;
    public string ServiceAccount { get; init; } = string.Empty;
    public string? Domain { get; init; }
    /// <summary>UTC; kept from the first time the key was published.</summary>
    public DateTime CreatedAt { get; init; }
    /// <summary>UTC; the agent's latest check-in with this key.</summary>
    public DateTime LastSeenAt { get; init; }
}
