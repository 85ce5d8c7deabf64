/*
 * Holds one named value of a synthetic check's result, optionally flagged sensitive.
 */
namespace OblaLin.Core.SyntheticChecks;

public sealed record SyntheticCheckDetail(string Name, string Value, bool Sensitive = false);
