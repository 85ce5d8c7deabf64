/*
 * Dotted string keys for metrics, grouped by prefix: cpu, memory, connections, blocking, workload
 * and tempdb. Renaming a value changes the key itself, not just the C# name.
 */
using System.Text.Json;

namespace OblaLin.Repository;

public static class Metrics
{
    public const string CpuSqlServer = "cpu.sqlserver";
    public const string CpuOther = "cpu.other";
    public const string PageLifeExpectancy = "memory.ple";
    public const string MemoryGrantsPending = "memory.grants_pending";
    public const string UserConnections = "connections.user";
    public const string ProcessesBlocked = "blocking.processes";
    public const string BatchRequestsPerSecond = "workload.batch_requests";
    public const string CompilationsPerSecond = "workload.compilations";
    /// <summary>
    /// Megabyte figures carry the _mb suffix in their key.
    /// </summary>
    public const string TempdbUsedMegabytes = "tempdb.used_mb";
    public const string VersionStoreMegabytes = "tempdb.version_store_mb";
}
