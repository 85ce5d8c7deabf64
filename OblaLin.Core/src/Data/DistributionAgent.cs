namespace OblaLin.Core.Data;

/// <summary>
/// State of one replication agent, as reported by
/// <c>sp_replmonitorhelpdistributionagent</c> and its siblings.
/// </summary>
public sealed record DistributionAgent(
    string Name,
    string? PublisherDatabase,
    int? RunStatus,
    DateTimeOffset? LastRunAt,
    long? DeliveryLatencyMs,
    string? Comment)
{
    /// <summary>
    /// <c>run_status</c>: 1 startet, 2 lykkedes, 3 i gang, 4 venter, 5 prøver
    /// igen, 6 fejlede.
    /// </summary>
    public bool Failed => RunStatus is 5 or 6;

    /// <summary>
    /// Danish label for RunStatus, following the numbering in the Failed summary above; 5 and 6 are
    /// the values Failed treats as failures.
    /// </summary>
    public string StatusText
    {
        get
        {
            // Any value outside 1–6, including null, maps to "ukendt".
            return RunStatus switch
            {
                1 => "startet",
                2 => "lykkedes",
                3 => "i gang",
                4 => "venter (intet at levere)",
                5 => "prøver igen",
                6 => "fejlede",
                _ => "ukendt",
            };
        }
    }
}
