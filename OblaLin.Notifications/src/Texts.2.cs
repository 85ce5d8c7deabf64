using System;
using System.Collections.Generic;
using System.Linq;
using OblaLin.Core.Findings;

namespace OblaLin.Notifications;

/// <summary>
/// Small text helpers shared by the built-in notification channels.
/// </summary>
internal static class Texts
{
    /// <summary>
    /// Any severity not listed here, including values outside the enum, is labelled "Info".
    /// </summary>
    public static string Severity(Core.Findings.Severity severity) => severity switch
    {
        Core.Findings.Severity.Critical => "Kritisk",
        Core.Findings.Severity.High     => "Høj",
        Core.Findings.Severity.Medium   => "Middel",
        Core.Findings.Severity.Low      => "Lav",
        _                               => "Info",
    };

    /// <summary>
    /// Unknown kinds fall back to the bare title, without instance or severity.
    /// </summary>
    public static string Headline(Notification n) => n.Kind switch
    {
        NotificationKind.FindingOpened       => $"[{Severity(n.Severity)}] {n.Instance}: {n.Title}",
        NotificationKind.FindingResolved     => $"[Løst] {n.Instance}: {n.Title}",
        NotificationKind.InstanceUnreachable => $"[Kan ikke nås] {n.Instance}",
        NotificationKind.InstanceRecovered   => $"[Svarer igen] {n.Instance}",
        _                                    => n.Title,
    };

    /// <summary>
    /// With one notification the subject is its headline; otherwise it gives the count and each
    /// distinct instance once, in first-seen order. An empty batch takes the second branch and
    /// reads "0 hændelser på " with no instances.
    /// </summary>
    public static string Subject(IReadOnlyList<Notification> batch) =>
        batch.Count == 1
            ? $"OblaLin: {Headline(batch[0])}"
            : $"OblaLin: {batch.Count} hændelser på {string.Join(", ", batch.Select(static n => n.Instance).Distinct())}";

    /// <summary>
    /// Returns everything up to and including the first ". " (the end of the first sentence), or the
    /// whole string if there isn't one.
    /// </summary>
    public static string FirstSentence(string text)
    {
        var boundary = text.IndexOf(". ", StringComparison.Ordinal);
        // The cut keeps the period but drops the space, so "Disk full. Check logs" becomes "Disk
        // full."; text ending in a bare "." has no boundary and is returned whole.
        return boundary < 0 ? text : text[..(boundary + 1)];
    }
}
