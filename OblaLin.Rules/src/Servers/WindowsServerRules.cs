/*
 * Shared helpers for the server rules. Create returns new instances of the thirteen server rules.
 * The remaining helpers format numbers and times, build documentation links, match names against
 * patterns, and cap counts and lists.
 */
using System.Globalization;
using OblaLin.Core.Findings;
using OblaLin.Core.Servers;
using OblaLin.Rules.Engine;

namespace OblaLin.Rules.Servers;

public static class WindowsServerRules
{
    public static IReadOnlyList<IScopedRule<ServerRuleContext>> Create() =>
    [
        new ServerCpuRule(),
        new ServerMemoryRule(),
        new ServerPagingRule(),
        new ServerCommitRule(),
        new DiskFreeSpaceRule(),
        new DiskForecastRule(),
        new StoppedAutomaticServiceRule(),
        new WatchedServiceRule(),
        new WindowsEventLogRule(),
        new ServerRestartRule(),
        new ServerUptimeRule(),
        new FailedScheduledTaskRule(),
        new MissedScheduledTaskRule()
    ];

    /// <summary>
    /// Uses the Danish N format, so 1234.5 with one decimal gives 1.234,5.
    /// </summary>
    internal static string Number(double value, int decimals = 0) =>
        value.ToString("N" + decimals.ToString(CultureInfo.InvariantCulture), CultureInfo.GetCultureInfo("da-DK"));

    /// <summary>
    /// The value is converted to UTC, and null gives a dash.
    /// </summary>
    internal static string Time(DateTimeOffset? value) => value is { } v
        ? v.UtcDateTime.ToString("yyyy-MM-dd HH:mm 'UTC'", CultureInfo.InvariantCulture)
        : "–";

    internal static Reference Learn(string title, string path) => new(title, new Uri("https://learn.microsoft.com/" + path));

    internal static bool Matches(string name, IEnumerable<string> patterns) =>
        patterns.Any(p => Matches(name, p));

    private static bool Matches(string name, string pattern)
    {
        // Only a trailing asterisk acts as a wildcard. Without it, the whole name must match,
        // ignoring case.
        if (!pattern.EndsWith('*'))
            return name.Equals(pattern, StringComparison.OrdinalIgnoreCase);

        // This is a prefix match, so MSSQL* matches MSSQL$PROD and a lone * matches any name.
        return name.StartsWith(pattern[..^1], StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A match on either the service name or the display name is enough.
    /// </summary>
    internal static bool IsService(ServerService service, string pattern) =>
        Matches(service.Name, pattern) || Matches(service.DisplayName, pattern);

    internal static bool IsService(ServerService service, IEnumerable<string> patterns) =>
        patterns.Any(p => IsService(service, p));

    /// <summary>
    /// For example, 0 becomes 1 and 500 becomes 100.
    /// </summary>
    internal static int Bounded(int maxFindings) => Math.Clamp(maxFindings, 1, 100);

    /// <summary>
    /// With 53 names, the first 50 are listed, followed by "og 3 flere".
    /// </summary>
    internal static string List(IReadOnlyCollection<string> names) =>
        string.Join(", ", names.Take(50)) + (names.Count > 50 ? $" og {names.Count - 50} flere" : string.Empty);
}
