using OblaLin.Core.Configuration;

namespace OblaLin.Agent.Configuration;

/// <summary>
/// One monitored instance as the agent resolves it for a collection cycle,
/// whether it came from the configuration file or from
/// insight.ConfiguredInstances.
/// </summary>
/// <param name="Id">The configured-instance id, or 0 for a file instance the repository has not stored yet.</param>
/// <param name="Instance">The instance to connect to.</param>
/// <param name="FromConfigFile">Whether the connection settings come from the configuration file.</param>
/// <param name="Paused">Whether collection is paused for this instance.</param>
/// <param name="Databases">The databases selected for collection.</param>
/// <param name="Fingerprint">A hash of the configuration that affects analysis.</param>
/// <param name="CredentialError">Why the stored password cannot be used; null when it is usable.</param>
public sealed record EffectiveInstance(int Id, MonitoredInstance Instance, bool FromConfigFile, bool Paused, DatabaseSelection Databases, string Fingerprint, string? CredentialError = null);
