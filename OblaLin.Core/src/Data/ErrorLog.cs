using System.Globalization;
using System.Text.RegularExpressions;

namespace OblaLin.Core.Data;

/// <summary>
/// One SQL Server error-log entry. A header line (<c>Error: n, Severity: n, State: n.</c>)
/// takes the line that follows it as its <see cref="Message"/>; a header with no
/// following line has no message.
/// </summary>
public sealed record ErrorLogEntry(DateTimeOffset At, int? Error, int? Severity, string? Message);

/// <summary>
/// A run of entries that are one problem for an operator: the same error in the
/// same category, collapsed to a count and one readable sample line.
/// </summary>
public sealed record ErrorLogGroup(
    ErrorLogCategory Category,
    int? Error,
    int? Severity,
    int Count,
    DateTimeOffset FirstAt,
    DateTimeOffset LastAt,
    string? Sample);

/// <summary>
/// What the error log said, as the manager renders it. The groups come from
/// <see cref="ErrorLogAnalysis"/>.
/// </summary>
public sealed record ErrorLogSnapshot
{
    public ErrorLogSnapshot() { }

    public required DateTimeOffset CapturedAt { get; init; }
    public required ErrorLogSource Source { get; init; }

    /// <summary>The newest entry time in the snapshot — where the next read picks up.</summary>
    public required DateTimeOffset ReadUntil { get; init; }

    /// <summary>The trace file read, when <see cref="Source"/> is <see cref="ErrorLogSource.DefaultTrace"/>.</summary>
    public string? TraceFile { get; init; }

    public IReadOnlyList<ErrorLogGroup> Groups { get; init; } = Array.Empty<ErrorLogGroup>();

    /// <summary>The entries from the last <see cref="ErrorLogAnalysis.RecentWindow"/> — what to open first.</summary>
    public IReadOnlyList<ErrorLogGroup> Recent { get; init; } = Array.Empty<ErrorLogGroup>();

    /// <summary>What the read sees of the log's life — the rollover history — and what it does not.</summary>
    public string? Coverage { get; init; }

    /// <summary>The number of login failures that counts as a burst.</summary>
    public int LoginFailureBurst { get; init; } = 20;
}

/// <summary>
/// Pure classification and collapsing logic over error-log entries.
/// No SQL, no clock, no I/O, so a test can hand it the log lines instead of a
/// running server.
/// </summary>
public static partial class ErrorLogAnalysis
{
    /// <summary>How far back a group counts as recent.</summary>
    public static readonly TimeSpan RecentWindow = TimeSpan.FromHours(24);

    /// <summary>
    /// Fold reader lines (<c>xp_readerrorlog</c>) into entries. A line that reads
    /// as <c>Error: n, Severity: n, State: n</c> starts a header; the next line
    /// becomes that header's message; lines with no pending header are kept
    /// under their own time with no severity.
    /// </summary>
    public static IReadOnlyList<ErrorLogEntry> ParseLines(
        IEnumerable<(DateTimeOffset At, string Text)> lines)
    {
        ArgumentNullException.ThrowIfNull(lines);

        var entries = new List<ErrorLogEntry>();
        (DateTimeOffset At, int Error, int Severity)? header = null;

        foreach (var (at, raw) in lines)
        {
            var text = raw.Trim();
            // Blank lines are skipped before matching, so they neither end a pending header nor
            // become its message.
            if (text.Length == 0)
            {
                continue;
            }

            var match = ErrorLine().Match(text);
            if (match.Success)
            {
                // A second header before any message line closes the first one with no message, so
                // a header is never lost and never takes another header as its text.
                if (header is not null)
                {
                    entries.Add(new(header.Value.At, header.Value.Error, header.Value.Severity, Message: null));
                }

                // The pattern captures only digits, so parsing cannot fail on format; a number
                // beyond int range would still throw OverflowException.
                header = (
                    at,
                    int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture),
                    int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture));
            }
            else if (header is not null)
            {
                // The message keeps the header's time, not its own line's time, so the entry dates
                // from when the error was raised.
                entries.Add(new(header.Value.At, header.Value.Error, header.Value.Severity, text));
                header = null;
            }
            else
            {
                // Lines with no pending header still get an error number where the text is
                // recognisable, so slow I/O and login failures group by error even without a
                // header.
                entries.Add(new(at, ErrorIn(text), null, text));
            }
        }

        // A header on the final line has nothing to pair with and is kept with a null message
        // rather than dropped.
        if (header is not null)
        {
            entries.Add(new(header.Value.At, header.Value.Error, header.Value.Severity, Message: null));
        }

        return entries;
    }

    /// <summary>
    /// The SQL Server error a line without a header stands for, where the text is
    /// recognisable: the slow I/O text is error 833, a login failure is 18456.
    /// </summary>
    static int? ErrorIn(string text) =>
        text.Contains("I/O requests taking longer than 15 seconds", StringComparison.OrdinalIgnoreCase) ? 833
        : text.StartsWith("Login failed", StringComparison.OrdinalIgnoreCase) ? 18456
        : null;

    public static ErrorLogCategory Categorize(ErrorLogEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);

        // A header-only entry has a null message; treating it as empty lets the text checks below
        // run and fall through to the severity checks.
        var message = entry.Message ?? string.Empty;

        // Arms are tried in order: a known error number wins over the message text, so an 823
        // whose text mentions an availability group still counts as corruption.
        return entry.Error switch
        {
            823 or 824 or 825 => ErrorLogCategory.Corruption,
            833 => ErrorLogCategory.SlowIo,
            18456 => ErrorLogCategory.LoginFailed,
            17065 or 17066 or 17067 or 17310 => ErrorLogCategory.StackDump,
            1480 or 19406 or 35201 or >= 35202 and <= 35299 or 41131 or 41142 or 41143 or 41144 =>
                ErrorLogCategory.AvailabilityGroup,

            // The bulk of a scheduler dump is a CALL STACK section that carries no
            // error number; the dump is the event and every page of it is one problem.
            _ when message.Contains("Stack Signature", StringComparison.OrdinalIgnoreCase)
                || message.Contains("SqlDumpExceptionHandler", StringComparison.OrdinalIgnoreCase)
                || message.Contains("Stack Dump", StringComparison.OrdinalIgnoreCase)
                => ErrorLogCategory.StackDump,
            _ when message.Contains("availability group", StringComparison.OrdinalIgnoreCase)
                && (entry.Severity >= 16 || message.Contains("failed", StringComparison.OrdinalIgnoreCase))
                => ErrorLogCategory.AvailabilityGroup,
            _ when entry.Severity >= 17 => ErrorLogCategory.Severe,
            _ => ErrorLogCategory.Other,
        };
    }

    /// <summary>
    /// Collapse entries into incidents: one group per (category, error number),
    /// entries categorised as <see cref="ErrorLogCategory.Other"/> left out,
    /// ordered by category and then by count, busiest first.
    /// </summary>
    public static IReadOnlyList<ErrorLogGroup> Group(IEnumerable<ErrorLogEntry> entries)
    {
        ArgumentNullException.ThrowIfNull(entries);

        return entries
            .Select(e => (Entry: e, Category: Categorize(e)))
            .Where(x => x.Category != ErrorLogCategory.Other)
            .GroupBy(x => (x.Category, x.Entry.Error))
            .Select(g => new ErrorLogGroup(
                g.Key.Category,
                g.Key.Error,
                g.Max(x => x.Entry.Severity),
                g.Count(),
                g.Min(x => x.Entry.At),
                g.Max(x => x.Entry.At),
                Cut(g.Select(x => x.Entry.Message).FirstOrDefault(m => m is not null))))
            .OrderByDescending(g => g.Category)
            .ThenByDescending(g => g.Count)
            .ToList();
    }

    /// <summary>
    /// Merge the groups in <paramref name="previous"/> that are still within
    /// <see cref="RecentWindow"/> of <paramref name="now"/> with those in
    /// <paramref name="current"/>, one group per (category, error number), with
    /// counts summed and the newest sample kept.
    /// </summary>
    public static IReadOnlyList<ErrorLogGroup> Recent(
        IReadOnlyList<ErrorLogGroup> previous,
        IReadOnlyList<ErrorLogGroup> current,
        DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(previous);
        ArgumentNullException.ThrowIfNull(current);

        // A previous group is kept while its last entry is under 24 hours old; one at exactly 24
        // hours drops out. Entries that appear in both lists are summed twice, so callers pass
        // only groups from new reads as current.
        return previous.Where(g => now - g.LastAt < RecentWindow)
            .Concat(current)
            .GroupBy(g => (g.Category, g.Error))
            .Select(g => new ErrorLogGroup(
                g.Key.Category,
                g.Key.Error,
                g.Max(x => x.Severity),
                g.Sum(x => x.Count),
                g.Min(x => x.FirstAt),
                g.Max(x => x.LastAt),
                g.OrderByDescending(x => x.LastAt).Select(x => x.Sample).FirstOrDefault(s => s is not null)))
            .ToList();
    }

    /// <summary>Enough of an entry to read; the rest is in the errorlog file.</summary>
    static string? Cut(string? text) => text is null || text.Length <= 500 ? text : text[..500];

    /// <summary>
    /// <c>Error: 833, Severity: 21, State: 2.</c> — the header line of an entry.
    /// </summary>
    [GeneratedRegex(@"^Error:\s*(\d+),\s*Severity:\s*(\d+),\s*State:\s*\d+", RegexOptions.IgnoreCase)]
    private static partial Regex ErrorLine();
}
