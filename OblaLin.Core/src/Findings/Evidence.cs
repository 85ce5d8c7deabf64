namespace OblaLin.Core.Findings;

/// <summary>
/// One observed fact that supports a <see cref="Finding"/> — a row count, a boolean
/// flag, a measured value. Evidence exists so a remediation is defensible: it shows
/// the exact data the rule reasoned over.
/// </summary>
/// <param name="Name">A human-readable label for the observed value (e.g. <c>User rows</c>).</param>
/// <param name="Value">The observed value, already formatted as it should be displayed.</param>
/// <param name="Sensitive">Marks the value as sensitive.</param>
public sealed record Evidence(string Name, string Value, bool Sensitive = false);
