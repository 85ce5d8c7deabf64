namespace OblaLin.Core.CustomRules;

/// <summary>Hvor en tilpasset regels SQL kører fra.</summary>
public enum CustomRuleScope
{
    /// <summary>Kører én gang pr. instans.</summary>
    Server,
    /// <summary>Kører i den enkelte database.</summary>
    Database,
}
