/*
 * Carries a server, the current time, collected data and settings into server rules, plus an
 * overridable performance interval.
 */
using System;

using OblaLin.Core.Collection;
using OblaLin.Core.Servers;

namespace OblaLin.Rules.Servers;

public sealed record ServerRuleContext(ServerIdentity Server, DateTimeOffset Now, CollectedData Data, ServerRuleSettings Settings)
{
    public TimeSpan PerformanceInterval { get; init; } = ServerArea.DefaultInterval("performance");
}
