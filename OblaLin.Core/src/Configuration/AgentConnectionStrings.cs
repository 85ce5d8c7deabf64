namespace OblaLin.Core.Configuration;

/// <summary>
/// De værdier for godkendelse og kryptering, som en konfigureret instans gemmes med, og som
/// agenten læser som navne på sine forbindelsestilstande.
/// </summary>
public static class AgentConnectionStrings
{
    /// <summary>Agentens egen Windows-identitet (tjenestekontoen).</summary>
    public const string Windows = "Windows";

    public const string SqlLogin = "SqlLogin";

    public const string Mandatory = "Mandatory";

    public const string Optional = "Optional";
}
