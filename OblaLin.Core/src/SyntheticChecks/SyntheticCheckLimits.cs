namespace OblaLin.Core.SyntheticChecks;

/// <summary>
/// Limits on the per-check settings, shared by what an operator can enter and what an agent acts on.
/// </summary>
public static class SyntheticCheckLimits
{
    /// <summary>How often a check is run by default, in seconds.</summary>
    public const int DefaultIntervalSeconds = 300;

    /// <summary>The shortest interval allowed, in seconds.</summary>
    public const int MinIntervalSeconds = 60;

    /// <summary>The longest interval allowed, in seconds (a day).</summary>
    public const int MaxIntervalSeconds = 86400;

    /// <summary>The connection timeout used for a check that does not say otherwise.</summary>
    public const int DefaultTimeoutSeconds = 15;

    /// <summary>The longest a check is allowed to spend connecting, in seconds.</summary>
    public const int MaxTimeoutSeconds = 120;

    /// <summary>The default timeout for a Dynamics AX check, in seconds.</summary>
    public const int DefaultAxTimeoutSeconds = 60;
}
