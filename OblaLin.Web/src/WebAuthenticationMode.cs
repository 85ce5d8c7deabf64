namespace OblaLin.Web;

/// <summary>De værdier <see cref="WebOptions.Authentication"/> kan have.</summary>
public static class WebAuthenticationMode
{
    /// <summary>Windows-godkendelse (Negotiate), med API-tokens til API'et.</summary>
    public const string Windows = "Windows";

    /// <summary>Ingen godkendelse; kun tilladt i Development.</summary>
    public const string None = "None";
}
