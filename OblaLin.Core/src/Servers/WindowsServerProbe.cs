/*
 * Types and helpers for checking a Windows server over WMI. A test result records whether the
 * server was reachable, what it reported, and a per-area status whose failed entries make up the
 * missing rights. The helpers classify scheduled-task result codes and describe them in Danish.
 * They also filter out Microsoft, per-user and updater tasks and mask user SIDs in task paths.
 * ServerArea maps each area key to a default poll interval, a label and the rights it needs. Every
 * member is a static pure function or constant, so there is no shared state and no required call
 * order.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace OblaLin.Core.Servers;

public sealed record ServerAreaStatus(string Area, bool Ok, string Detail, string Right);

/// <summary>Resultatet af overblikket og tjek af rettighederne for ét kald.</summary>
public sealed record WindowsServerTestResult
{
    public bool Reachable { get; init; }

    public string? Protocol { get; init; }

    public string? Error { get; init; }
    public string? Hint { get; init; }

    public string? Account { get; init; }
    public string? ComputerName { get; init; }
    public string? OperatingSystem { get; init; }
    public string? Version { get; init; }
    public DateTimeOffset? LastBootUpTime { get; init; }
    /// <summary>
    /// Defaults to an empty array, so Missing works on a result where Areas was never set.
    /// </summary>
    public IReadOnlyList<ServerAreaStatus> Areas { get; init; } = Array.Empty<ServerAreaStatus>();
    public IReadOnlyList<string> Notes { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Re-filters Areas on each enumeration; an area is missing exactly when its Ok flag is false.
    /// </summary>
    public IEnumerable<ServerAreaStatus> Missing => Areas.Where(a => !a.Ok);
}

public static partial class TaskResults
{
    public const uint Success = 0x0;
    public const uint Ready = 0x00041300;
    public const uint Running = 0x00041301;
    public const uint Disabled = 0x00041302;
    public const uint HasNotRun = 0x00041303;
    public const uint NoMoreRuns = 0x00041304;
    /// <summary>
    /// TerminatedByUser is not excluded in IsFailure, so a task that was stopped counts as failed.
    /// </summary>
    public const uint TerminatedByUser = 0x00041306;
    public const uint Queued = 0x00041325;
    public const uint AlreadyRunning = 0x8004131F;

    /// <summary>
    /// A pattern ending in '*' is a case-insensitive prefix match on the task name after the last
    /// backslash; any other pattern must equal that name.
    /// </summary>
    public static readonly IReadOnlyList<string> DefaultIgnoredNames =
    [
        "OneDrive Standalone Update Task*",
        "OneDrive Per-Machine Standalone Update Task*",
        "OneDrive Reporting Task*",
        "OneDrive Startup Task*",
        "MicrosoftEdgeUpdateTask*",
        "GoogleUpdateTask*",
        "GoogleUpdaterTask*",
        "User_Feed_Synchronization-*"
    ];

    /// <summary>
    /// A null result is never a failure. Any code outside the listed set is a failure, for example
    /// 0x1 gives true and Running gives false.
    /// </summary>
    public static bool IsFailure(uint? result) => result is { } value && value is
        not Success and
        not Ready and
        not Running and
        not Disabled and
        not HasNotRun and
        not NoMoreRuns and
        not Queued and
        not AlreadyRunning;

    /// <summary>
    /// Uppercase hex without padding, so Ready becomes "0x41300".
    /// </summary>
    public static string Hex(uint result) => "0x" + result.ToString("X", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Codes with no entry fall back to the generic text with Hex, for example 0x7B gives "Sluttede
    /// med fejlkode 0x7B".
    /// </summary>
    public static string Describe(uint result) => result switch
    {
        Success => "Fuldført (0x0)",
        Ready => "Klar (0x41300)",
        Running => "Kører nu (0x41301)",
        Disabled => "Deaktiveret (0x41302)",
        HasNotRun => "Har ikke kørt endnu (0x41303)",
        NoMoreRuns => "Ingen flere planlagte kørsler (0x41304)",
        TerminatedByUser => "Afbrudt af en bruger eller fordi den kørte for længe (0x41306)",
        Queued => "I kø (0x41325)",
        AlreadyRunning => "Kørte allerede, en ny kørsel blev ikke startet (0x8004131F)",
        1 => "Programmet sluttede med fejlkode 1 (typisk en fejl i scriptet eller programmet) (0x1)",
        2 => "Filen blev ikke fundet (0x2)",
        0x80070002 => "Filen blev ikke fundet (0x80070002)",
        0x80070005 => "Adgang nægtet: kontoen, opgaven kører som, mangler rettigheder (0x80070005)",
        0x8007052E => "Logon fejlede: forkert brugernavn eller adgangskode til opgavens konto (0x8007052E)",
        0x800710E0 => "Opgaven blev afvist (fx fordi computeren kørte på batteri eller kontoen ikke var logget på) (0x800710E0)",
        0x80041326 => "Opgaven er deaktiveret (0x80041326)",
        0xC000013A => "Programmet blev afbrudt (Ctrl+C eller nedlukning) (0xC000013A)",
        _ => "Sluttede med fejlkode " + Hex(result)
    };

    public static bool IsMicrosoftTask(string path)
    {
        ArgumentNullException.ThrowIfNull(path);
        // The trailing backslash limits the match to the \Microsoft\ folder. A task such as
        // \MicrosoftEdgeUpdateTaskX is therefore caught by IsUserOrUpdaterTask instead.
        return path.StartsWith(@"\Microsoft\", StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsUserOrUpdaterTask(string path)
    {
        ArgumentNullException.ThrowIfNull(path);
        // With no backslash, LastIndexOf returns -1, so the slice starts at 0 and the whole path
        // is the name. "\GoogleUpdateTaskMachineUA" matches through the "GoogleUpdateTask" prefix.
        return path.Contains("S-1-5-21-", StringComparison.OrdinalIgnoreCase)
            || DefaultIgnoredNames.Any(p => p.EndsWith('*')
                ? path[(path.LastIndexOf('\\') + 1)..]
                    .StartsWith(p[..^1], StringComparison.OrdinalIgnoreCase)
                : path[(path.LastIndexOf('\\') + 1)..]
                    .Equals(p, StringComparison.OrdinalIgnoreCase));
    }

    public static bool HasUserSid(string path)
    {
        ArgumentNullException.ThrowIfNull(path);
        // Stricter than the plain substring test in IsUserOrUpdaterTask, because the regex needs
        // at least one digit group after "S-1-5-21".
        return Sid().IsMatch(path);
    }

    public static string Display(string path)
    {
        ArgumentNullException.ThrowIfNull(path);
        // Each SID becomes "bruger-" plus the first 8 hex digits of the SHA-256 of its upper-cased
        // form, in lower case. The same SID in any letter case always gives the same label.
        return Sid().Replace(path,
            m => "bruger-" + Convert.ToHexString(
                System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(m.Value.ToUpperInvariant())))[..8]
                .ToLowerInvariant());
    }

    /// <summary>
    /// The match is greedy, so it takes every following "-digits" group and the whole SID is
    /// replaced.
    /// </summary>
    [GeneratedRegex("S-1-5-21(-[0-9]+)+", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex Sid();
}

/// <summary>Hvad et servervært faktisk indeholder, læst via WMI.</summary>
public static class ServerArea
{
    public const string Performance = "performance";
    public const string Disks = "disks";
    public const string Services = "services";
    public const string Events = "events";
    public const string Tasks = "tasks";

    /// <summary>
    /// Lists the five area keys in a fixed order. DefaultInterval gives any key outside this list
    /// 15 minutes.
    /// </summary>
    public static readonly IReadOnlyList<string> All = [Performance, Disks, Services, Events, Tasks];

    /// <summary>Standardinterval pr. område.</summary>
    public static TimeSpan DefaultInterval(string area) => area switch
    {
        Performance => TimeSpan.FromMinutes(1),
        Disks => TimeSpan.FromMinutes(15),
        Services => TimeSpan.FromMinutes(5),
        Events => TimeSpan.FromMinutes(5),
        Tasks => TimeSpan.FromMinutes(15),
        _ => TimeSpan.FromMinutes(15)
    };

    /// <summary>
    /// An unknown key is returned unchanged as its own label.
    /// </summary>
    public static string Display(string area) => area switch
    {
        Performance => "CPU, hukommelse og oppetid",
        Disks => "Diske",
        Services => "Tjenester",
        Events => "Hændelseslog",
        Tasks => "Planlagte opgaver",
        _ => area
    };

    /// <summary>
    /// An unknown key needs no listed right, so the result is an empty string.
    /// </summary>
    public static string Right(string area) => area switch
    {
        Performance => @"Performance Monitor Users + WMI Remote Enable på root\cimv2",
        Disks => @"WMI Remote Enable på root\cimv2",
        Services => @"WMI Remote Enable på root\cimv2 + læseret på Service Control Manager",
        Events => "Event Log Readers",
        Tasks => @"WMI Remote Enable på root\Microsoft\Windows\TaskScheduler",
        _ => string.Empty
    };
}

/// <summary>
/// Every field is nullable, so a value the server did not report stays null instead of taking a
/// default.
/// </summary>
public sealed record ServerOsInfo
{
    public string? Caption { get; init; }
    public string? Version { get; init; }
    public string? BuildNumber { get; init; }
    public DateTimeOffset? LastBootUpTime { get; init; }
    public double? TotalMemoryMb { get; init; }
    public int? LogicalProcessors { get; init; }
    public string? ComputerName { get; init; }
}
