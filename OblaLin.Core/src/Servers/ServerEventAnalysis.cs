/*
 * Reduces the agent's event entries to readable groups and keeps those groups current over time.
 * Group keeps only level 1 and 2 entries and drops those matched by IsIgnored. It merges the rest
 * by log, source and event id, ignoring case, and gives each group a category from Categorize,
 * hourly buckets and a trimmed sample message. Recent merges earlier and new groups and keeps only
 * buckets inside RecentWindow. Both sort by the numeric category value descending, then by count.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace OblaLin.Core.Servers;

/// <summary>
/// Reducerer de enkelte hændelser, agenten sender, til grupper, der er værd at læse.
/// </summary>
public static class ServerEventAnalysis
{
    /// <summary>De logs, vi læser.</summary>
    public static readonly IReadOnlyList<string> Logs = ["System", "Application"];

    /// <summary>Kilder og hændelseskoder, der som standard ses bort fra.</summary>
    public static readonly IReadOnlyList<string> DefaultIgnore = [
        "Microsoft-Windows-DistributedCOM:10016", "DCOM:10016",
        "Microsoft-Windows-DistributedCOM:10010", "DCOM:10010",
        "Schannel:36874", "Schannel:36887", "Schannel:36888",
        "Microsoft-Windows-TPM-WMI:1796", "Microsoft-Windows-TPM-WMI:1801",
        "Microsoft-Windows-WMI:10", "Microsoft-Windows-Security-SPP:8198",
        "MSSQLSERVER", "MSSQL$*", "SQLSERVERAGENT", "SQLAgent$*", "SQLISPackage*",
    ];

    /// <summary>Hvor langt tilbage <see cref="Recent"/> tager forekomster med.</summary>
    public static readonly TimeSpan RecentWindow = TimeSpan.FromHours(24);

    /// <summary>
    /// Lægger en hændelse i en kategori ud fra kilde og hændelseskode.
    /// </summary>
    public static ServerEventCategory Categorize(ServerEventEntry entry)
    {
        // Every arm below reads entry.Source, so a null entry is stopped here.
        ArgumentNullException.ThrowIfNull(entry);

        // Compares the source against each given name, ignoring case; true when any of them
        // matches.
        bool From(params string[] names) => names.Any(n => entry.Source.Equals(n, StringComparison.OrdinalIgnoreCase));
        var src = entry.Source;

        // Arms are tried top to bottom, so a known source and id pair wins before the Dynamics AX
        // prefix test. Level 1 only yields Critical when nothing else matched. For example,
        // Kernel-Power id 41 gives UnexpectedShutdown, while the same source with id 42 at level 1
        // gives Critical.
        return entry.EventId switch
        {
            41 when From("Microsoft-Windows-Kernel-Power") => ServerEventCategory.UnexpectedShutdown,
            6008 when From("EventLog") => ServerEventCategory.UnexpectedShutdown,
            1001 when From("BugCheck", "Microsoft-Windows-WER-SystemErrorReporting") => ServerEventCategory.UnexpectedShutdown,

            7 or 11 or 51 or 153 when From("disk", "Disk") => ServerEventCategory.Disk,
            129 when src.Contains("stor", StringComparison.OrdinalIgnoreCase) || From("iaStorA", "LSI_SAS", "vhdmp") => ServerEventCategory.Disk,
            55 or 98 or 137 when From("Ntfs", "Microsoft-Windows-Ntfs") => ServerEventCategory.Disk,
            157 when From("disk", "Disk") => ServerEventCategory.Disk,

            2019 or 2020 when From("Srv") => ServerEventCategory.Resources,
            2004 when From("Microsoft-Windows-Resource-Exhaustion-Detector") => ServerEventCategory.Resources,

            7000 or 7001 or 7009 or 7011 or 7022 or 7023 or 7024 or 7031 or 7032 or 7034 when From("Service Control Manager") => ServerEventCategory.ServiceFailure,

            1000 or 1002 or 1005 when From("Application Error", "Application Hang") => ServerEventCategory.ApplicationCrash,
            1026 when From(".NET Runtime") => ServerEventCategory.ApplicationCrash,

            _ when src.StartsWith("Microsoft Dynamics AX", StringComparison.OrdinalIgnoreCase)
                || src.StartsWith("Dynamics Server", StringComparison.OrdinalIgnoreCase)
                || src.StartsWith("Dynamics AX", StringComparison.OrdinalIgnoreCase) => ServerEventCategory.DynamicsAx,

            _ when entry.Level == 1 => ServerEventCategory.Critical,
            _ => ServerEventCategory.Error,
        };
    }

    /// <summary>
    /// Ser en hændelse bort? <i>Kilde[:hændelseskode]</i>, med <b>*</b> til sidst i kilden:
    /// <c>MSSQL$*</c> dækker enhver forekomst, <c>MSSQLSERVER</c> kun den ene.
    /// </summary>
    public static bool IsIgnored(ServerEventEntry entry, IEnumerable<string> ignore)
    {
        ArgumentNullException.ThrowIfNull(entry);
        ArgumentNullException.ThrowIfNull(ignore);

        foreach (var candidate in ignore)
        {
            // Null or blank entries in the ignore list are skipped rather than matching
            // everything.
            var pattern = candidate?.Trim();
            if (string.IsNullOrEmpty(pattern))
            {
                continue;
            }

            // Splitting at the last colon lets a source itself contain colons. "Schannel:36874"
            // splits into "Schannel" and "36874". A pattern with no colon, or one at position 0,
            // is taken entirely as source, which matches any id.
            var separator = pattern.LastIndexOf(':');
            var sourcePart = separator > 0 ? pattern[..separator] : pattern;
            var idPart = separator > 0 ? pattern[(separator + 1)..] : null;

            // A trailing * turns the source into a prefix test, so "MSSQL$*" matches "MSSQL$PROD".
            // Without it, the whole source must match, ignoring case.
            var sourceMatches = sourcePart.EndsWith('*')
                ? entry.Source.StartsWith(sourcePart[..^1], StringComparison.OrdinalIgnoreCase)
                : entry.Source.Equals(sourcePart, StringComparison.OrdinalIgnoreCase);

            // An id of "*" or no id at all accepts any event id. NumberStyles.None rejects signs
            // and spaces, so an id such as " 10" or "-1" never matches.
            if (sourceMatches
                && (idPart is null or "*" || long.TryParse(idPart, NumberStyles.None, CultureInfo.InvariantCulture, out var id) && id == entry.EventId))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Ser bort fra det, der skal ignoreres, og samler resten, så der vises én række pr.
    /// log, kilde og hændelseskode og ikke én pr. forekomst.
    /// </summary>
    public static (IReadOnlyList<ServerEventGroup> Groups, int Ignored) Group(IEnumerable<ServerEventEntry> entries, IEnumerable<string> ignore)
    {
        ArgumentNullException.ThrowIfNull(entries);
        ArgumentNullException.ThrowIfNull(ignore);

        // Copied once because IsIgnored walks the whole list for every entry.
        var skip = ignore.ToList();
        var ignored = 0;
        var kept = new List<ServerEventEntry>();

        // Entries at other levels are neither kept nor counted as ignored.
        foreach (var e in entries.Where(e => e.Level is 1 or 2))
        {
            if (IsIgnored(e, skip))
            {
                ignored++;
            }
            else
            {
                kept.Add(e);
            }
        }

        var groups = kept
            .GroupBy(e => (Log: e.Log.ToUpperInvariant(), Source: e.Source.ToUpperInvariant(), EventId: e.EventId))
            .Select(g =>
            {
                // The newest entry supplies the shown log, source and category. The group's level
                // is the lowest level among its entries.
                var newest = g.OrderByDescending(e => e.At).First();
                return new ServerEventGroup(
                    newest.Log,
                    newest.Source,
                    newest.EventId,
                    g.Min(e => e.Level),
                    Categorize(newest),
                    g.Count(),
                    g.Min(e => e.At),
                    g.Max(e => e.At),
                    Cut(g.OrderByDescending(e => e.At).Select(e => e.Message).FirstOrDefault(m => !string.IsNullOrWhiteSpace(m))))
                {
                    // One bucket per UTC hour, each holding its first and last time and its count.
                    Buckets = g.GroupBy(e => Hour(e.At))
                        .Select(h => new ServerEventBucket(h.Min(e => e.At), h.Max(e => e.At), h.Count()))
                        .OrderBy(b => b.FirstAt)
                        .ToList(),
                };
            })
            .OrderByDescending(g => g.Category)
            .ThenByDescending(g => g.Count)
            .ToList();

        return (groups, ignored);
    }

    /// <summary>
    /// Floors a time to the start of its UTC hour. For example, 14:37:10+02:00 becomes
    /// 12:00:00+00:00.
    /// </summary>
    private static DateTimeOffset Hour(DateTimeOffset at) => new(at.UtcTicks - at.UtcTicks % TimeSpan.TicksPerHour, TimeSpan.Zero);

    /// <summary>
    /// Lægger tidligere og nye grupper sammen og beholder kun forekomster inden for <see cref="RecentWindow"/>.
    /// </summary>
    public static IReadOnlyList<ServerEventGroup> Recent(
        IReadOnlyList<ServerEventGroup> previous,
        IReadOnlyList<ServerEventGroup> current,
        DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(previous);
        ArgumentNullException.ThrowIfNull(current);

        // With now at 12:00, since is 12:00 the day before. A bucket whose last occurrence is at
        // or before that is dropped.
        var since = now - RecentWindow;

        return previous.Concat(current)
            .GroupBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
            .Select(g =>
            {
                // Buckets from both lists that fall in the same UTC hour are combined. For
                // example, 10:05–10:40 with count 3 and 10:50–10:55 with count 2 become
                // 10:05–10:55 with count 5.
                var buckets = g.SelectMany(BucketsOf)
                    .Where(b => b.LastAt > since)
                    .GroupBy(b => Hour(b.FirstAt))
                    .Select(h => new ServerEventBucket(h.Min(b => b.FirstAt), h.Max(b => b.LastAt), h.Sum(b => b.Count)))
                    .OrderBy(b => b.FirstAt)
                    .ToList();

                // A group with nothing left in the window yields null and is removed by the filter
                // after the Select.
                if (buckets.Count == 0)
                {
                    return null;
                }

                // The group seen most recently supplies the remaining fields. Count, first and
                // last time are recomputed from the surviving buckets only. The level comes only
                // from groups last seen inside the window.
                return g.OrderByDescending(x => x.LastAt).First() with
                {
                    Level = g.Where(x => x.LastAt > since).Min(x => x.Level),
                    Count = buckets.Sum(b => b.Count),
                    FirstAt = buckets[0].FirstAt,
                    LastAt = buckets.Max(b => b.LastAt),
                    Sample = g.OrderByDescending(x => x.LastAt).Select(x => x.Sample).FirstOrDefault(s => s is not null),
                    Buckets = buckets,
                };
            })
            .Where(g => g is not null)
            .Cast<ServerEventGroup>()
            .OrderByDescending(g => g.Category)
            .ThenByDescending(g => g.Count)
            .ToList();
    }

    /// <summary>
    /// Groups without buckets are treated as one bucket spanning FirstAt to LastAt with their full
    /// count, so their whole count stays or goes with their last time.
    /// </summary>
    private static IReadOnlyList<ServerEventBucket> BucketsOf(ServerEventGroup group) =>
        group.Buckets is { Count: > 0 } buckets ? buckets : [new ServerEventBucket(group.FirstAt, group.LastAt, group.Count)];

    /// <summary>
    /// Null stays null, so a group without any non-blank message has no sample.
    /// </summary>
    private static string? Cut(string? text)
    {
        if (text is null)
        {
            return null;
        }

        // Trimming happens before the 500-character cut, so surrounding whitespace does not use up
        // the limit.
        text = text.Trim();
        return text.Length <= 500 ? text : text[..500];
    }

    /// <summary>
    /// Kategoriens tekst til visning.
    /// </summary>
    public static string Display(ServerEventCategory category) => category switch
    {
        ServerEventCategory.UnexpectedShutdown => "Uventet nedlukning",
        ServerEventCategory.Disk => "Disk og filsystem",
        ServerEventCategory.Resources => "Ressourcer opbrugt",
        ServerEventCategory.Critical => "Kritisk hændelse",
        ServerEventCategory.ServiceFailure => "Tjeneste stoppet eller startede ikke",
        ServerEventCategory.DynamicsAx => "Dynamics AX (AOS)",
        ServerEventCategory.ApplicationCrash => "Program gik ned",
        _ => "Fejl",
    };
}
