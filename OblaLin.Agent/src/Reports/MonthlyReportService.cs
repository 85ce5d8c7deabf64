namespace OblaLin.Agent.Reports;

using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using OblaLin.Agent.Updates;
using OblaLin.Notifications;
using OblaLin.Reports;
using OblaLin.Repository;

/// <summary>
/// Sender den månedlige rapport over SQL Server-miljøet med e-mail.
/// </summary>
public sealed partial class MonthlyReportService : BackgroundService
{
    /// <summary>Opsætningen.</summary>
    private readonly IOptions<ReportOptions> _options;

    /// <summary>SMTP-opsætningen.</summary>
    private readonly IOptions<NotificationOptions> _notifications;

    /// <summary>Stier (til sendestregen).</summary>
    private readonly IOptions<UpdateOptions> _updates;

    /// <summary>Datalageret.</summary>
    private readonly InsightRepository _repository;

    /// <summary>Maskinens egen klokke.</summary>
    private readonly TimeProvider _time;

    /// <summary>Logger.</summary>
    private readonly ILogger<MonthlyReportService> _logger;

    /// <summary>Initialiserer servicen.</summary>
    /// <param name="options">Opsætningen.</param>
    /// <param name="notifications">SMTP-opsætningen.</param>
    /// <param name="updates">Stier (til sendestregen).</param>
    /// <param name="repository">Datalageret.</param>
    /// <param name="time">Maskinens egen klokke.</param>
    /// <param name="logger">Logger.</param>
    public MonthlyReportService(
        IOptions<ReportOptions> options,
        IOptions<NotificationOptions> notifications,
        IOptions<UpdateOptions> updates,
        InsightRepository repository,
        TimeProvider time,
        ILogger<MonthlyReportService> logger)
    {
        this._options = options;
        this._notifications = notifications;
        this._updates = updates;
        this._repository = repository;
        this._time = time;
        this._logger = logger;
    }

    /// <inheritdoc />
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // The flag is read once. If the report is disabled, the service ends and does not check
        // again until a restart.
        if (!this._options.Value.Monthly.Enabled)
        {
            return;
        }

        // The first check comes 30 minutes after start, and then every 30 minutes. A report can
        // therefore go out up to about 30 minutes after its hour.
        using var timer = new PeriodicTimer(TimeSpan.FromMinutes(30), this._time);

        while (await timer.WaitForNextTickAsync(stoppingToken).ConfigureAwait(false))
        {
            try
            {
                await this.RunOnceAsync(stoppingToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // A failure is logged and the loop continues. No marker was written, so the next
                // tick tries again.
                LogFailed(this._logger, ex);
            }
        }
    }

    /// <summary>Tjekker om rapporten skal sendes, og sender den i givet fald.</summary>
    /// <param name="cancellationToken">Annulleringstoken.</param>
    /// <returns>True når rapporten faktisk blev sendt.</returns>
    public async Task<bool> RunOnceAsync(CancellationToken cancellationToken)
    {
        var settings = this._options.Value;
        // An unknown zone id throws. That error ends up in the loop's failure log on every tick.
        var zone = settings.TimeZone is { Length: > 0 } id ? TimeZoneInfo.FindSystemTimeZoneById(id) : TimeZoneInfo.Local;

        // Månedens nøgle som sendestreg på disken: en genstart sender så ikke to rapporter.
        var marker = Path.Combine(this._updates.Value.Directories.Root, "reports", "monthly-last.txt");
        // The stored key is trimmed, so a trailing newline from a hand edit still matches.
        var lastSent = System.IO.File.Exists(marker) ? (await System.IO.File.ReadAllTextAsync(marker, cancellationToken).ConfigureAwait(false)).Trim() : null;

        var period = DuePeriod(this._time.GetUtcNow(), zone, settings.Monthly.Day, settings.Monthly.Hour, lastSent);

        if (period is null)
        {
            return false;
        }

        var smtp = this._notifications.Value.Email;

        // The marker is not written here, so this warning repeats on every tick until setup is
        // complete.
        if (string.IsNullOrWhiteSpace(smtp.Host) || settings.Monthly.To.Count == 0)
        {
            LogNotConfigured(this._logger);
            return false;
        }

        var data = await ReportData.LoadAsync(this._repository, settings.Organization, period.From, period.To, zone, this._time, cancellationToken).ConfigureAwait(false);
        // The month name comes from the measured month's start in the report zone, not in UTC.
        var message = ReportMailer.Build(smtp, settings.Monthly.To, data, ReportMailer.MonthName(TimeZoneInfo.ConvertTime(period.From, zone)));

        await ReportMailer.SendAsync(smtp, message, cancellationToken).ConfigureAwait(false);

        // The marker is written only after a successful send. If writing it fails, the same report
        // goes out again on the next tick.
        System.IO.Directory.CreateDirectory(Path.GetDirectoryName(marker)!);
        await System.IO.File.WriteAllTextAsync(marker, period.Key, cancellationToken).ConfigureAwait(false);

        LogSent(this._logger, period.Key, settings.Monthly.To.Count);

        return true;
    }

    /// <summary>Finder rapportperioden der skal leveres nu, og ingen hvis der ikke er noget at levere.</summary>
    /// <param name="now">Nu.</param>
    /// <param name="zone">Rapportens tidszone (rapportmånedens sidste dag hører til dér, ikke i operativsystemets).</param>
    /// <param name="day">Dagen der sendes på (klemmes til 1-28, så også februar kommer med).</param>
    /// <param name="hour">Timen der sendes i (klemmes til 0-23).</param>
    /// <param name="lastSent">Den senest leverede periode, hvis nogen.</param>
    /// <returns>Perioden, eller <see langword="null"/>.</returns>
    public static Period? DuePeriod(DateTimeOffset now, TimeZoneInfo zone, int day, int hour, string? lastSent)
    {
        ArgumentNullException.ThrowIfNull(zone);

        // All date rules use wall-clock time in the report zone, not UTC.
        var local = TimeZoneInfo.ConvertTime(now, zone).DateTime;
        var thisMonth = new DateTime(local.Year, local.Month, 1, 0, 0, 0, DateTimeKind.Unspecified);
        var key = thisMonth.ToString("yyyy-MM", System.Globalization.CultureInfo.InvariantCulture);
        // For example, Day 5 and Hour 7 give 07:00 on the 5th. Day 31 is clamped to the 28th, and
        // Hour 30 to 23.
        var due = thisMonth.AddDays(Math.Clamp(day, 1, 28) - 1).AddHours(Math.Clamp(hour, 0, 23));

        // Once due, the report stays due for the rest of the month. A check missed during downtime
        // is caught up on a later tick, until the marker holds this month's key.
        if (lastSent == key || local < due)
        {
            return null;
        }

        // Den MÅLTE måned – det er måneden FØR den der sendes i.
        var previous = thisMonth.AddMonths(-1);

        // Each boundary gets the zone's offset for that date, so a daylight-saving change inside
        // the month is respected. For example, both June and July boundaries in Europe/Copenhagen
        // use +02:00.
        return new Period(key, new DateTimeOffset(previous, zone.GetUtcOffset(previous)), new DateTimeOffset(thisMonth, zone.GetUtcOffset(thisMonth)));
    }

    /// <summary>En rapportperiode.</summary>
    /// <param name="Key">Den sendende måneds nøgle (som sendestregen husker, fx <c>2026-07</c>).</param>
    /// <param name="From">Periodens start (den målte måneds start i tidszonens ur).</param>
    /// <param name="To">Periodens slut (den sendende måneds start i tidszonens ur).</param>
    public sealed record Period(string Key, DateTimeOffset From, DateTimeOffset To);

    /// <summary>{Month} er sendt til {Recipients} modtager(e).</summary>
    [LoggerMessage(Level = LogLevel.Information, Message = "Månedsrapporten ({Month}) er sendt til {Recipients} modtager(e).")]
    private static partial void LogSent(ILogger logger, string month, int recipients);

    /// <summary>Rapporten er slået til, men der mangler SMTP-server eller modtagere.</summary>
    [LoggerMessage(Level = LogLevel.Warning, Message = "Månedsrapporten er slået til, men der mangler SMTP-server (OblaLin:Notifications:Email:Host) eller modtagere (OblaLin:Reports:Monthly:To).")]
    private static partial void LogNotConfigured(ILogger logger);

    /// <summary>Rapporten kunne ikke sendes.</summary>
    [LoggerMessage(Level = LogLevel.Error, Message = "Månedsrapporten kunne ikke sendes.")]
    private static partial void LogFailed(ILogger logger, Exception exception);
}
