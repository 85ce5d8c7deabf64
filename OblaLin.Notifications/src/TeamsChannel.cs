/*
 * Posts a batch of notifications to a Teams incoming webhook as one Adaptive Card. SendAsync
 * builds the card with BuildCard and posts it as JSON. The card opens with a summary heading from
 * Texts.Subject, followed by one container per notification, coloured by Color and clickable when
 * the notification carries a link. Any failure surfaces as an exception, which the dispatcher logs
 * without affecting the other channels.
 */
using OblaLin.Core.Findings;
using System.Net.Http.Json;

namespace OblaLin.Notifications;

/// <summary>
/// Microsoft Teams via en webhook-URL: sendes som et Adaptive Card.
/// </summary>
public sealed class TeamsChannel : INotificationChannel
{
    private readonly TeamsOptions _options;
    private readonly HttpClient _http;
    public TeamsChannel(TeamsOptions options, HttpClient http)
    {
        _options = options;
        _http = http;
    }

    public string Name => "teams";
    public Severity MinSeverity => _options.MinSeverity;

    public async Task SendAsync(IReadOnlyList<Notification> notifications, CancellationToken cancellationToken)
    {
        // A missing webhook URL is only detected at send time, as an InvalidOperationException.
        var url = _options.WebhookUrl
            ?? throw new InvalidOperationException("OblaLin:Notifications:Teams:WebhookUrl mangler.");
        using var response = await _http.PostAsJsonAsync(url, BuildCard(notifications), cancellationToken).ConfigureAwait(false);
        // A non-success status throws HttpRequestException, so a rejected card counts as a failed
        // send.
        response.EnsureSuccessStatusCode();
    }

    internal static object BuildCard(IReadOnlyList<Notification> notifications)
    {
        var body = new List<object>
        {
            new { type = "TextBlock", text = Texts.Subject(notifications), weight = "Bolder", size = "Medium", wrap = true },
        };
        foreach (var n in notifications)
        {
            body.Add(new
            {
                type = "Container",
                separator = true,
                items = new object[]
                {
                    new { type = "TextBlock", text = Texts.Headline(n), weight = "Bolder", color = Color(n), wrap = true },
                    new { type = "TextBlock", text = n.Summary ?? string.Empty, isSubtle = true, wrap = true },
                },
                selectAction = n.Url is { } url
                    ? new { type = "Action.OpenUrl", url = url.ToString() }
                    : null,
            });
        }

        return new
        {
            type = "message",
            attachments = new[]
            {
                new
                {
                    // The card content is a dictionary because $schema is not a valid member name
                    // for an anonymous type.
                    contentType = "application/vnd.microsoft.card.adaptive",
                    content = new Dictionary<string, object?>
                    {
                        ["$schema"] = "http://adaptivecards.io/schemas/adaptive-card.json",
                        ["type"] = "AdaptiveCard",
                        ["version"] = "1.4",
                        ["body"] = body,
                    },
                },
            },
        };
    }

    /// <summary>
    /// The kind is checked first, so a resolved High finding shows Good rather than Attention,
    /// while an opened Medium finding shows Warning.
    /// </summary>
    private static string Color(Notification n) => n.Kind switch
    {
        NotificationKind.FindingResolved or NotificationKind.InstanceRecovered => "Good",
        _ when n.Severity >= Severity.High => "Attention",
        _ => "Warning",
    };
}
