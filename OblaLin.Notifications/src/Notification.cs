using OblaLin.Core.Findings;

namespace OblaLin.Notifications;

/// <summary>
/// En kanal-uafhængig notifikation: e-mail, Teams, webhook og
/// EventLog tegner hver sin form af den samme hændelse.
/// </summary>
public sealed record Notification
{
    public required NotificationKind Kind { get; init; }
    public required string Instance { get; init; }
    public required string Title { get; init; }
    /// <summary>
    /// Not required: a notification built without it keeps the enum's default value.
    /// </summary>
    public Severity Severity { get; init; }
    public string? RuleId { get; init; }
    public string? Subject { get; init; }
    public string? Summary { get; init; }
    /// <summary>
    /// Null when no web address is configured.
    /// </summary>
    public Uri? Url { get; init; }
    public required DateTimeOffset At { get; init; }
}
