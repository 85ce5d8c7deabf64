namespace OblaLin.Agent;

/// <summary>Long transactions and requests (<c>OblaLin:Activity</c>).</summary>
public sealed class ActivityOptions
{
    /// <summary>
    /// The three values are thresholds for long transactions and requests, in minutes and
    /// megabytes.
    /// </summary>
    public int TransactionMinutes { get; set; } = 10;

    public int TransactionLogMegabytes { get; set; } = 1024;

    public int RequestMinutes { get; set; } = 15;
}
