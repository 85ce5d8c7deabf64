using OblaLin.Core.Findings;
using System.Diagnostics;
using System.Runtime.Versioning;

namespace OblaLin.Notifications;

/// <summary>
/// EventLog-kanalens sink — en abstraktion så kanalens event-id-kode
/// er testbar på alle platforme (selve
/// <c>System.Diagnostics.EventLog</c>-skrivningen kræver Windows og
/// bor derfor i <see cref="WindowsEventLogWriter"/>).
/// </summary>
public interface IEventLogWriter
{
    /// <summary>
    /// The source and eventId are passed through unchanged, so callers choose them per event.
    /// </summary>
    void Write(string source, string message, EventLevel level, int eventId);
}

/// <summary>Produktionssinken: skriver posten til Windows EventLog.</summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsEventLogWriter : IEventLogWriter
{
    public void Write(string source, string message, EventLevel level, int eventId)
    {
        EventLog.WriteEntry(source, message, level switch
        {
            EventLevel.Warning => EventLogEntryType.Warning,
            EventLevel.Error => EventLogEntryType.Error,
            _ => EventLogEntryType.Information,
        }, eventId);
    }
}

/// <summary>
/// Skriver notifikationerne til Windows EventLog, så kundens
/// overvågningsplatform kan samle dem op — et alternativ til et
/// webhook. Event-id'et koder <i>hvad</i>, ikke kun <i>hvor alvorlig</i>:
/// <list type="bullet">
/// <item>1000 + alvoren — fund åbnet</item>
/// <item>2000 — fund løst</item>
/// <item>3000 — instans utilgængelig</item>
/// <item>3001 — instans genetableret</item>
/// </list>
/// </summary>
public sealed class EventLogChannel : INotificationChannel
{
    /// <summary>Starten på event-id'erne for åbnede fund; alvoren lægges til.</summary>
    public const int FindingOpenedBase = 1000;

    public const int FindingResolved = 2000;
    public const int InstanceUnreachable = 3000;
    public const int InstanceRecovered = 3001;

    private readonly EventLogOptions _options;
    private readonly IEventLogWriter _writer;

    public EventLogChannel(EventLogOptions options, IEventLogWriter writer)
    {
        _options = options;
        _writer = writer;
    }

    public string Name => "eventlog";
    public Severity MinSeverity => _options.MinSeverity;

    /// <summary>EventLog tæller ikke mod det globale timesloft.</summary>
    public bool Unlimited => true;

    public Task SendAsync(IReadOnlyList<Notification> notifications, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(notifications);

        foreach (var n in notifications)
        {
            var (eventId, level) = Classify(n);
            _writer.Write(_options.Source, Message(n), level, eventId);
        }

        return Task.CompletedTask;
    }

    public static (int EventId, EventLevel Level) Classify(Notification n)
    {
        ArgumentNullException.ThrowIfNull(n);
        return n.Kind switch
        {
            NotificationKind.FindingOpened => (
                FindingOpenedBase + (int)n.Severity,
                // Alvoren følger med til posttypen — ellers er en
                // alvorlig hændelse bare stille i loggen.
                n.Severity switch
                {
                    Severity.Medium => EventLevel.Warning,
                    Severity.High or Severity.Critical => EventLevel.Error,
                    _ => EventLevel.Information,
                }),
            NotificationKind.FindingResolved => (FindingResolved, EventLevel.Information),
            NotificationKind.InstanceUnreachable => (InstanceUnreachable, EventLevel.Error),
            _ => (InstanceRecovered, EventLevel.Information),
        };
    }

    public static string Message(Notification n)
    {
        ArgumentNullException.ThrowIfNull(n);

        var text = new System.Text.StringBuilder(Texts.Headline(n)).Append("\r\n\r\n");
        static void Line(string name, string? value, ref System.Text.StringBuilder text)
        {
            if (!string.IsNullOrEmpty(value))
            {
                text.Append(name).Append(": ").Append(value).Append("\r\n");
            }
        }

        Line("Instans", n.Instance, ref text);
        Line("Regel", n.RuleId, ref text);
        Line("Emne", n.Subject, ref text);
        Line("Alvor", n.Kind is NotificationKind.FindingOpened or NotificationKind.FindingResolved ? Texts.Severity(n.Severity) : null, ref text);
        Line("Beskrivelse", n.Summary, ref text);
        Line("Link", n.Url?.ToString(), ref text);
        return text.ToString();
    }
}
