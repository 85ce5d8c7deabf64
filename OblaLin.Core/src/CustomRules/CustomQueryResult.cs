namespace OblaLin.Core.CustomRules;

/// <summary>
/// Resultaterne af de forespørgsler, brugerreglerne har bedt om, efter navn.
/// </summary>
public sealed record CustomQueryResults(IReadOnlyDictionary<string, CustomQueryResult> Results);

/// <summary>
/// Resultatet af én forespørgsel som rækker af kolonnenavn til værdi (null, hvor SQL
/// giver NULL), med eventuel fejl, manglende rettighed, afkortning eller grund til,
/// at forespørgslen ikke er relevant.
/// </summary>
public sealed record CustomQueryResult(
    IReadOnlyList<IReadOnlyDictionary<string, string?>> Rows,
    string? Error = null,
    bool PermissionDenied = false,
    bool Truncated = false,
    string? NotRelevant = null);
