using System;
using System.Collections.Generic;
using System.Linq;
using OblaLin.Core.Models;

namespace OblaLin.Core.Data;

/// <summary>One wait type's footprint inside a sample — SQL Server's wait stats, but for right now.</summary>
public sealed record WaitSampleRow(string WaitType, string DatabaseName, string QueryKey,
                                   int Sessions, long WaitTimeMs, long MaxWaitTimeMs, int BlockedSessions);

/// <summary>
/// What one sample found.
///
/// <para>Besides the rows, <see cref="Statements"/> carries the text behind the <c>QueryKey</c>s the wait
/// rows point at, one copy per key.</para>
/// </summary>
public sealed record WaitSampleSnapshot
{
    public required DateTimeOffset CapturedAt { get; init; }

    public required IReadOnlyList<WaitSampleRow> Rows { get; init; }

    /// <summary>The text of whatever the sample's waits point at.</summary>
    public IReadOnlyList<SampledStatement> Statements { get; init; } = Array.Empty<SampledStatement>();
}

/// <summary>One statement's text, keyed by the key a waits sample used.</summary>
public sealed record SampledStatement(string QueryKey, string DatabaseName, string Text);

/// <summary>Live wait sampling: folds requests that were waiting at a poll into per-database footprints.</summary>
public static class WaitSampling
{
    /// <summary>Collector sessions announce themselves with this Program_Name prefix; they don't count.</summary>
    public const string AgentProgramPrefix = "OblaLin Pro";

    /// <summary>How often the screen polls. Fifteen seconds.</summary>
    public static readonly TimeSpan Interval = TimeSpan.FromSeconds(15);

    /// <summary>
    /// One reading of what's waiting right now. Benign waits (<see cref="WaitCatalog.IsBenign"/>) are dropped
    /// — the screen is for the ones that mean something.
    /// </summary>
    public static WaitSampleSnapshot Aggregate(IEnumerable<WaitingRequest> requests, DateTimeOffset at)
    {
        ArgumentNullException.ThrowIfNull(requests);

        // Requests with no wait type are not waiting on anything and are dropped before grouping,
        // along with benign waits.
        var interesting = requests.Where(r => !string.IsNullOrEmpty(r.WaitType) && !WaitCatalog.IsBenign(r.WaitType!)).ToList();

        // Group on the upper-cased wait type so the same wait reported in different case lands in
        // one row; database and key are compared exactly, so null database or null key form their
        // own groups.
        var rows = interesting
            .GroupBy(r => (Wait: r.WaitType!.ToUpperInvariant(), r.DatabaseName, r.QueryKey))
            .Select(g => new WaitSampleRow(
                WaitType: g.Key.Wait,
                DatabaseName: g.Key.DatabaseName,
                QueryKey: g.Key.QueryKey,
                Sessions: g.Count(),
                WaitTimeMs: g.Sum(r => Math.Max(0, r.WaitTimeMs)),
                MaxWaitTimeMs: g.Max(r => Math.Max(0, r.WaitTimeMs)),
                BlockedSessions: g.Count(r => r.BlockingSessionId > 0)))
            .OrderByDescending(r => r.Sessions)
            .ThenBy(r => r.WaitType, StringComparer.Ordinal)
            .ToList();

        // Statements are keyed by QueryKey alone with ordinal comparison, so two databases sharing
        // a key keep one entry, taking the first non-null database and text seen.
        var statements = interesting.Where(r => r.QueryKey is not null)
            .GroupBy(r => r.QueryKey!, StringComparer.Ordinal)
            .Select(g => new SampledStatement(g.Key,
                DatabaseName: g.Select(r => r.DatabaseName).FirstOrDefault(d => d is not null)!,
                Text: Cut(g.Select(r => r.Text).FirstOrDefault(t => t is not null)!)))
            .ToList();

        return new WaitSampleSnapshot { CapturedAt = at, Rows = rows, Statements = statements };
    }

    /// <summary>
    /// Texts over 4000 characters are cut to their first 4000; a null text passes through as null.
    /// </summary>
    private static string Cut(string text) => text is null || text.Length <= 4000 ? text! : text[..4000];

    /// <summary>Whether the wait type is a lock wait (LCK_M_*).</summary>
    public static bool IsLockWait(string waitType)
    {
        ArgumentNullException.ThrowIfNull(waitType);
        return waitType.StartsWith("LCK_M_", StringComparison.OrdinalIgnoreCase);
    }
}
