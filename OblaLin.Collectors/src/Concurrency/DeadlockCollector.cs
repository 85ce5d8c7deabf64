using System.Data.Common;
using System.Globalization;
using System.Xml.Linq;
using OblaLin.Core.Data;
using OblaLin.Core.Instances;

namespace OblaLin.Collectors.Concurrency;

/// <summary>
/// Deadlock graphs from the extended-events source. Two paths, chosen by the
/// data source's <see cref="InstanceCapabilities"/> (so it works on Azure SQL
/// Database, which has no readable Windows files):
///
/// <para><b>system_health ring buffer</b> (Azure SQL DB / any server, default): the
/// in-memory copy of the built-in <c>system_health</c> session that Azure keeps
/// collapsed to one row holding a target-total XML multi-set wrapping every
/// event. No file or DMV permission is needed, so it works as-is. The trade-off:
/// it is size-capped per target, so deadlocks can roll off between polls on a
/// busy database. Coverage tracks the system_health session.</para>
/// <para><b>The XEL file target</b> (self-managed IaaS, or a login granted
/// VIEW SERVER PERFORMANCE STATE): reads the persistent
/// <c>system_health_*.xel</c> files via <c>fn_xe_file_target_read_file</c> —
/// complete for anything on disk, with bookmarked incremental reads, so
/// deadlocks that roll off between polls are not missed. If the file
/// read fails the collector falls back to the ring buffer within the cycle.</para>
///
/// <para>The XEL path's bookmark makes re-reads a no-op; the ring buffer has no
/// bookmark, so each result is filtered to events strictly newer than the last
/// stored one.</para>
/// </summary>
public sealed class DeadlockCollector : Collector<DeadlockSnapshot>
{
    public static readonly TimeSpan InitialLookback = TimeSpan.FromDays(1);

    /// <summary>The system_health ring buffer target: one row whose XML
    /// wraps the whole buffer.</summary>
    internal const string RingBufferSql =
        """
        SELECT CAST(t.target_data AS nvarchar(max))
        FROM sys.dm_xe_session_targets t
        JOIN sys.dm_xe_sessions s ON s.address = t.event_session_address
        WHERE s.name = N'system_health' AND t.target_name = N'ring_buffer'
        """;

    public override string Name => "deadlocks";
    public override TimeSpan DefaultInterval => TimeSpan.FromMinutes(5);

    // Only the ring buffer is required; the file read is an optional upgrade
    // checked each cycle, so a login without file access still collects.
    public override IReadOnlyCollection<Capability> RequiredCapabilities =>
        new[] { Capability.SystemHealthSession };

    protected override async Task<DeadlockSnapshot> CollectAsync(
        CollectorContext context, DeadlockSnapshot? previous)
    {
        // The first run, with no previous snapshot, looks back one day. After that the last stored
        // event time is the watermark, and only events strictly after it are kept.
        var since = previous?.LastEventTime ?? context.Now - InitialLookback;

        if (!context.Capabilities.Has(Capability.SystemHealthFileTarget))
        {
            return await ReadRingBufferAsync(context, since).ConfigureAwait(false);
        }

        try
        {
            return await ReadFilesAsync(
                    context, since, previous?.LastFileName, previous?.LastFileOffset)
                .ConfigureAwait(false);
        }
        catch (DbException) when (previous?.LastFileName is not null)
        {
            // The bookmarked file can be purged between polls (file auto-grow /
            // rollover); re-read from scratch once rather than failing forever.
            try
            {
                return await ReadFilesAsync(context, since, null, null).ConfigureAwait(false);
            }
            catch (DbException)
            {
                return await ReadRingBufferAsync(context, since).ConfigureAwait(false);
            }
        }
        catch (DbException)
        {
            // The XEL files are unreadable; the session target still holds
            // the data, so fall back within the cycle.
            return await ReadRingBufferAsync(context, since).ConfigureAwait(false);
        }
    }

    /// <summary>The XEL read, resuming from the stored bookmark. The newest row
    /// (rn = 1) is always returned, deadlock or not, so its file name and offset
    /// become the next bookmark.</summary>
    internal static string BuildFileSql(string? lastFile, long? lastOffset)
    {
        // Both parts are needed to resume. If either is missing, NULL, NULL makes the function
        // read every system_health file from the beginning.
        var bookmark = lastFile is not null && lastOffset.HasValue
            ? $"{Db.Literal(lastFile)}, {lastOffset.Value.ToString(CultureInfo.InvariantCulture)}"
            : "NULL, NULL";

        // Rows that are not deadlocks get a NULL event_data. They are then dropped by the WHERE
        // clause, except for the newest row, which is kept to carry the bookmark.
        return $"""
            SELECT e.event_data, e.file_name, e.file_offset, e.rn
            FROM (
                SELECT CASE WHEN object_name = N'xml_deadlock_report' THEN CAST(event_data AS nvarchar(max)) END AS event_data,
                       file_name, file_offset,
                       ROW_NUMBER() OVER (ORDER BY file_name DESC, file_offset DESC) AS rn
                FROM sys.fn_xe_file_target_read_file(N'system_health*.xel', NULL, {bookmark})
            ) AS e
            WHERE e.event_data IS NOT NULL OR e.rn = 1;
            """;
    }

    private static async Task<DeadlockSnapshot> ReadFilesAsync(
        CollectorContext context, DateTimeOffset since, string? lastFile, long? lastOffset)
    {
        var ct = context.CancellationToken;
        await using var command = context.Connection.CreateCommand();
        command.CommandText = BuildFileSql(lastFile, lastOffset);
        // Reading a full set of XEL files can be slow, especially after a reset with no bookmark,
        // so this allows 120 seconds.
        command.CommandTimeout = 120;

        var events = new List<string>();
        string? file = lastFile;
        long? offset = lastOffset;
        await using (var reader = await command.ExecuteReaderAsync(ct).ConfigureAwait(false))
        {
            while (await reader.ReadAsync(ct).ConfigureAwait(false))
            {
                // Column 0 is NULL for the rows that were kept only for the bookmark.
                if (!reader.IsDBNull(0))
                    events.Add(reader.GetString(0));
                // The rn = 1 row is the newest event read, whether or not it is a deadlock. Its
                // file name and offset become the next bookmark. If no rows come back, the
                // incoming bookmark is kept unchanged.
                if (Convert.ToInt64(reader.GetValue(3), CultureInfo.InvariantCulture) == 1)
                {
                    file = reader.GetString(1);
                    offset = Convert.ToInt64(reader.GetValue(2), CultureInfo.InvariantCulture);
                }
            }
        }

        // Events that have no timestamp, no xml_report, or no readable deadlock element parse to
        // null and are removed by OfType.
        var parsed = events.Select(e => XElement.Parse(e))
            .Select(DeadlockParser.ParseEvent)
            .OfType<DeadlockEvent>()
            .Where(d => d.Time > since)
            .OrderBy(d => d.Time)
            .ToList();

        return new DeadlockSnapshot
        {
            CapturedAt = context.Now,
            NewDeadlocks = parsed.Where(d => !d.IsOwn).ToList(),
            LastEventTime = parsed.Count > 0 ? parsed[^1].Time : since,
            LastFileName = file,
            LastFileOffset = offset,
        };
    }

    private static async Task<DeadlockSnapshot> ReadRingBufferAsync(
        CollectorContext context, DateTimeOffset since)
    {
        var buffers = await Db.QueryAsync(
                context.Connection, RingBufferSql, r => r.NullableString(0), context.CancellationToken)
            .ConfigureAwait(false);

        var parsed = new List<DeadlockEvent>();
        // Only the first row is used. If the session or its ring_buffer target is missing, no row
        // comes back, so there are no deadlocks and the watermark stays the same.
        var text = buffers.FirstOrDefault();
        if (text is not null)
        {
            // Only direct event children of the buffer root are read. The buffer holds every
            // system_health event, so they are filtered by name here, unlike the file path, which
            // filters in SQL.
            parsed = XElement.Parse(text).Elements("event")
                .Where(e => (string?)e.Attribute("name") == "xml_deadlock_report")
                .Select(DeadlockParser.ParseEvent)
                .OfType<DeadlockEvent>()
                .Where(d => d.Time > since)
                .OrderBy(d => d.Time)
                .ToList();
        }

        return new DeadlockSnapshot
        {
            CapturedAt = context.Now,
            NewDeadlocks = parsed.Where(d => !d.IsOwn).ToList(),
            LastEventTime = parsed.Count > 0 ? parsed[^1].Time : since,
            // No bookmarking on this path: each cycle is filtered to events
            // strictly newer than LastEventTime.
        };
    }
}

/// <summary>Parses one xml_deadlock_report event; returns null when the event
/// holds no readable deadlock graph.</summary>
internal static class DeadlockParser
{
    public static DeadlockEvent? ParseEvent(XElement evt)
    {
        var timestamp = (string?)evt.Attribute("timestamp");
        var report = evt.Elements("data")
            .FirstOrDefault(d => (string?)d.Attribute("name") == "xml_report")
            ?.Element("value");
        if (timestamp is null || report is null) return null;

        // On-premises: the value element holds the deadlock element directly.
        // Azure SQL Database: the value element wraps the deadlock element
        // (and its whole subtree) as escaped XML text. Unwrap and re-parse.
        var deadlock = report.Element("deadlock") ??
                       TryParse(report.Value)?.DescendantsAndSelf("deadlock").FirstOrDefault();
        if (deadlock is null) return null;

        // victim-list carries one or more victimProcess ids; older servers put
        // a single victim="" attribute on the deadlock element.
        var victims = deadlock.Element("victim-list")
            ?.Elements("victimProcess").Select(v => (string?)v.Attribute("id")).ToHashSet()
            ?? new HashSet<string?> { (string?)deadlock.Attribute("victim") };

        // inputbuf carries the statement text, usually with a leading newline
        // and tab indentation, which trims to the statement.
        var processes = deadlock.Element("process-list")
            ?.Elements("process")
            .Select(p => new DeadlockProcess
            {
                Id = (string?)p.Attribute("id") ?? "?",
                IsVictim = victims.Contains((string?)p.Attribute("id")),
                SessionId = (int?)p.Attribute("spid"),
                DatabaseName = (string?)p.Attribute("currentdbname") ?? (string?)p.Attribute("currentdb"),
                LoginName = (string?)p.Attribute("loginname"),
                HostName = (string?)p.Attribute("hostname"),
                ClientApp = (string?)p.Attribute("clientapp"),
                IsolationLevel = (string?)p.Attribute("isolationlevel"),
                WaitResource = (string?)p.Attribute("waitresource"),
                LockMode = (string?)p.Attribute("lockMode"),
                InputBuffer = p.Element("inputbuf")?.Value.Trim(),
            }).ToList() ?? new List<DeadlockProcess>();

        return new DeadlockEvent
        {
            // Offset-less timestamps are taken as UTC; any offset is
            // normalized to UTC.
            Time = DateTimeOffset.Parse(timestamp, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal),
            Processes = processes,
            GraphXml = deadlock.ToString(SaveOptions.DisableFormatting),
        };
    }

    // Any malformed report yields null and the event is skipped.
    private static XElement? TryParse(string text)
    {
        // Only XML syntax errors are absorbed here. The caller treats null as "no deadlock
        // element" and skips the event.
        try { return XElement.Parse(text); }
        catch (System.Xml.XmlException) { return null; }
    }
}
