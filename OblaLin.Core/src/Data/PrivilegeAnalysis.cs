using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace OblaLin.Core.Data;

/// <summary>
/// Pure analysis over <see cref="PrivilegeSnapshot"/>s — no I/O. Covers both a direct holder of a
/// built-in admin role/privilege and a Windows group that holds it (reached via
/// <see cref="PrivilegedPrincipal.Members"/>).
/// </summary>
public static class PrivilegeAnalysis
{
    /// <summary>The built-in server roles/privileges worth tracking. <c>CONTROL SERVER</c> is a
    /// server-level permission, everything else a fixed server role.</summary>
    public static readonly IReadOnlyList<string> Privileges =
    [
        "sysadmin", "securityadmin", "serveradmin", "setupadmin", "processadmin",
        "diskadmin", "dbcreator", "bulkadmin", "CONTROL SERVER"
    ];

    /// <summary>How far back <see cref="Diff"/>-detected changes stay on the site dashboard.</summary>
    public static readonly TimeSpan RecentWindow = TimeSpan.FromDays(7);

    public const string Sysadmin = "sysadmin";
    public const string ControlServer = "CONTROL SERVER";
    /// <summary>
    /// These Danish strings are written into PrivilegeChange.Kind and compared in Enrich, so both
    /// places must use the same value.
    /// </summary>
    public const string Added = "Tilføjet";
    public const string Removed = "Fjernet";
    /// <summary>How an account holds a privilege: <see cref="Direct"/> means its own server login
    /// carries it; otherwise it names the Windows group the account is a member of.</summary>
    public const string Direct = "direkte";

    /// <summary>Trace event class for a login being added to or dropped from a server role;
    /// event subclass <c>1</c> is an add, <c>2</c> a drop.</summary>
    public const int AddLoginToServerRole = 108;

    /// <summary>Whether a privilege counts as high-risk for the site dashboard's color band —
    /// <c>sysadmin</c>, <c>securityadmin</c> and <c>CONTROL SERVER</c>.</summary>
    public static bool IsHighRisk(string privilege) =>
        privilege is Sysadmin or "securityadmin" or ControlServer;

    /// <summary>Windows service/system identities (<c>NT SERVICE\</c>, <c>NT AUTHORITY\</c>),
    /// internal <c>##...##</c> logins and machine accounts ending in <c>$</c>. Excluded so the
    /// dashboard stays focused on human accounts.</summary>
    public static bool IsServiceIdentity(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        // Prefix checks ignore case; "##" is matched ordinally, and a trailing "$" marks machine
        // accounts.
        return name.StartsWith(@"NT SERVICE\", StringComparison.OrdinalIgnoreCase)
            || name.StartsWith(@"NT AUTHORITY\", StringComparison.OrdinalIgnoreCase)
            || name.StartsWith("##", StringComparison.Ordinal)
            || name.EndsWith('$');
    }

    /// <summary>Deduped list of accounts holding one privilege — a direct login under its own
    /// name, an enabled Windows group's enabled members under that group's name. Disabled
    /// principals and service identities are skipped. An account appearing both directly and via a
    /// group keeps the direct occurrence. No matching principals yields an empty list.</summary>
    public static IReadOnlyList<PrivilegedAccount> Accounts(PrivilegeSnapshot snapshot, string privilege)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        var accounts = new List<PrivilegedAccount>();
        // Disabled principals are skipped before any group expansion, so members of a disabled
        // group never count as holders.
        foreach (var p in snapshot.Principals.Where(p => p.Privilege == privilege && !p.IsDisabled))
        {
            // Groups are expanded through their members only; a group with null Members adds
            // nothing here and is reported by UnfoldedGroupsMissing instead.
            if (p.Type == "Windows-gruppe")
                accounts.AddRange((p.Members ?? []).Where(m => m.Enabled && !IsServiceIdentity(m.Account))
                    .Select(m => new PrivilegedAccount(m.Account, m.DisplayName, "Windows-bruger", p.Name)));
            else if (p.Type is "SQL-login" or "Windows-login" && !IsServiceIdentity(p.Name))
                accounts.Add(new PrivilegedAccount(p.Name, null, p.Type, Direct));
        }
        // Grouping is case-insensitive, so "DOMAIN\Ann" reached via a group and "domain\ann" held
        // directly collapse to one row; sorting Direct first makes the direct occurrence win, and
        // among several groups the first in snapshot order is kept.
        return accounts
            .GroupBy(a => a.Account, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.OrderBy(a => a.Source == Direct ? 0 : 1).First())
            .OrderBy(a => a.Account, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>Enabled Windows groups holding <paramref name="privilege"/> whose members were never
    /// unfolded (<see cref="PrivilegedPrincipal.Members"/> <c>== null</c>), so none of their members
    /// appear in <see cref="Accounts"/> — surfaced as a warning rather than a silent gap.</summary>
    public static IReadOnlyList<PrivilegedPrincipal> UnfoldedGroupsMissing(PrivilegeSnapshot snapshot, string privilege)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        return snapshot.Principals
            .Where(p => p.Privilege == privilege && !p.IsDisabled && p.Type == "Windows-gruppe" && p.Members is null)
            .ToList();
    }

    /// <summary>Set-style change detection keyed on privilege and principal name. One
    /// <see cref="PrivilegeChange"/> per principal added or removed; for a Windows group unfolded in
    /// both snapshots, also one per enabled member added or removed via that group. Groups whose
    /// <see cref="PrivilegedPrincipal.Members"/> is <c>null</c> on either side only produce the
    /// group-level events.</summary>
    public static IReadOnlyList<PrivilegeChange> Diff(PrivilegeSnapshot previous, PrivilegeSnapshot current, DateTimeOffset at)
    {
        ArgumentNullException.ThrowIfNull(previous);
        ArgumentNullException.ThrowIfNull(current);
        var changes = new List<PrivilegeChange>();
        // The unit separator keeps privilege and name from running together, so "sysadmin"+"x" and
        // "sysadmi"+"nx" never share a key.
        string Key(PrivilegedPrincipal t) => t.Privilege + "\x1f" + t.Name;

        // Duplicate keys in one snapshot keep only their first principal, so a second row for the
        // same privilege and name never produces its own change.
        var before = previous.Principals.GroupBy(Key, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        var after = current.Principals.GroupBy(Key, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        changes.AddRange(after.Where(a => !before.ContainsKey(a.Key))
            .Select(a => new PrivilegeChange(at, Added, a.Value.Privilege, a.Value.Name, a.Value.Type, null)));
        changes.AddRange(before.Where(b => !after.ContainsKey(b.Key))
            .Select(b => new PrivilegeChange(at, Removed, b.Value.Privilege, b.Value.Name, b.Value.Type, null)));

        // Member-level diffs run only when the group exists and is unfolded on both sides; a group
        // unfolded on just one side would otherwise report every member as added or removed.
        foreach (var (key, group) in after.Where(a => a.Value.Members is not null))
        {
            if (!before.TryGetValue(key, out var b) || b.Members is null) continue;
            var prevMembers = b.Members.Where(m => m.Enabled).Select(m => m.Account).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var currMembers = group.Members!.Where(m => m.Enabled).Select(m => m.Account).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Ordering the member names keeps the change list stable between runs, since HashSet
            // enumeration order is not defined.
            changes.AddRange(currMembers.Except(prevMembers, StringComparer.OrdinalIgnoreCase)
                .Order(StringComparer.OrdinalIgnoreCase)
                .Select(m => new PrivilegeChange(at, Added, group.Privilege, m, "Windows-bruger", group.Name)));
            changes.AddRange(prevMembers.Except(currMembers, StringComparer.OrdinalIgnoreCase)
                .Order(StringComparer.OrdinalIgnoreCase)
                .Select(m => new PrivilegeChange(at, Removed, group.Privilege, m, "Windows-bruger", group.Name)));
        }
        return changes;
    }

    /// <summary>Whether a change can be attributed from trace events: not yet attributed, not a
    /// per-member change via a group, and not <c>CONTROL SERVER</c> (a permission, not a role
    /// membership the trace follows).</summary>
    public static bool CanFindWho(PrivilegeChange change)
    {
        ArgumentNullException.ThrowIfNull(change);
        return change.ChangedBy is null
            && change.ViaGroup is null
            && change.Privilege != ControlServer;
    }

    /// <summary>Fills in who made each attributable change and when, from the latest matching
    /// server-role trace event at or before the change's detection time (plus one minute). Changes
    /// without a match are returned unchanged.</summary>
    public static IReadOnlyList<PrivilegeChange> Enrich(IReadOnlyList<PrivilegeChange> changes, IReadOnlyList<TraceSecurityEvent> events)
    {
        ArgumentNullException.ThrowIfNull(changes);
        ArgumentNullException.ThrowIfNull(events);
        return [.. changes.Select(c =>
        {
            if (!CanFindWho(c)) return c;
            // Maps the change kind onto the trace subclass: 1 for an add, 2 for a drop.
            var subclass = c.Kind == Added ? 1 : 2;
            var match = events
                .Where(e => e.EventClass == AddLoginToServerRole
                    && e.EventSubClass == subclass
                    && string.Equals(e.RoleName, c.Privilege, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(e.TargetLoginName, c.Principal, StringComparison.OrdinalIgnoreCase)
                    && e.StartTime <= c.DetectedAt.AddMinutes(1))
                .MaxBy(e => e.StartTime);
            // Records are not mutated; a copy with the attribution is returned, and the original
            // instance stays in place when nothing matches.
            return match is null ? c : c with { ChangedBy = match.LoginName, ChangedAt = match.StartTime };
        })];
    }

    /// <summary>Short lowercase hex fingerprint of a value (case-insensitive): the first six bytes
    /// of its SHA-256 hash. An identifier for comparison, not a security token.</summary>
    public static string Fingerprint(string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        // Upper-casing before hashing makes "abc" and "ABC" give the same fingerprint; six bytes
        // give 12 hex characters.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value.ToUpperInvariant())), 0, 6).ToLowerInvariant();
    }

    /// <summary>Directory part of <paramref name="currentPath"/> (either separator) joined with the
    /// base name <c>log.trc</c> — e.g. <c>C:\Logs\log_123.trc</c> → <c>C:\Logs\log.trc</c>. A path
    /// without a directory yields just <c>log.trc</c>.</summary>
    public static string TraceFileBase(string currentPath)
    {
        ArgumentNullException.ThrowIfNull(currentPath);
        var lastSlash = currentPath.LastIndexOfAny(['\\', '/']);
        // Keeps the trailing separator: "C:\Logs\log_123.trc" has its last slash at index 7, so
        // the first 8 characters "C:\Logs\" are kept.
        return lastSlash >= 0 ? currentPath[..(lastSlash + 1)] + "log.trc" : "log.trc";
    }
}
