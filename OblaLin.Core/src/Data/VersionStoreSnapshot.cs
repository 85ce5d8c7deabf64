namespace OblaLin.Core.Data;

// A long-running user transaction. SessionId identifies the transaction.
public sealed record SnapshotTransaction(int SessionId, long ElapsedSeconds, string? LoginName, string? ProgramName);

// The approximate tempdb/buffer-pool footprint of one database's row versions.
public sealed record VersionGenerator(string DatabaseName, double Megabytes);
