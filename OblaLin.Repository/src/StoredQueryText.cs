namespace OblaLin.Repository;

/// <summary>A distinct query text, by its fingerprint, shared across servers.</summary>
public sealed record StoredQueryText(
    string QueryKey,
    string DatabaseName,
    string QueryText,
    DateTime FirstSeenAt,
    DateTime LastSeenAt);
