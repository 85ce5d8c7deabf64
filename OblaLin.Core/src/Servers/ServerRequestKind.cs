namespace OblaLin.Core.Servers;

/// <summary>
/// Forespørgselstyper, som agenten selv håndterer.
/// </summary>
public static class ServerRequestKind
{
    /// <summary>
    /// These values are compared case-sensitively by Handles, so their exact spelling matters.
    /// </summary>
    public const string ServerTest = "ServerTest";

    public const string SyntheticCheckRun = "SyntheticCheckRun";

    /// <summary>Alle typer, agenten selv håndterer.</summary>
    public static readonly IReadOnlyList<string> All = [ServerTest, SyntheticCheckRun];

    /// <summary>Om agenten selv håndterer typen; store og små bogstaver skelnes.</summary>
    public static bool Handles(string kind) => All.Contains(kind, StringComparer.Ordinal);
}
