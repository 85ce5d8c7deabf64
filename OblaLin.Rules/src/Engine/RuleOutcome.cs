using OblaLin.Core.Findings;
using OblaLin.Rules.Servers;

namespace OblaLin.Rules.Engine;

/// <summary>Result of one rule. Passed means the rule saw nothing to report.</summary>
public enum RuleOutcome { Passed, Findings, NotMeasurable, Error, NotApplicable, ManualCheck }
