namespace OblaLin.Agent.Hub;

/// <summary>Deling med OblaLin Hub (<c>OblaLin:Hub</c>). Intet sendes uden en gyldig licens.</summary>
public sealed class HubOptions
{
    public bool Enabled { get; set; }

    public Uri? Url { get; set; }

    /// <summary>Licensteksten (<c>SQLI1.…</c>), som den er udstedt; den verificeres med programmets egne nøgler.</summary>
    public string? License { get; set; }

    /// <summary>Send forespørgselstekst, logins og værtsnavne; ellers erstattes de af [udeladt].</summary>
    public bool SendSensitive { get; set; }

    public TimeSpan SyncInterval { get; set; } = TimeSpan.FromMinutes(1);
}
