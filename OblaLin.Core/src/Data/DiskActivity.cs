using System;
using System.Collections.Generic;
using System.Linq;

namespace OblaLin.Core.Data;

/// <summary>
/// Read/write activity aggregated over one physical volume and the time between two
/// <see cref="FileIoSnapshot"/> readings — the per-disk control numbers next to per-file read
/// latency.
/// </summary>
public sealed record DiskActivity(
    string Volume,
    int DataFiles,
    int LogFiles,
    long Reads,
    long Writes,
    long BytesRead,
    long BytesWritten,
    long ReadStallMs,
    long WriteStallMs,
    double Seconds)
{
    /// <summary>
    /// Throughput is reported in binary megabytes, for example 10,485,760 bytes over 5 seconds
    /// gives 2.0.
    /// </summary>
    private const double OneMib = 1024d * 1024d;

    /// <summary>
    /// A zero or negative span yields null for every rate instead of dividing by zero or giving a
    /// negative rate.
    /// </summary>
    public double? ReadIops => Seconds > 0 ? Reads / Seconds : null;
    public double? WriteIops => Seconds > 0 ? Writes / Seconds : null;

    public double? ReadMbPerSecond => Seconds > 0 ? BytesRead / OneMib / Seconds : null;
    public double? WriteMbPerSecond => Seconds > 0 ? BytesWritten / OneMib / Seconds : null;

    /// <summary>
    /// Average ms per read/write — the same stall accumulators
    /// <see cref="FileIoStat.AverageReadLatencyMs"/> uses, but summed per disk.
    /// </summary>
    public double? AverageReadMs => Reads == 0 ? null : (double)ReadStallMs / Reads;
    /// <summary>
    /// Summed stalls over summed counts weight each file by its IO count, so a busy file outweighs
    /// an idle one on the same disk.
    /// </summary>
    public double? AverageWriteMs => Writes == 0 ? null : (double)WriteStallMs / Writes;

    /// <summary>
    /// Sums per-file activity over the span between two snapshots, grouped by volume.
    /// </summary>
    public static IReadOnlyList<DiskActivity> ByVolume(IEnumerable<FileIoStat> files, double seconds)
    {
        // An empty sequence gives an empty list; seconds is not checked here, the rate properties
        // handle non-positive values.
        ArgumentNullException.ThrowIfNull(files);

        // Grouping ignores case so "d:\" and a Volume of "D:\" fall into one group; any file type
        // other than LOG counts as a data file, and the result is sorted by volume.
        return files
            .GroupBy(DiskVolumes.Of, StringComparer.OrdinalIgnoreCase)
            .Select(g => new DiskActivity(
                g.Key,
                g.Count(f => f.FileType != "LOG"),
                g.Count(f => f.FileType == "LOG"),
                g.Sum(f => f.Reads),
                g.Sum(f => f.Writes),
                g.Sum(f => f.BytesRead),
                g.Sum(f => f.BytesWritten),
                g.Sum(f => f.ReadStallMs),
                g.Sum(f => f.WriteStallMs),
                seconds))
            .OrderBy(d => d.Volume, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }
}
