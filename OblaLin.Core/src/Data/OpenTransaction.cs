namespace OblaLin.Core.Data;

/// <summary>
/// An open transaction on the engine, with the session that holds it and the log it has used and
/// reserved across its databases.
/// </summary>
public sealed record OpenTransaction(int SessionId, long TransactionId, string? Name, DateTimeOffset BeganAt,
    long LogBytesUsed, long LogBytesReserved, string? DatabaseName, int Databases, string? LoginName,
    string? HostName, string? ProgramName, string? SessionStatus, string? WaitType, string? Statement)
{
    /// <summary>Log used and reserved, in megabytes.</summary>
    public double LogMegabytes => (LogBytesUsed + LogBytesReserved) / 1048576.0;

    /// <summary>How long the transaction has been open at <paramref name="now"/>.</summary>
    public TimeSpan Age(DateTimeOffset now) => now - BeganAt;
}
