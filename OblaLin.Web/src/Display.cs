using System.Globalization;
using Microsoft.Extensions.Options;
using OblaLin.Core.Findings;
using OblaLin.Core.Instances;

namespace OblaLin.Web;

/// <summary>
/// Formatering til HTML-visning — rå UTC-tid formateres her ved render.
/// Tidszonen hentes fra web-konfigurationen (WebOptions.TimeZone), så alle
/// dele af applikationen taler samme sprog.
/// Beslutningslogik findes ikke her.
/// </summary>
public sealed class Display(IOptions<WebOptions> options)
{
    private static readonly CultureInfo Danish = CultureInfo.GetCultureInfo("da-DK");
    /// <summary>
    /// This runs once per instance, so an unknown zone id throws when Display is constructed. A
    /// null or empty setting falls back to the server's local zone.
    /// </summary>
    private readonly TimeZoneInfo _zone =
        options.Value.TimeZone is { Length: > 0 } tz
            ? TimeZoneInfo.FindSystemTimeZoneById(tz)
            : TimeZoneInfo.Local;

    /// <summary>Den konfigurerede visnings-tidszone.</summary>
    public TimeZoneInfo Zone => _zone;

    /// <summary>UTC-tidspunkt → konfigureret zone, fx "21-07-2026 09:14".</summary>
    public string Time(DateTime? utc) => utc is { } t
        ? TimeZoneInfo.ConvertTimeFromUtc(
            DateTime.SpecifyKind(t, DateTimeKind.Utc), _zone).ToString("dd-MM-yyyy HH:mm", Danish)
        : "–";

    /// <summary>"hvor længe siden", i dansk, fx "3 timer siden" (relativt nuet — konverteringen er uden betydning).</summary>
    public string Ago(DateTime? utc)
    {
        // Null reads "aldrig" here but "–" in Time.
        if (utc is not { } t) return "aldrig";
        // A time in the future gives a negative span, which falls under the first check and reads
        // "lige nu". The value is assumed to already be UTC, since its Kind is not checked.
        TimeSpan d = DateTime.UtcNow - t;
        if (d.TotalMinutes < 2) return "lige nu";
        // Each unit is used up to twice its size, and "0" rounds the value. For example, 119.6
        // minutes shows as "120 min. siden", and 47 hours shows as "47 timer siden".
        if (d.TotalHours < 2) return $"{d.TotalMinutes:0} min. siden";
        if (d.TotalDays < 2) return $"{d.TotalHours:0} timer siden";
        return $"{d.TotalDays:0} dage siden";
    }

    /// <summary>Tal med dansk tusind-/decimal-format, fx 1.234,5.</summary>
    public static string Number(double value, int decimals = 0)
        => value.ToString("N" + decimals, Danish);

    /// <summary>Alvor som læselig tekst.</summary>
    public static string SeverityName(Severity severity) => severity switch
    {
        Severity.Critical => "Kritisk",
        Severity.High => "Høj",
        Severity.Medium => "Middel",
        Severity.Low => "Lav",
        _ => "Info",
    };

    /// <summary>Alvor som CSS-klassen webvisningen farver efter.</summary>
    public static string SeverityClass(Severity? severity) => severity switch
    {
        Severity.Critical => "sev-critical",
        Severity.High => "sev-high",
        Severity.Medium => "sev-medium",
        Severity.Low => "sev-low",
        Severity.Info => "sev-info",
        _ => "sev-ok" // ingen fund
    };

    /// <summary>ProductVersion → læselig udgave; ukendt → "Ukendt version"; Azure dækkes af edition-feltet.</summary>
    public static string Release(string productVersion, int? engineEdition = null)
    {
        // Azure (engine edition 8): ProductVersion siger intet om udgaven, den dækkes af Edition-feltet.
        if (engineEdition is (int)EngineEdition.AzureSqlManagedInstance)
        {
            // With edition 8, ProductVersion is never parsed.
            return SqlServerRelease.AzureSqlManagedInstance.DisplayName();
        }

        return SqlServerVersion.TryParse(productVersion, out var version)
            ? version.Release.DisplayName()
            : "Ukendt version";
    }
}
