/*
 * Shared helpers that the activity and concurrency rules use to turn timestamps, durations and
 * session details into evidence entries. Utc renders a time in UTC to the minute, with invariant
 * culture, so the text is the same on every server locale. Session returns five entries and shows
 * a dash for any missing value.
 */
using System.Globalization;
using OblaLin.Core.Data;
using OblaLin.Core.Findings;
using OblaLin.Rules.Engine;

namespace OblaLin.Rules.Concurrency;

/// <summary>
/// Fælles evidens-byggere til aktivitets- og konkurrence-reglerne.
/// </summary>
internal static class ActivityEvidence
{
    public static string Utc(DateTimeOffset value) =>
        value.UtcDateTime.ToString("yyyy-MM-dd HH:mm 'UTC'", CultureInfo.InvariantCulture);

    /// <summary>
    /// Below two hours the value is shown in whole minutes, so 90 minutes stays 90 minutter. From
    /// two hours it switches to hours with one decimal, so 150 minutes becomes 2.5 before
    /// Format.Number renders it.
    /// </summary>
    public static string Duration(TimeSpan value) =>
        value.TotalHours >= 2
            ? Format.Number(value.TotalHours, 1) + " timer"
            : Format.Number(value.TotalMinutes, 0) + " minutter";

    /// <summary>
    /// The session id is the only entry not flagged Sensitive. A statement longer than 500
    /// characters is cut to its first 500 and marked with an ellipsis.
    /// </summary>
    public static IEnumerable<Evidence> Session(
        int sessionId, string? login, string? host, string? program, string? statement) =>
    [
        new("Session", sessionId.ToString(CultureInfo.InvariantCulture)),
        new("Login", login ?? "–", Sensitive: true),
        new("Vært", host ?? "–", Sensitive: true),
        new("Program", program ?? "–", Sensitive: true),
        new("Sætning",
            statement is { Length: > 500 } s ? s[..500] + " …" : statement ?? "–",
            Sensitive: true)
    ];
}
