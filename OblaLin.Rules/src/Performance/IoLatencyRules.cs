/*
 * Compares per-file I/O counters between two samples and flags disk volumes with slow data-file
 * reads or slow log-file writes. FileIo.Delta supplies the difference between the samples for both
 * rules. Each rule keeps one file type and groups files by DiskVolumes.Of, ignoring case. It takes
 * the volume totals from DiskActivity.ByVolume and applies a minimum operation count and a latency
 * threshold. It then builds its evidence with the shared Evidence helper, choosing the read or
 * write figures.
 */
using OblaLin.Core.Collection;
using OblaLin.Core.Data;
using OblaLin.Core.Findings;
using OblaLin.Core.Instances;
using OblaLin.Rules.Engine;

namespace OblaLin.Rules.Performance;

internal static class FileIo
{
    /// <summary>
    /// Delta is null while only one cumulative sample exists, which the message says is after the
    /// first measurement or an instance restart. That case becomes DataUnavailableException, so
    /// neither rule reports an empty result as if the volumes were fine.
    /// </summary>
    public static FileIoDelta Delta(RuleContext context) =>
        context.Data.Get<CumulativeSample<FileIoSnapshot, FileIoDelta>>().Delta
        ?? throw new DataUnavailableException("I/O-latens kræver to målinger; første måling er taget (eller instansen er genstartet).");
}

public sealed class DataFileReadLatencyRule : Rule
{
    /// <summary>
    /// Volumes with fewer than 1,000 reads in the interval are skipped, so an average over a
    /// handful of reads cannot raise a finding.
    /// </summary>
    public const int MinReads = 1_000;

    public override string Id => "SQLI-IO-001";

    public override string Title => "Høj læselatens på drev med datafiler";

    public override IReadOnlyCollection<Capability> RequiredCapabilities => [Capability.DynamicManagementViews];

    public override RuleEvaluation Evaluate(RuleContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        var delta = FileIo.Delta(context);
        // The interval length feeds ByVolume for per-second rates and appears in the evidence in
        // minutes; for example, samples 15 minutes apart give 900 s, shown as "15 min".
        double seconds = (delta.To - delta.From).TotalSeconds;

        // Only ROWS files count. ByVolume(g, seconds)[0] takes the first entry for the group's
        // files, one group per volume. A volume needs at least 1,000 reads and at least 20 ms
        // average; 50 ms or more makes it Medium. For example, 2,000 reads at 35 ms gives Info,
        // and at 60 ms gives Medium. A null AverageReadMs fails the lifted >= comparison, so the
        // later !.Value never meets a null average.
        var findings = delta.Files
            .Where(f => f.FileType == "ROWS")
            .GroupBy(DiskVolumes.Of, StringComparer.OrdinalIgnoreCase)
            .Select(g => (files: g.ToList(), disk: DiskActivity.ByVolume(g, seconds)[0]))
            .Where(d => d.disk.Reads >= MinReads && d.disk.AverageReadMs >= 20)
            .Select(d => CreateFinding(
                d.disk.AverageReadMs >= 50 ? Severity.Medium : Severity.Info,
                $"{d.disk.Volume} (datafiler): {Format.Number(d.disk.AverageReadMs!.Value, 1)} ms i gennemsnit pr. læsning",
                "Læsninger fra datafilerne på drevet tager i gennemsnit over 20 ms. På moderne storage (SSD/SAN) bør de ligge under 5-10 ms. " +
                "Langsomme læsninger rammer direkte alle forespørgsler, der ikke finder data i hukommelsen (buffer pool), så brugerne oplever langsomme skærmbilleder og rapporter.",
                "Sammenlign med latensen i storage-laget (Windows' Avg. Disk sec/Read, SAN-statistik) for at se, om ventetiden opstår i storage eller undervejs (HBA, multipath, VM-host). " +
                "Ser storage-laget hurtigt ud, er drevet overbelastet af antallet af læsninger: se læse-IOPS og MB/s, og undersøg om de kan reduceres med bedre indexes eller mere hukommelse.",
                Evidence(d.disk, d.files, read: true, seconds),
                $"volume: {d.disk.Volume} data",
                null,
                [Docs.Learn("sys.dm_io_virtual_file_stats", "relational-databases/system-dynamic-management-views/sys-dm-io-virtual-file-stats-transact-sql")]));

        return Result(findings);
    }

    /// <summary>
    /// Shared by both rules: read selects either the read or the write counters, and each branch
    /// yields seven evidence entries.
    /// </summary>
    internal static Evidence[] Evidence(DiskActivity disk, IReadOnlyList<FileIoStat> files, bool read, double seconds)
    {
        // Lists up to three files with at least one operation in the chosen direction, slowest
        // average first, joined with "; ". Files with zero operations are left out of the ranking.
        var worst = string.Join("; ", files.Where(f => read ? f.Reads > 0 : f.Writes > 0)
            .OrderByDescending(f => read ? f.AverageReadLatencyMs : f.AverageWriteLatencyMs)
            .Take(3).Select(f => $"{f.DatabaseName} {Format.Number((read ? f.AverageReadLatencyMs : f.AverageWriteLatencyMs)!.Value, 1)} ms ({f.PhysicalName})"));

        // IOPS and MB/s fall back to 0 when DiskActivity has no value. The interval is shown as
        // whole minutes.
        return read
            ? new[]
            {
                new Evidence("Drev", disk.Volume), new Evidence("Læsninger", Format.Number(disk.Reads)),
                new Evidence("Gns. latens", Format.Number(disk.AverageReadMs!.Value, 1) + " ms"),
                new Evidence("Læse-IOPS", Format.Number(disk.ReadIops.GetValueOrDefault(), 1)),
                new Evidence("Læst", Format.Number(disk.ReadMbPerSecond.GetValueOrDefault(), 1) + " MB/s"),
                new Evidence("Langsomste filer", worst), new Evidence("Interval", Format.Number(seconds / 60, 0) + " min")
            }
            : new[]
            {
                new Evidence("Drev", disk.Volume), new Evidence("Skrivninger", Format.Number(disk.Writes)),
                new Evidence("Gns. latens", Format.Number(disk.AverageWriteMs!.Value, 1) + " ms"),
                new Evidence("Skrive-IOPS", Format.Number(disk.WriteIops.GetValueOrDefault(), 1)),
                new Evidence("Skrevet", Format.Number(disk.WriteMbPerSecond.GetValueOrDefault(), 1) + " MB/s"),
                new Evidence("Langsomste filer", worst), new Evidence("Interval", Format.Number(seconds / 60, 0) + " min")
            };
    }
}

public sealed class LogFileWriteLatencyRule : Rule
{
    /// <summary>
    /// Same purpose as MinReads: fewer than 1,000 log writes in the interval means no finding for
    /// that volume.
    /// </summary>
    public const int MinWrites = 1_000;

    public override string Id => "SQLI-IO-002";

    public override string Title => "Høj skrivelatens på drev med logfiler";

    public override IReadOnlyCollection<Capability> RequiredCapabilities => [Capability.DynamicManagementViews];

    public override RuleEvaluation Evaluate(RuleContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        var delta = FileIo.Delta(context);
        double seconds = (delta.To - delta.From).TotalSeconds;

        // Only LOG files count. A volume needs at least 1,000 writes and at least 5 ms average
        // write latency; 15 ms or more makes it Medium. For example, 8 ms gives Info and 20 ms
        // gives Medium. Evidence is shared with the read rule via read: false.
        var findings = delta.Files
            .Where(f => f.FileType == "LOG")
            .GroupBy(DiskVolumes.Of, StringComparer.OrdinalIgnoreCase)
            .Select(g => (files: g.ToList(), disk: DiskActivity.ByVolume(g, seconds)[0]))
            .Where(d => d.disk.Writes >= MinWrites && d.disk.AverageWriteMs >= 5)
            .Select(d => CreateFinding(
                d.disk.AverageWriteMs >= 15 ? Severity.Medium : Severity.Info,
                $"{d.disk.Volume} (logfiler): {Format.Number(d.disk.AverageWriteMs!.Value, 1)} ms i gennemsnit pr. logskrivning",
                "Hver commit venter på, at loggen er skrevet. Logskrivninger bør tage 1-2 ms; over 5 ms gør alle skrivende transaktioner " +
                "mærkbart langsommere, fx når brugerne bogfører eller gemmer.",
                "Placér logfilerne på storage med lav skrivelatens og write cache med batteribackup, adskilt fra datafilerne. " +
                "Tjek, om andre filer eller VM'er deler samme drev, og om skrive-MB/s nærmer sig det, drevet kan levere.",
                DataFileReadLatencyRule.Evidence(d.disk, d.files, read: false, seconds),
                $"volume: {d.disk.Volume} log",
                null,
                [Docs.Learn("sys.dm_io_virtual_file_stats", "relational-databases/system-dynamic-management-views/sys-dm-io-virtual-file-stats-transact-sql")]));

        return Result(findings);
    }
}
