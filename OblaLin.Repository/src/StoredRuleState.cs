using OblaLin.Rules.Engine;

namespace OblaLin.Repository;

/// <summary>The last outcome recorded for one rule on an instance, server or check.</summary>
public sealed record StoredRuleState(string RuleId, string RuleTitle, RuleOutcome Outcome, string? Reason, DateTime EvaluatedAt);
