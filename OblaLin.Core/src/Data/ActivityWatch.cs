using System;
using System.Collections.Generic;

namespace OblaLin.Core.Data;

/// <summary>
/// State of long-running activity on the engine, captured one tick at a time.
/// </summary>
public sealed record ActivitySnapshot
{
	public required DateTimeOffset CapturedAt { get; init; }
	public IReadOnlyList<OpenTransaction> Transactions { get; init; } = Array.Empty<OpenTransaction>();
	public IReadOnlyList<LongRunningRequest> LongRequests { get; init; } = Array.Empty<LongRunningRequest>();
	/// <summary>
	/// Thresholds travel with each snapshot, so readers compare against the values in force at
	/// capture time.
	/// </summary>
	public int TransactionMinutes { get; init; } = 10;
	public int TransactionLogMegabytes { get; init; } = 1024;
	public int RequestMinutes { get; init; } = 15;
}

public static class ActivityAnalysis
{
	/// <summary>True when a transaction is at least a minute old or has written at least 100 MB of log.</summary>
	public static bool IsWorthKeeping(OpenTransaction transaction, DateTimeOffset now)
	{
		ArgumentNullException.ThrowIfNull(transaction);
		// The two conditions are alternatives: a young transaction with heavy log use is still
		// kept.
		return transaction.Age(now) >= TimeSpan.FromMinutes(1)
			|| transaction.LogMegabytes >= 100;
	}

	/// <summary>True when the command is not a maintenance operation and is not waiting on a benign wait type.</summary>
	public static bool IsStatement(LongRunningRequest request)
	{
		ArgumentNullException.ThrowIfNull(request);
		// Trim lets leading spaces in the reported command still match the maintenance prefixes.
		var command = request.Command.Trim();
		if (command.StartsWith("BACKUP", StringComparison.OrdinalIgnoreCase)
			|| command.StartsWith("RESTORE", StringComparison.OrdinalIgnoreCase)
			|| command.StartsWith("DBCC", StringComparison.OrdinalIgnoreCase)) return false;
		// A request with no wait type counts as a statement, because there is nothing to check
		// against the benign list.
		return request.WaitType is null || !WaitCatalog.IsBenign(request.WaitType);
	}
}
