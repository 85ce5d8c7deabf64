namespace OblaLin.Core.Data;

/// <summary>
/// Pairs a DMV snapshot with its computed delta from the previous collection cycle.
/// </summary>
public sealed record CumulativeSample<TSnapshot, TDelta>(TSnapshot Snapshot, TDelta Delta)
    where TSnapshot : class
    where TDelta : class;
