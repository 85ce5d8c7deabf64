namespace OblaLin.Repository;

/// <summary>
/// Result of a configuration change request; FromConfigFile marks a setting the web side may not
/// change, NotAllowed a row the agent owns (a SQL Server host).
/// </summary>
public enum ConfigurationChangeOutcome
{
    Changed,
    NotFound,
    FromConfigFile,
    NotAllowed,
}
