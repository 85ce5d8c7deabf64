namespace OblaLin.Core.Data;

/// <summary>
/// Cumulative <c>dm_io_virtual_file_stats</c> counters for one database file (since
/// <c>sqlserver_start_time</c>).
/// </summary>
public sealed record FileIoStat
{
    /// <summary>
    /// The database as the catalog sees it (<c>sys.databases.name</c>).
    /// </summary>
    public required string DatabaseName { get; init; }

    /// <summary>
    /// File ids repeat across databases, so a file is identified by DatabaseName together with
    /// FileId.
    /// </summary>
    public required int FileId { get; init; }

    /// <summary>
    /// <c>ROWS</c>, <c>LOG</c>, <c>FILESTREAM</c>, <c>FULLTEXT</c>, <c>NOTIFICATION QUEUE</c>.
    /// </summary>
    public required string FileType { get; init; }

    /// <summary>
    /// The file's path as SQL Server knows it, which is where drive-letter aggregation starts
    /// when no <see cref="Volume"/> is known.
    /// </summary>
    public required string PhysicalName { get; init; }

    /// <summary>
    /// The volume the file sits on, as <c>sys.dm_os_volume_stats</c> reports it — drive letter,
    /// mount point, or UNC share root. When null, grouping falls back to parsing
    /// <see cref="PhysicalName"/>, which is right for lettered drives and UNC shares but not for
    /// mount points.
    /// </summary>
    public string? Volume { get; init; }

    /// <summary>
    /// Counters only grow between restarts, so in a difference of two readings a negative value
    /// means the readings span a restart.
    /// </summary>
    public required long Reads { get; init; }
    public required long BytesRead { get; init; }
    public required long ReadStallMs { get; init; }

    public required long Writes { get; init; }
    public required long BytesWritten { get; init; }
    public required long WriteStallMs { get; init; }

    /// <summary>
    /// Null rather than zero when there were no reads, so an idle file is not shown as having zero
    /// latency.
    /// </summary>
    public double? AverageReadLatencyMs => Reads == 0 ? null : (double)ReadStallMs / Reads;
    public double? AverageWriteLatencyMs => Writes == 0 ? null : (double)WriteStallMs / Writes;
}
