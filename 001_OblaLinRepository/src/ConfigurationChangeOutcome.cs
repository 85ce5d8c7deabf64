using OblaLin.Core.EngineEdition;
using OblaLin.Rules.Configuration;
using OblaLin.Rules.Models;

namespace OblaLin.Repository;

/// <summary>
/// Result of a configuration change request; FromConfigFile marks a setting the web side may not
/// change.
/// </summary>
public enum ConfigurationChangeOutcome
{
    Changed,
    NotFound,
    FromConfigFile,
}
