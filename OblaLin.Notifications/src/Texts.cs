/*
 * Supplies the shared Danish wording that every channel uses: severity labels, short summaries,
 * per-notification headlines and a subject line for a batch. Headline switches on the notification
 * kind, and Subject reuses it when the batch holds a single notification.
 */
using OblaLin.Core.Findings;

namespace OblaLin.Notifications;

/// <summary>
/// Ordlyden for notifikationer — fælles for alle kanaler, så e-mail,
/// Teams, webhook og EventLog siger det samme.
/// </summary>
public static class Texts
{
    public static string Severity(Severity s) => s switch
    {
        OblaLin.Core.Findings.Severity.Low => "lav alvor",
        OblaLin.Core.Findings.Severity.Medium => "mellem alvor",
        OblaLin.Core.Findings.Severity.High => "høj alvor",
        _ => "kritisk alvor",
    };

    /// <summary>
    /// Første hele sætning i en forklaring — meddelelsen skal være kort.
    /// </summary>
    public static string FirstSentence(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }

        // Only a period followed by a space ends a sentence. "Disk full. Free space." gives "Disk
        // full.", while a single sentence with no trailing space after its period is returned
        // whole.
        var end = text.IndexOf(". ", StringComparison.Ordinal);
        return end < 0 ? text : text[..(end + 1)];
    }

    public static string Headline(Notification n)
    {
        ArgumentNullException.ThrowIfNull(n);
        return n.Kind switch
        {
            NotificationKind.FindingOpened => $"Nyt fund på {n.Instance}: {n.Title} ({Severity(n.Severity)})",
            NotificationKind.FindingResolved => $"Løst på {n.Instance}: {n.Title}",
            NotificationKind.InstanceUnreachable => $"{n.Instance} kan ikke nås",
            _ => $"{n.Instance} svarer igen",
        };
    }

    /// <summary>
    /// Emnelinjen: én notifikation giver dens overskrift, flere giver
    /// en optælling.
    /// </summary>
    public static string Subject(IReadOnlyList<Notification> notifications)
    {
        ArgumentNullException.ThrowIfNull(notifications);
        // A one-item batch gets that item's headline. Otherwise the counts are listed after the
        // prefix: two opened findings and one unreachable instance give "2 nye, 1 instanser nede".
        if (notifications.Count == 1)
        {
            return Headline(notifications[0]);
        }

        var opened = notifications.Count(n => n.Kind == NotificationKind.FindingOpened);
        var resolved = notifications.Count(n => n.Kind == NotificationKind.FindingResolved);
        var down = notifications.Count(n => n.Kind == NotificationKind.InstanceUnreachable);
        // Recovered instances are not counted, so an empty batch or a batch holding only
        // recoveries yields the prefix with nothing after it.
        var parts = new List<string>();
        if (opened > 0)
        {
            parts.Add($"{opened} nye");
        }

        if (resolved > 0)
        {
            parts.Add($"{resolved} løste");
        }

        if (down > 0)
        {
            parts.Add($"{down} instanser nede");
        }

        return $"OblaLin: {string.Join(", ", parts)}";
    }
}
