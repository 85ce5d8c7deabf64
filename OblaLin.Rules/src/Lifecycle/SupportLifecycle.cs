using OblaLin.Core.Instances;

namespace OblaLin.Rules.Lifecycle;

/// <summary>Supportdatoer for en SQL Server-version (Microsoft, så de er faktuelle).</summary>
public sealed record SupportLifecycle(SqlServerRelease Release, DateOnly? MainstreamEnd, DateOnly? ExtendedEnd);
