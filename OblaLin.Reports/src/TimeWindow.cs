namespace OblaLin.Reports;

using System.Globalization;

/// <summary>
/// Oversættelse af et klokkeslæt i analysevinduet til et tidspunkt i UTC, og
/// udvælgelse af den datakilde der er brug for til vinduet.
/// </summary>
/// <remarks>
/// Indtastningen er lokal; vinduet regnes i UTC.
/// </remarks>
public static class TimeWindow
{
    /// <summary>Format på de felter formularen sender – dato, tid, uden sekunder.</summary>
    public const string InputFormat = "yyyy-MM-dd'T'HH:mm";

    /// <summary>Rå data når vinduet starter inden for de seneste <paramref name="rawDays"/> dage, ellers timedata.</summary>
    public static WindowResolution ChooseResolution(DateTimeOffset from, DateTimeOffset now, int rawDays) =>
        from >= now.AddDays(-rawDays) ? WindowResolution.Raw : WindowResolution.Hourly;

    /// <summary>Læser vinduets fra/til ud fra indtastningen; <see langword="false"/> og en fejl ved ugyldig.</summary>
    public static bool TryParse(string? from, string? to, TimeZoneInfo zone, out DateTimeOffset fromUtc, out DateTimeOffset toUtc, out string? error)
    {
        ArgumentNullException.ThrowIfNull(zone);
        // Both outputs get a value up front because a failed first parse skips the second call.
        toUtc = fromUtc = default;
        if (!TryLocal(from, zone, out fromUtc) || !TryLocal(to, zone, out toUtc))
        {
            error = "Angiv fra og til som dato og klokkeslæt.";
            return false;
        }

        // The order matters: a reversed window is reported as such before the length check, and a
        // window of exactly 31 days is still allowed.
        error = toUtc <= fromUtc ? "Til skal ligge efter fra."
            : toUtc - fromUtc > MaxLength ? $"Højst {MaxLength.TotalDays:0} dage ad gangen." : null;
        return error is null;
    }

    /// <summary>Et UTC-tidspunkt i formularens lokale format.</summary>
    public static string ToInput(DateTimeOffset utc, TimeZoneInfo zone)
    {
        ArgumentNullException.ThrowIfNull(zone);
        return TimeZoneInfo.ConvertTime(utc, zone).ToString(InputFormat, CultureInfo.InvariantCulture);
    }

    /// <summary>Genveje til de hyppige spørgsmål – altid ud fra nuet i <paramref name="zone"/>.</summary>
    public static (DateTimeOffset From, DateTimeOffset To)? Preset(string name, DateTimeOffset now, TimeZoneInfo zone)
    {
        ArgumentNullException.ThrowIfNull(zone);
        // Day boundaries come from local time, so "today" follows the zone's calendar, not UTC.
        var local = TimeZoneInfo.ConvertTime(now, zone);
        var today = local.Date;
        return name switch
        {
            // Seneste time.
            "seneste-time" => (now.AddHours(-1), now),
            // Fra midnat til kl. 6 – eller til nu, hvis klokken endnu ikke er 6.
            "i-nat" => (Utc(today, zone), local.Hour >= 6 ? Utc(today.AddHours(6), zone) : now),
            // I går, fra midnat til midnat.
            "i-gaar" => (Utc(today.AddDays(-1), zone), Utc(today, zone)),
            _ => null,
        };
    }

    /// <summary>Et vindue på en halv time til hver side af <paramref name="utc"/> – sessionsanalysens.</summary>
    public static (DateTimeOffset From, DateTimeOffset To) Around(DateTime utc)
    {
        // The value is treated as UTC whatever its Kind, so a Local DateTime is not shifted.
        var at = new DateTimeOffset(DateTime.SpecifyKind(utc, DateTimeKind.Utc));
        return (at.AddMinutes(-30), at.AddMinutes(30));
    }

    /// <summary>Lokal indtastning til UTC; spring-timen der ikke eksisterer officielt rykkes en time frem.</summary>
    static bool TryLocal(string? value, TimeZoneInfo zone, out DateTimeOffset utc)
    {
        utc = default;
        // Seconds are accepted as well, so values written back with seconds still parse.
        if (!DateTime.TryParseExact(value, [InputFormat, InputFormat + ":ss"],
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var local))
        {
            return false;
        }

        // A local time inside the spring gap, e.g. 02:30 on the changeover night, becomes 03:30
        // before conversion, because converting a time that does not exist throws.
        if (zone.IsInvalidTime(local))
        {
            local = local.AddHours(1);
        }

        utc = Utc(local, zone);
        return true;
    }

    /// <summary>Lokalt tidspunkt til UTC med <see cref="TimeSpan.Zero"/> offset.</summary>
    static DateTimeOffset Utc(DateTime local, TimeZoneInfo zone) =>
        new(TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(local, DateTimeKind.Unspecified), zone), TimeSpan.Zero);

    /// <summary>Længste tilladte vindue.</summary>
    public static readonly TimeSpan MaxLength = TimeSpan.FromDays(31);
}
