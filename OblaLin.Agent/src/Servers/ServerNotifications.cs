using OblaLin.Core.Findings;
using OblaLin.Notifications;
using OblaLin.Repository;

namespace OblaLin.Agent.Servers;

/// <summary>Beskeder om fund på en Windows-server eller et syntetisk tjek, der er opstået eller løst.</summary>
public static class ServerNotifications
{
    public static IEnumerable<Notification> For(string name, FindingChanges changes, Uri? webUrl, DateTimeOffset at)
    {
        ArgumentNullException.ThrowIfNull(changes);
        // Server and check findings have their own page.
        Uri? Link(long id) => webUrl is null ? null : new Uri(webUrl, $"servere/fund/{id}");
        foreach (var (id, finding) in changes.Opened)
        {
            yield return NotificationFactory.Opened(name, id, finding, webUrl, at) with { Url = Link(id) };
        }

        foreach (var resolved in changes.Resolved)
        {
            yield return NotificationFactory.Resolved(name, resolved.FindingId, resolved.RuleId, resolved.Title, (Severity)resolved.Severity, webUrl, at) with { Url = Link(resolved.FindingId) };
        }
    }
}
