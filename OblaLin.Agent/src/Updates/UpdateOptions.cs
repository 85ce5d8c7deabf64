using OblaLin.Licensing;
using OblaLin.Updates;

namespace OblaLin.Agent.Updates;

/// <summary>Programopdateringer og regelpakker (<c>OblaLin:Updates</c>).</summary>
public sealed class UpdateOptions
{
    public AppUpdateMode Mode { get; set; } = AppUpdateMode.Notify;

    /// <summary>Opdateringsfeeds: en lokal mappe eller en https-adresse; det første, der svarer, bruges.</summary>
    public IList<UpdateSource> Sources { get; } = [];

    public TimeSpan CheckInterval { get; set; } = TimeSpan.FromHours(6);

    /// <summary>Så længe en udgivelse skal have været ude, før den installeres stille.</summary>
    public TimeSpan NaturalWindow { get; set; } = TimeSpan.FromDays(7);

    /// <summary>Agentens datamappe; null er <see cref="UpdateDirectories.DefaultRoot"/>.</summary>
    public string? DataDirectory { get; set; }

    public UpdateDirectories Directories => new(DataDirectory ?? UpdateDirectories.DefaultRoot);

    /// <summary>Nøglerne manifester og regelpakker verificeres med: kun dem, der følger med programmet.</summary>
    public TrustedKeys Keys => TrustedKeys.Embedded();
}

/// <summary>Et opdateringsfeed.</summary>
public sealed class UpdateSource
{
    public Uri Uri { get; set; } = null!;
}
