namespace OblaLin.Agent.CustomRules;

/// <summary>Egne regler (<c>OblaLin:CustomRules</c>): JSON-filer med LOCAL-regler.</summary>
public sealed class CustomRuleOptions
{
    /// <summary>Mappen med regelfilerne (*.json); null er mappen <c>rules</c> i agentens datamappe.</summary>
    public string? Directory { get; set; }

    /// <summary>Hvor ofte mappen og regelpakkens community-regler læses igen.</summary>
    public TimeSpan RefreshInterval { get; set; } = TimeSpan.FromMinutes(1);
}
