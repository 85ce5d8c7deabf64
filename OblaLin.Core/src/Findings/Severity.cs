namespace OblaLin.Core.Findings;

/// <summary>
/// Alvorlighed for et fund.  <br/>
/// </summary>
public enum Severity
{
    /// <summary>
    /// Declared in ascending order, so numeric comparison ranks severity.
    /// </summary>
    Info,
    Low,
    Medium,
    High,
    Critical,
}
