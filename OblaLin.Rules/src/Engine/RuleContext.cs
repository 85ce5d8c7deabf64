using OblaLin.Core.Collection;
using OblaLin.Core.Instances;

namespace OblaLin.Rules.Engine;

/// <summary>
/// Det en regel evaluerer imod. <see cref="Now"/> overleveres udefra for at holde reglerne
/// deterministiske, så tidsafhængige regler kan testes reproducerbart.
/// </summary>
public sealed record RuleContext(
    InstanceInfo Instance,
    InstanceCapabilities Capabilities,
    DateTimeOffset Now,
    CollectedData Data)
{
    /// <summary>Kontekst uden indsamlede data (tom <see cref="CollectedData"/>).</summary>
    public RuleContext(InstanceInfo instance, InstanceCapabilities capabilities, DateTimeOffset now)
        : this(instance, capabilities, now, new CollectedData())
    {
    }
}
