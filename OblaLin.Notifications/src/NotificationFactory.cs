/*
 * Static builders that turn a finding change or an instance status change into a Notification for
 * the dispatcher. Each one sets the kind, a title and a copied or fixed severity. A deep link is
 * built only when a base web address is passed.
 */
using OblaLin.Core.Findings;

namespace OblaLin.Notifications;

/// <summary>
/// Bygger notifikationer ud fra fundskift og instansstatus. Deep-linket
/// er <c>fund/{id}</c> eller <c>instanser/{name}</c> under den
/// konfigurerede web-adresse, og <see langword="null"/> når den ikke
/// er sat.
/// </summary>
public static class NotificationFactory
{
    /// <summary>
    /// Links resolve relative to the base address. With a base path ending in /app/, fund/42
    /// resolves to /app/fund/42. Without the trailing slash, the last segment is replaced and the
    /// link becomes /fund/42.
    /// </summary>
    public static Notification Opened(string instance, long findingId, Finding finding, Uri? webUrl, DateTimeOffset at)
    {
        ArgumentNullException.ThrowIfNull(finding);
        return new()
        {
            Kind = NotificationKind.FindingOpened,
            Instance = instance,
            Title = finding.Title,
            Severity = finding.Severity,
            RuleId = finding.RuleId,
            Subject = finding.Subject,
            Summary = Texts.FirstSentence(finding.Explanation),
            Url = webUrl is null ? null : new Uri(webUrl, $"fund/{findingId}"),
            At = at,
        };
    }

    public static Notification Resolved(string instance, long findingId, string ruleId, string title, Severity severity, Uri? webUrl, DateTimeOffset at) => new()
    {
        Kind = NotificationKind.FindingResolved,
        Instance = instance,
        Title = title,
        Severity = severity,
        RuleId = ruleId,
        Url = webUrl is null ? null : new Uri(webUrl, $"fund/{findingId}"),
        At = at,
    };

    /// <summary>
    /// Instance names are escaped, so a space becomes %20 and a slash cannot add a path segment;
    /// finding ids are numbers and need no escaping. Because the severity is fixed at Critical, the
    /// Teams card shows this notification in its Attention colour.
    /// </summary>
    public static Notification Unreachable(string instance, string error, Uri? webUrl, DateTimeOffset at) => new()
    {
        Kind = NotificationKind.InstanceUnreachable,
        Instance = instance,
        Title = instance + " kan ikke nås",
        Severity = Severity.Critical,
        Summary = error,
        Url = webUrl is null ? null : new Uri(webUrl, "instanser/" + Uri.EscapeDataString(instance)),
        At = at,
    };

    public static Notification Recovered(string instance, Uri? webUrl, DateTimeOffset at) => new()
    {
        Kind = NotificationKind.InstanceRecovered,
        Instance = instance,
        Title = instance + " svarer igen",
        Severity = Severity.Info,
        Url = webUrl is null ? null : new Uri(webUrl, "instanser/" + Uri.EscapeDataString(instance)),
        At = at,
    };
}
