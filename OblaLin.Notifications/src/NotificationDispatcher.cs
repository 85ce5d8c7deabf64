using Microsoft.Extensions.Logging;
using OblaLin.Core.Findings;

namespace OblaLin.Notifications;

public interface INotificationChannel
{
    string Name { get; }
    Severity MinSeverity { get; }
    Task SendAsync(IReadOnlyList<Notification> notifications, CancellationToken cancellationToken);

    /// <summary>Når kanalen ikke tæller mod timesloftet (<see cref="NotificationOptions.MaxMessagesPerHour"/>, pr. kanal). Standarden er begrænset.</summary>
    public bool Unlimited => false;
}

/// <summary>
/// Filtrerer efter alvor, sender til hver kanal og holder et løbende
/// timesloft <b>pr. kanal for sig</b>. En fejlende kanal påvirker ikke
/// de andre; undertrykte notifikationer tælles og logges.
/// </summary>
public sealed partial class NotificationDispatcher
{
    private readonly IEnumerable<INotificationChannel> _channels;
    private NotificationOptions _options;
    private TimeProvider _time;
    private readonly Dictionary<string, Queue<DateTimeOffset>> _sent = new();
    private readonly Dictionary<string, int> _suppressed = new();
    private readonly Lock _lock = new();
    private ILogger<NotificationDispatcher> _logger;
    public NotificationDispatcher(IEnumerable<INotificationChannel> channels, NotificationOptions options, TimeProvider time, ILogger<NotificationDispatcher> logger)
    {
        _channels = channels;
        _options = options;
        _time = time;
        _logger = logger;
    }

    public async Task DispatchAsync(IReadOnlyList<Notification> notifications, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(notifications);
        foreach (var channel in _channels)
        {
            var relevant = notifications.Where(n => IsRelevant(channel, n)).ToList();
            if (relevant.Count == 0)
            {
                continue;
            }

            // En kanal uden loft sender altid.
            if (!channel.Unlimited && !TryReserve(channel.Name, relevant.Count))
            {
                continue;
            }

            try
            {
                await channel.SendAsync(relevant, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                // En defekt kanal skal ikke ramme de andre — loggen
                // siger hvad der skete.
                LogSendFailed(_logger, exception, channel.Name, relevant.Count);
            }
        }
    }

    private bool IsRelevant(INotificationChannel channel, Notification n) => n.Kind switch
    {
        NotificationKind.FindingOpened => n.Severity >= channel.MinSeverity,
        NotificationKind.FindingResolved => _options.NotifyResolved && n.Severity >= channel.MinSeverity,
        _ => true,
    };

    /// <summary>Reserverer plads i kanalens timevindue, eller melder nej og lægger de <c>count</c> notifikationer til i <see cref="Suppressed"/>.</summary>
    private bool TryReserve(string channel, int count)
    {
        using var guard = _lock.EnterScope();
        var now = _time.GetUtcNow();
        if (!_sent.TryGetValue(channel, out var window))
        {
            _sent[channel] = window = new Queue<DateTimeOffset>();
        }

        while (window.Count > 0 && window.Peek() < now.AddHours(-1))
        {
            window.Dequeue();
        }

        if (window.Count >= _options.MaxMessagesPerHour)
        {
            _suppressed[channel] = _suppressed.GetValueOrDefault(channel) + count;
            LogSuppressed(_logger, channel, count, _options.MaxMessagesPerHour);
            return false;
        }

        window.Enqueue(now);
        return true;
    }

    /// <summary>Øjebliksbillede af undertrykte notifikationer pr. kanal siden processtart.</summary>
    public IReadOnlyDictionary<string, int> Suppressed
    {
        get { using var guard = _lock.EnterScope(); return new Dictionary<string, int>(_suppressed); }
    }

    [LoggerMessage(Level = LogLevel.Error, Message = "Notification channel {Channel} failed to send {Count} notifications")]
    private static partial void LogSendFailed(ILogger logger, Exception exception, string channel, int count);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Notification channel {Channel}: {Count} notifications suppressed, over {Max} messages per hour")]
    private static partial void LogSuppressed(ILogger logger, string channel, int count, int max);
}
