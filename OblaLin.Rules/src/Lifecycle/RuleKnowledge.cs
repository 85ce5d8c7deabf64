using System;

namespace OblaLin.Rules.Lifecycle;

/// <summary>
/// Programmets gældende videns-pakke, som kan udskiftes mens programmet kører; regler som f.eks.
/// <c>PatchLevelRule</c> læser den pr. kørsel.
/// </summary>
public sealed class RuleKnowledge
{
    /// <summary>
    /// Volatile ensures a pack set by Replace on one thread is seen by readers on other threads.
    /// Packs are swapped as a whole reference and are never modified in place.
    /// </summary>
    private volatile RulePack _current;

    public RuleKnowledge(RulePack pack) => _current = pack ?? throw new ArgumentNullException(nameof(pack));

    /// <summary>Gældende regelpakke.</summary>
    public RulePack Current => _current;

    /// <summary>Videns-pakken der følger med programmet.</summary>
    public static RuleKnowledge Embedded() => new(RulePack.Embedded());

    /// <summary>Erstatter gældende videns-pakke med en anden regelpakke.</summary>
    public void Replace(RulePack pack) => _current = pack ?? throw new ArgumentNullException(nameof(pack));
}
