namespace OblaLin.Repository;

/// <summary>A long or heavy transaction as stored: when it began and when it was last seen open.</summary>
public sealed record StoredTransaction(
    int SessionId,
    long TransactionId,
    DateTime BeganAt,
    string? DatabaseName,
    string? LoginName,
    string? HostName,
    string? ProgramName,
    long MaxLogBytes,
    string? Statement,
    DateTime LastSeenAt)
{
    /// <summary>
    /// Measured to the last sighting, so it stops growing once the transaction is no longer seen.
    /// </summary>
    public TimeSpan Duration => LastSeenAt - BeganAt;
}
