/*
 * Categories that wait types are sorted into; Other is first, so it is the default (zero).
 */
namespace OblaLin.Core.Data;

/// <summary>Kategorier for ventetyper.</summary>
public enum WaitCategory
{
    Other,
    Cpu,
    WorkerThreads,
    Parallelism,
    Locks,
    BufferIo,
    PageLatch,
    Latch,
    TransactionLog,
    Memory,
    Network,
    OtherIo,
    AvailabilityGroups,
    Preemptive,
}
