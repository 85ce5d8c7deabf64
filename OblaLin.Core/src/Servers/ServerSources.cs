namespace OblaLin.Core.Servers;

/// <summary>Værdier for `Source` på en `Server`-række.</summary>
public static class ServerSources
{
    /// <summary>
    /// Stored Source values; must match existing rows.
    /// </summary>
    public const string Web = "Web";
    public const string SqlHost = "SqlHost";
}
