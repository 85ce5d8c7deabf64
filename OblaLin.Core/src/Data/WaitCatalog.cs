/*
 * Classifies SQL Server wait type names in two independent ways. IsBenign asks whether a wait is
 * background noise: first an exact, case-insensitive lookup in a fixed set, then a check against a
 * few case-insensitive prefixes. Categorize upper-cases the name and then tries exact names before
 * ordered prefix tests, falling back to Other. The two methods share only read-only static data,
 * so they can be called in any order. A wait can be benign and still fall into a specific
 * category.
 */
using System.Collections.Frozen;

namespace OblaLin.Core.Data;

/// <summary>
/// Facts about individual SQL Server wait types: whether a wait is part of normal idle
/// operation and should therefore be left out of the top-wait list, and which resource
/// area it belongs to.
/// </summary>
public static class WaitCatalog
{
    /// <summary>
    /// Waits that appear constantly on a healthy server and carry no bottleneck information.
    /// </summary>
    private static readonly FrozenSet<string> Benign = FrozenSet.ToFrozenSet(
    [
        "BROKER_EVENTHANDLER", "BROKER_RECEIVE_WAITFOR", "BROKER_TASK_STOP",
        "BROKER_TO_FLUSH", "BROKER_TRANSMITTER", "CHECKPOINT_QUEUE", "CHKPT",
        "CLR_AUTO_EVENT", "CLR_MANUAL_EVENT", "CLR_SEMAPHORE", "CXCONSUMER",
        "DBMIRROR_DBM_EVENT", "DBMIRROR_EVENTS_QUEUE", "DBMIRROR_WORKER_QUEUE",
        "DBMIRRORING_CMD", "DIRTY_PAGE_POLL", "DISPATCHER_QUEUE_SEMAPHORE",
        "EXECSYNC", "FSAGENT", "FT_IFTS_SCHEDULER_IDLE_WAIT", "FT_IFTSHC_MUTEX",
        "HADR_CLUSAPI_CALL", "HADR_FILESTREAM_IOMGR_IOCOMPLETION", "HADR_LOGCAPTURE_WAIT",
        "HADR_NOTIFICATION_DEQUEUE", "HADR_TIMER_TASK", "HADR_WORK_QUEUE",
        "KSOURCE_WAKEUP", "LAZYWRITER_SLEEP", "LOGMGR_QUEUE", "MEMORY_ALLOCATION_EXT",
        "ONDEMAND_TASK_QUEUE", "PREEMPTIVE_HADR_LEASE_MECHANISM", "PREEMPTIVE_OS_FLUSHFILEBUFFERS",
        "PREEMPTIVE_SP_SERVER_DIAGNOSTICS", "PREEMPTIVE_XE_GETTARGETSTATE", "PVS_PREALLOCATE",
        "REDO_THREAD_PENDING_WORK", "REQUEST_FOR_DEADLOCK_SEARCH", "RESOURCE_QUEUE",
        "SERVER_IDLE_CHECK", "SNI_HTTP_ACCEPT", "SOS_WORK_DISPATCHER", "SP_SERVER_DIAGNOSTICS_SLEEP",
        "SQLTRACE_BUFFER_FLUSH", "SQLTRACE_INCREMENTAL_FLUSH_SLEEP", "SQLTRACE_WAIT_ENTRIES",
        "UCS_SESSION_REGISTRATION", "VDI_CLIENT_OTHER", "WAIT_FOR_RESULTS", "WAITFOR",
        "WAITFOR_TASKSHUTDOWN", "WAIT_XTP_CKPT_CLOSE", "WAIT_XTP_HOST_WAIT",
        "WAIT_XTP_OFFLINE_CKPT_NEW_LOG", "WAIT_XTP_RECOVERY", "XE_BUFFERMGR_ALLPROCESSED_EVENT",
        "XE_DISPATCHER_JOIN", "XE_DISPATCHER_WAIT", "XE_LIVE_TARGET_TVF", "XE_TIMER_EVENT",
        "Total"
    ], StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// These prefixes are consulted only after the exact set misses. The comparison ignores case,
    /// so "sleep_task" counts as benign just like "SLEEP_TASK".
    /// </summary>
    private static readonly string[] BenignPrefixes = ["SLEEP_", "QDS_", "PWAIT_", "PARALLEL_REDO_"];

    /// <summary><c>true</c> if <paramref name="waitType"/> is part of background operation rather than a symptom.</summary>
    public static bool IsBenign(string waitType)
    {
        // A null name throws instead of returning false, so callers must filter nulls themselves.
        ArgumentNullException.ThrowIfNull(waitType);
        // The frozen set was built with OrdinalIgnoreCase, so "cxconsumer" matches "CXCONSUMER"
        // here without any normalisation.
        return Benign.Contains(waitType) ||
               BenignPrefixes.Any(p => waitType.StartsWith(p, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Maps a wait type to a resource area.
    /// </summary>
    public static WaitCategory Categorize(string waitType)
    {
        ArgumentNullException.ThrowIfNull(waitType);
        // Upper-casing once lets the case-sensitive switch constants and the Ordinal StartsWith
        // tests below behave case-insensitively. For example, "lck_m_x" becomes "LCK_M_X" and is
        // classed as Locks.
        var upper = waitType.ToUpperInvariant();

        // Arms are tried top to bottom and the first match wins, so exact names are always checked
        // before any prefix. Only HADR_SYNC_COMMIT* maps to AvailabilityGroups; other HADR_ names
        // fall through to Other. "PREEMPTIVE_OS_FLUSHFILEBUFFERS" is benign yet still maps to
        // Preemptive here.
        return upper switch
        {
            "THREADPOOL" => WaitCategory.WorkerThreads,
            "SOS_SCHEDULER_YIELD" => WaitCategory.Cpu,
            "CXPACKET" or "EXCHANGE" or "CXSYNC_PORT" or "CXSYNC_CONSUMER" => WaitCategory.Parallelism,
            "WRITELOG" or "LOGBUFFER" => WaitCategory.TransactionLog,
            "CMEMTHREAD" or "RESOURCE_SEMAPHORE" or "RESOURCE_SEMAPHORE_QUERY_COMPILE" => WaitCategory.Memory,
            "NETWORKIO" or "ASYNC_NETWORK_IO" => WaitCategory.Network,
            "ASYNC_IO_COMPLETION" or "BACKUPIO" or "IO_COMPLETION" => WaitCategory.OtherIo,
            var w when w.StartsWith("LCK_M_", StringComparison.Ordinal) => WaitCategory.Locks,
            var w when w.StartsWith("PAGEIOLATCH_", StringComparison.Ordinal) => WaitCategory.BufferIo,
            var w when w.StartsWith("PAGELATCH_", StringComparison.Ordinal) => WaitCategory.PageLatch,
            var w when w.StartsWith("LATCH_", StringComparison.Ordinal) => WaitCategory.Latch,
            var w when w.StartsWith("HADR_SYNC_COMMIT", StringComparison.Ordinal) => WaitCategory.AvailabilityGroups,
            var w when w.StartsWith("PREEMPTIVE_", StringComparison.Ordinal) => WaitCategory.Preemptive,
            _ => WaitCategory.Other
        };
    }
}
