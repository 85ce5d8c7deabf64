namespace OblaLin.Core.Data;

/// <summary>
/// Documentation for a specific SQL Server wait type.
/// </summary>
public sealed record WaitExplanation(
    string Family, string Title, string Meaning, string Normal, string Causes, string Actions,
    string? DynamicsAx = null, bool Known = true)
{
    /// <summary>
    /// The page describing SQL Server's own wait statistics, used as the base reference for
    /// every wait type.
    /// </summary>
    public static readonly Uri MicrosoftDocs = new(
        "https://learn.microsoft.com/sql/relational-databases/system-dynamic-management-views/sys-dm-os-wait-stats-transact-sql");
}
