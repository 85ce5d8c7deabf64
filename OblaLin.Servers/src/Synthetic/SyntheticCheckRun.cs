using OblaLin.Core.SyntheticChecks;

namespace OblaLin.Servers.Synthetic;

/// <summary>
/// One run of a check: its kind (<see cref="SyntheticCheckKind"/>), settings, the time it may take,
/// and the opened password of a SQL login.
/// </summary>
public sealed record SyntheticCheckRun(string Kind, SyntheticCheckSettings Settings, TimeSpan Timeout, string? Password);
