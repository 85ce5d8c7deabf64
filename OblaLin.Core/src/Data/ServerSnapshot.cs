/*
 * Immutable record of server facts captured at one moment; start time and CPU count are required,
 * while scheduler, NUMA, memory and VM fields may stay null.
 */
using System;

namespace OblaLin.Core.Data;

public sealed record ServerSnapshot
{
    public required DateTimeOffset CapturedAt { get; init; }
    public required DateTime SqlServerStartTime { get; init; }
    public required int LogicalCpuCount { get; init; }
    public int? VisibleOnlineSchedulers { get; init; }
    public int? NumaNodeCount { get; init; }
    public long? PhysicalMemoryMb { get; init; }
    public string? VirtualMachineType { get; init; }
}
