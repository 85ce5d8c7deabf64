namespace OblaLin.Repository;

/// <summary>One AX sequence observation, as read back out of local history.</summary>
public sealed record StoredAxSequenceSample(
    string DatabaseName,
    char Kind,
    string SequenceKey,
    DateTime SampledAt,
    long Value);
