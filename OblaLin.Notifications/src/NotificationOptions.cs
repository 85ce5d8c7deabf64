using OblaLin.Core.Findings;

namespace OblaLin.Notifications;

/// <summary>
/// Notifikationskonfigurationen (<c>OblaLin:Notifications</c>): hver
/// kanal har sin egen aktivering og alvorsgrænse, og <c>WebUrl</c> er
/// basisadressen for deep-links.
/// </summary>
public sealed class NotificationOptions
{
    /// <summary>
    /// The Teams error message names keys under this same path.
    /// </summary>
    public const string SectionName = "OblaLin:Notifications";

    /// <summary>Basisadressen for deep-links; uden den får notifikationerne intet link.</summary>
    public Uri? WebUrl { get; set; }

    /// <summary>Send "fund løst"-notifikationer (filtreret på alvor); slå fra hvis kun nye fund skal meldes.</summary>
    public bool NotifyResolved { get; set; } = true;

    /// <summary>Loftet for beskeder pr. kanal pr. time.</summary>
    public int MaxMessagesPerHour { get; set; } = 20;

    /// <summary>
    /// The sub-options are created up front, so a missing section leaves the defaults in place
    /// instead of null.
    /// </summary>
    public EmailOptions Email { get; set; } = new();
    public TeamsOptions Teams { get; set; } = new();
    public WebhookOptions Webhook { get; set; } = new();
    public EventLogOptions EventLog { get; set; } = new();
}

/// <summary>
/// Off by default. Once enabled, it reports Medium severity and above unless configured otherwise.
/// </summary>
public sealed class EventLogOptions
{
    public bool Enabled { get; set; }

    /// <summary>Event-kilden i Windows EventLog.</summary>
    public string Source { get; set; } = "OblaLin Pro";

    public Severity MinSeverity { get; set; } = Severity.Medium;
}
